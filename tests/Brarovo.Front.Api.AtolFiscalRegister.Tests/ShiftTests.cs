/*
 * Tests the shift-level operations of AtolCashRegister: opening and closing shifts, X and Z
 * reports, pay-ins and pay-outs, clock sync, cheque takings and status queries. Each test gets a
 * fresh register from TestHost, which resets the shared FiscalRegister.Instance before building
 * it. The test then drives the register through its Do* and Get* calls. Results are checked
 * against the returned data, the state and printed Paper of FiscalRegister.Instance, and the
 * console log captured by TestHost.CaptureLog. Tests that set clock offsets or support flags on
 * that instance must do so before the calls they affect.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Atol.Drivers10.Fptr;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Xunit;

namespace Brarovo.Front.Api.AtolFiscalRegister.Tests
{
    public class ShiftTests
    {
        [Fact]
        public void GetCashRegisterData_ReportsTakingsCashAndTheLastDocument()
        {
            var register = TestHost.StartWithShift();
            // The sale of 150 is paid with 100 in cash plus 50 on card, and the refund of 30 is
            // paid back in cash. That gives takings of 150 - 30 = 120 and a drawer of 100 - 30 =
            // 70.
            var sell = TestHost.CashCheque(100m, TestHost.Sale("A", 150m, 1m, 150m));
            sell.CardPayments.Add(new ChequePayment { Sum = 50m, IsDefaultNonCash = true });
            register.DoCheque(sell, null, null, null);
            var sellReturn = TestHost.CashCheque(30m, TestHost.Sale("A", 30m, 1m, 30m));
            sellReturn.IsRefund = true;
            register.DoCheque(sellReturn, null, null, null);

            // Two receipts have been printed in shift 1, so the receipt number is expected as "2".
            // The document number and fiscal sign must match the last document the register
            // recorded.
            var data = register.GetCashRegisterData();

            var last = FiscalRegister.Instance.Documents.Last();
            Assert.Equal(120m, data.TotalIncomeSum);
            Assert.Equal(70m, data.CashSumInDrawer);
            Assert.Equal((FiscalRegister.Instance.SerialNumber, 1, "2"), (data.SerialNumber, data.SessionNumber, data.ReceiptNumber));
            Assert.Equal((last.Number, last.FiscalSign, FiscalRegister.Instance.FnNumber), (data.DocumentNumber, data.FiscalSign, data.FnNumber));
        }

        /// <summary>
        /// The sale of 140 is paid with 100 in cash and 40 with payment type "2". Under protocol
        /// 1.0 the 40 counts toward takings, giving 140. Under 1.05 only the 100 in cash counts.
        /// </summary>
        [Theory]
        [InlineData("1.0", 140)]
        [InlineData("1.05", 100)]
        public void Takings_CountOtherPaymentTypesOnlyBelowFfd105(string ofdVersion, int expectedTakings)
        {
            var register = TestHost.StartWithShift(ofdVersion);
            var task = TestHost.CashCheque(100m, TestHost.Sale("A", 140m, 1m, 140m));
            task.CardPayments.Add(new ChequePayment { Sum = 40m, PaymentRegisterId = "2" });

            Assert.Equal(expectedTakings, register.DoCheque(task, null, null, null).TotalIncomeSum);
        }

        [Fact]
        public void CashSumQuery_SwitchedOffAfterError184()
        {
            var register = TestHost.StartWithShift();
            // The log is captured after the shift opens, so it holds only what the status calls
            // write.
            var log = TestHost.CaptureLog();

            // With the cash-sum query unsupported, the first call gets no drawer sum. Restoring
            // support afterwards must not bring the query back. The register stops asking after
            // the first failure, and the log line appears exactly once.
            FiscalRegister.Instance.IsCashSumSupported = false;
            var unsupported = register.GetCashRegisterData();
            FiscalRegister.Instance.IsCashSumSupported = true;
            var afterwards = register.GetCashRegisterData();

            Assert.Null(unsupported.CashSumInDrawer);
            Assert.Null(afterwards.CashSumInDrawer);
            Assert.Single(Regex.Matches(log.ToString(), "Cash sum query not supported"));
        }

        [Fact]
        public void GetCashRegisterStatus_FillsFieldsAndReadsSharedQueriesOnce()
        {
            var register = TestHost.StartWithShift();
            var log = TestHost.CaptureLog();
            var task = new GetCashRegisterStatusTask
            {
                StatusFields = new[]
                {
                    CashRegisterStatusField.DrvShiftState, CashRegisterStatusField.SessionState, CashRegisterStatusField.OfdExchangeStatus,
                    CashRegisterStatusField.OfdConnectionStatus, CashRegisterStatusField.FnStatus, CashRegisterStatusField.RegistrationNumber,
                    CashRegisterStatusField.RegisterNumberLower16Bytes, CashRegisterStatusField.OfdLastCheckNumber, CashRegisterStatusField.SerialNumber
                }.ToList()
            };

            var status = register.GetCashRegisterStatus(task);

            Assert.Equal((1, 1), (status.SessionStatus, status.SessionNumber));
            Assert.Equal((2, false, 1), (status.OfdBufferedDocuments, status.IsOfdConnected, status.OfdFirstUnsentDocumentNumber));
            Assert.Equal((0, 0), (status.FnResponseCode, status.OfdResponseCode));
            Assert.Equal((FiscalRegister.Instance.RegistrationNumber, false), (status.RegistrationNumber, status.OfflineMode));
            Assert.Equal((2, FiscalRegister.Instance.SerialNumber), (status.OfdDocumentNumber, status.SerialNumber));
            Assert.Single(Regex.Matches(log.ToString(), "Current shift state"));
            Assert.Single(Regex.Matches(log.ToString(), "exchangeStatus:"));
        }

        [Fact]
        public void DoOpenSession_LogsTheCashierInAndLeavesAnOpenShift()
        {
            var register = TestHost.Start(TestHost.NewSettings());
            var log = TestHost.CaptureLog();
            var cashier = new TestUser { Name = "Petrova", TaxpayerId = "123456789012" };

            // A second open on an already open shift returns the same session and document numbers
            // as the first. It only logs a warning and does not open a new shift.
            var opened = register.DoOpenSession(new OpenSessionTask(), cashier, null);
            var again = register.DoOpenSession(new OpenSessionTask(), cashier, null);

            Assert.Contains("SHIFT 1 OPENED\nCASHIER Petrova INN 123456789012", TestHost.Paper);
            Assert.Equal((1, 1), (opened.SessionNumber, again.SessionNumber));
            Assert.Equal(opened.DocumentNumber, again.DocumentNumber);
            Assert.Contains("Session is already open", log.ToString());
        }

        [Fact]
        public void ClockSync_NoWriteWithinTwoMinutes()
        {
            var settings = TestHost.NewSettings();
            // Clock sync is switched on, but the register clock is only one minute off the PC. The
            // offset must stay unchanged, so no clock write happens within that gap.
            TestHost.Setting<DeviceBooleanSetting>(settings, "SyncDateTimeWithPos").Value = true;
            FiscalRegister.Instance.ClockOffset = TimeSpan.FromMinutes(1);
            var register = TestHost.Start(settings);

            register.DoOpenSession(new OpenSessionTask(), null, null);

            Assert.Equal(TimeSpan.FromMinutes(1), FiscalRegister.Instance.ClockOffset);
        }

        [Fact]
        public void ClockSync_Error36_RetriesFromTheLastReceiptTime()
        {
            var settings = TestHost.NewSettings();
            // Sync stays off until after the Z report. The receipt is therefore stamped with the
            // register clock, which is one hour off.
            FiscalRegister.Instance.ClockOffset = TimeSpan.FromHours(1);
            var register = TestHost.Start(settings);
            register.DoOpenSession(new OpenSessionTask(), null, null);
            register.DoCheque(TestHost.CashCheque(1m, TestHost.Sale("A", 1m, 1m, 1m)), null, null, null);
            var lastReceipt = FiscalRegister.Instance.LastReceipt.DateTime;
            register.DoZReport(null, new ZReportTask(), null, null);
            TestHost.Setting<DeviceBooleanSetting>(settings, "SyncDateTimeWithPos").Value = true;
            var log = TestHost.CaptureLog();

            // With sync now on, the open fails with error 36 and is retried. The new document's
            // time must land 30 to 32 seconds after the last receipt.
            register.DoOpenSession(new OpenSessionTask(), null, null);

            Assert.Contains("Operation failed with error 36", log.ToString());
            Assert.InRange(FiscalRegister.Instance.Documents.Last().DateTime, lastReceipt.AddSeconds(30), lastReceipt.AddSeconds(32));
        }

        [Fact]
        public void DoXReport_PrintsTheShiftSums()
        {
            var register = TestHost.StartWithShift();
            register.DoCheque(TestHost.CashCheque(25m, TestHost.Sale("A", 25m, 1m, 25m)), null, null, null);

            var result = register.DoXReport(new XReportTask(), null, null);

            // A single cash receipt of 25 should appear both as the receipt-type line and as the
            // drawer cash on the X report.
            Assert.EndsWith("X REPORT\nRECEIPT TYPE 1 PAYMENT 0 25.00\nCASH IN DRAWER 25.00", TestHost.Paper);
            Assert.Equal(25m, result.TotalIncomeSum);
        }

        [Fact]
        public void DoZReport_ClosesAnExpiredShiftAndWarnsOnAClosedOne()
        {
            var register = TestHost.StartWithShift();
            register.DoPayIn(new PayInTask { Sum = 10m }, null, null);
            // Moving the clock 25 hours ahead makes the open shift expired. The Z report must
            // still close it, and the result must report zeroed drawer and takings.
            FiscalRegister.Instance.ClockOffset = TimeSpan.FromHours(25);
            var log = TestHost.CaptureLog();

            var closed = register.DoZReport(null, new ZReportTask(), null, null);
            // A second Z report on the closed shift only logs a warning. The final shift state
            // stays closed.
            register.DoZReport(null, new ZReportTask(), null, null);

            Assert.Contains("Current shift state: Started expired", log.ToString());
            Assert.Contains("SHIFT 1 CLOSED", TestHost.Paper);
            Assert.Equal((0m, 0m), (closed.CashSumInDrawer, closed.TotalIncomeSum));
            Assert.Equal(IFptr.LIBFPTR_SS_CLOSED, FiscalRegister.Instance.ShiftState);
            Assert.Contains("Session is already closed", log.ToString());
        }

        [Fact]
        public void PayInAndPayOut_MoveDrawerCash_AndMoreOutThanInFails()
        {
            var register = TestHost.StartWithShift();
            var log = TestHost.CaptureLog();

            // Paying in 300 and out 120 leaves 180 in the drawer. Paying out 500 then exceeds the
            // drawer and must throw a DeviceException. The drawer must still read 180 afterwards.
            register.DoPayIn(new PayInTask { Sum = 300m }, null, null);
            var afterOut = register.DoPayOut(new PayOutTask { Sum = 120m }, null, null);
            Assert.Throws<DeviceException>(() => register.DoPayOut(new PayOutTask { Sum = 500m }, null, null));

            Assert.Equal(180m, afterOut.CashSumInDrawer);
            Assert.Equal(180m, register.GetCashRegisterData().CashSumInDrawer);
            Assert.Contains("paramDocumentClosed=True", log.ToString());
        }
    }
}
