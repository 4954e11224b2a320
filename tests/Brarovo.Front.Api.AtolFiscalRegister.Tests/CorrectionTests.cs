/*
 * Checks both correction paths against the document lines and paper the register records, each
 * starting from a register with an open shift. DoFfd11Correction takes sales and a payment like a
 * cheque and packs the corrected document's date and number into a single tag. DoFfd10Correction
 * takes only payment parts and tax sums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Atol.Drivers10.Fptr;
using Brarovo.Front.Api.Data.Device.Tasks;
using Xunit;

namespace Brarovo.Front.Api.AtolFiscalRegister.Tests
{
    public class CorrectionTests
    {
        /// <summary>
        /// The FFD 1.1 correction opens with RECEIPT TYPE 7, followed by TAG 1174 and then TAG
        /// 1173: 1 for ByOrder. The expected 1174 value is two tag-length-value blocks. The first
        /// holds the date as whole seconds since 1970 in four bytes from BitConverter, which
        /// follows the machine's byte order, counted with no time zone shift. The second holds the
        /// number "42" as its two characters.
        /// </summary>
        [Fact]
        public void DoFfd11Correction_PacksTheCorrectedDocumentIntoTag1174()
        {
            var register = TestHost.StartWithShift("1.1");
            var task = new Ffd11CorrectionTask
            {
                DocumentDate = "2026-12-01 10:00:00",
                DocumentNumber = "42",
                CorrectionReason = CorrectionReason.ByOrder,
                Sales = new List<ChequeSale> { TestHost.Sale("Fix", 10m, 1m, 10m) },
                CashPayment = 10m
            };

            var result = register.DoFfd11Correction(task, null, null);

            var unixTime = BitConverter.GetBytes((uint)(new DateTime(2026, 12, 1, 10, 0, 0) - new DateTime(1970, 1, 1)).TotalSeconds);
            var tlv = new byte[] { 0x9A, 0x04, 0x04, 0x00 }.Concat(unixTime).Concat(new byte[] { 0x9B, 0x04, 0x02, 0x00, (byte)'4', (byte)'2' });
            Assert.Equal(new[] { "RECEIPT TYPE 7", "TAG 1174: " + BitConverter.ToString(tlv.ToArray()), "TAG 1173: 1" },
                FiscalRegister.Instance.Documents.Last().Lines.Take(3));
            Assert.Contains("Fix 1.00 x 10.00 = 10.00 VAT6", TestHost.Paper);
            Assert.Equal(10m, result.CashSumInDrawer);
        }

        /// <summary>
        /// A pay-in of 20 puts cash in the drawer before a SellReturn correction, which opens as
        /// RECEIPT TYPE 8 with Osn as TAG 1055: 1. The 10% item prints its TaxAmount as VAT2 0.73,
        /// and the total is 5 + 3 = 8. Non-cash 3 is paid as type 1 before cash 5 as type 0. The
        /// returned cash leaves 20 - 5 = 15 in the drawer.
        /// </summary>
        [Fact]
        public void DoFfd10Correction_TotalsTheSumsAndPaysEachNonZeroPart()
        {
            var register = TestHost.StartWithShift();
            register.DoPayIn(new PayInTask { Sum = 20m }, null, null);
            var task = new Ffd10CorrectionTask
            {
                DocumentDateTime = "2026-12-01 10:00:00",
                DocumentNumber = "43",
                DocumentType = FfdDocumentType.SellReturn,
                TaxationSystem = TaxationSystem.Osn,
                CashSum = 5m,
                NonCashSum = 3m,
                VatSum = new List<VatSumItem>
                {
                    new VatSumItem { TaxPercent = 10m, IsTaxable = true, TaxableSum = 8m, TaxAmount = 0.73m },
                    new VatSumItem { TaxId = "5", TaxPercent = 0m, IsTaxable = true, TaxableSum = 0m }
                }
            };

            register.DoFfd10Correction(task, null, null);

            var lines = FiscalRegister.Instance.Documents.Last().Lines;
            Assert.Equal("RECEIPT TYPE 8", lines[0]);
            Assert.Contains("TAG 1055: 1", lines);
            Assert.Contains("VAT2 0.73\nTOTAL 8.00\nPAYMENT 1 3.00\nPAYMENT 0 5.00", TestHost.Paper);
            Assert.Equal(15m, register.GetCashRegisterData().CashSumInDrawer);
        }
    }
}
