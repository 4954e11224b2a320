/*
 * Exercises AtolCashRegister.DoCheque end to end. Each test starts a register through TestHost,
 * builds a ChequeTask, and then checks one or more of: the returned result, the printed text
 * collected in TestHost.Paper, the lines of the last entry in FiscalRegister.Instance.Documents,
 * or a DeviceException message taken from AtolResources. FiscalRegister.Instance is shared state,
 * so tests that need particular driver or firmware versions set them on it before TestHost.Start
 * and then open the shift themselves with DoOpenSession. After a failure, several tests check that
 * Receipt is null and that the Documents count is unchanged, which shows that nothing was left
 * open or written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Atol.Drivers10.Fptr;
using Brarovo.Front.Api.AtolFiscalRegister.Resources;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Xunit;

namespace Brarovo.Front.Api.AtolFiscalRegister.Tests
{
    public class ChequeTests
    {
        /// <summary>
        /// Tea is 2 x 50 = 100 with tax id "5" and prints VAT5, while Cake has no tax id and prints
        /// VAT6. Cash of 100 plus a default non-cash card payment of 70.5 gives the 170.5 total,
        /// but only the cash 100 counts toward the drawer. Cash prints as payment type 0 and the
        /// default card as type 1, and every item is followed by TAG 1212 and TAG 1214 lines of 1.
        /// </summary>
        [Fact]
        public void DoCheque_TwoItemsPaidByCashAndCard_PrintsItemsAndAddsTakings()
        {
            var register = TestHost.StartWithShift();
            var task = TestHost.CashCheque(100m, TestHost.Sale("Tea", 50m, 2m, 100m, "5"), TestHost.Sale("Cake", 70.5m, 1m, 70.5m));
            task.CardPayments.Add(new ChequePayment { Sum = 70.5m, IsDefaultNonCash = true });

            var result = register.DoCheque(task, null, null, null);

            Assert.Equal(170.5m, result.TotalIncomeSum);
            Assert.Equal(100m, result.CashSumInDrawer);
            Assert.Equal("1", result.ReceiptNumber);
            // Document numbers are one-based positions in Documents, so document N is read at
            // index N - 1.
            Assert.Equal(FiscalRegister.Instance.Documents[result.DocumentNumber - 1].FiscalSign, result.FiscalSign);
            Assert.Contains("Tea 2.00 x 50.00 = 100.00 VAT5\nTAG 1212: 1\nTAG 1214: 1\nCake 1.00 x 70.50 = 70.50 VAT6\nTAG 1212: 1\nTAG 1214: 1\n" +
                "TOTAL 170.50\nPAYMENT 0 100.00\nPAYMENT 1 70.50", TestHost.Paper);
        }

        /// <summary>
        /// The expected lines show three outcomes. Price and quantity stay as they are when they
        /// multiply to the sum: 10 x 2 = 20. When they don't, the price is recalculated: 10.5 x 2 =
        /// 21 is not 20, so the line prints 2 x 20 / 2 = 10. When the sum does not divide evenly by
        /// the quantity, one unit is sold at the whole sum: 33.33 x 3 = 99.99 is not 100, so the
        /// line prints 1 x 100. The cash of 140 matches 20 + 20 + 100.
        /// </summary>
        [Fact]
        public void PriceAndQuantity_ExactRecalculatedOrOneAtTheSum()
        {
            var register = TestHost.StartWithShift();

            register.DoCheque(TestHost.CashCheque(140m,
                TestHost.Sale("Exact", 10m, 2m, 20m),
                TestHost.Sale("Discounted", 10.5m, 2m, 20m),
                TestHost.Sale("Odd", 33.33m, 3m, 100m)), null, null, null);

            Assert.Contains("Exact 2.00 x 10.00 = 20.00", TestHost.Paper);
            Assert.Contains("Discounted 2.00 x 10.00 = 20.00", TestHost.Paper);
            Assert.Contains("Odd 1.00 x 100.00 = 100.00", TestHost.Paper);
        }

        /// <summary>
        /// With no tax id, the tax is found by percent and flags. A calculated 10% prints VAT4. A
        /// plain 20% prints VAT7 and also logs Warning_OldVat20Detected. Cash 23 = 11 + 12.
        /// </summary>
        [Fact]
        public void Taxes_LookedUpByPercentAndWarnedForOldVat20()
        {
            var register = TestHost.StartWithShift();
            var log = TestHost.CaptureLog();
            var calculated = new ChequeSale { Name = "Calc", Price = 11m, Amount = 1m, Sum = 11m, Vat = 10m, IsTaxable = true, IsCalculated = true };
            var vat20 = new ChequeSale { Name = "Old", Price = 12m, Amount = 1m, Sum = 12m, Vat = 20m, IsTaxable = true };

            register.DoCheque(TestHost.CashCheque(23m, calculated, vat20), null, null, null);

            Assert.Contains("Calc 1.00 x 11.00 = 11.00 VAT4", TestHost.Paper);
            Assert.Contains("Old 1.00 x 12.00 = 12.00 VAT7", TestHost.Paper);
            Assert.Contains(AtolResources.Warning_OldVat20Detected, log.ToString());
        }

        /// <summary>
        /// A taxable 13% has no matching tax, and its message names the percent. A non-taxable sale
        /// with no tax id gets the message without a percent. A null Receipt and an unchanged
        /// document count show that the lookup fails before any receipt is opened.
        /// </summary>
        [Fact]
        public void Taxes_NotFound_ThrowBeforeAReceiptOpens()
        {
            var register = TestHost.StartWithShift();
            var documents = FiscalRegister.Instance.Documents.Count;

            var withPercent = Assert.Throws<DeviceException>(() => register.DoCheque(TestHost.CashCheque(1m,
                new ChequeSale { Name = "X", Price = 1m, Amount = 1m, Sum = 1m, Vat = 13m, IsTaxable = true }), null, null, null));
            var withoutPercent = Assert.Throws<DeviceException>(() => register.DoCheque(TestHost.CashCheque(1m,
                new ChequeSale { Name = "X", Price = 1m, Amount = 1m, Sum = 1m, Vat = 10m, IsTaxable = false }), null, null, null));

            Assert.Equal(string.Format(AtolResources.Error_TaxNotFoundFormat, 13m), withPercent.Message);
            Assert.Equal(AtolResources.Error_TaxNotFound, withoutPercent.Message);
            Assert.Null(FiscalRegister.Instance.Receipt);
            Assert.Equal(documents, FiscalRegister.Instance.Documents.Count);
        }

        [Fact]
        public void Vat22_RefusedBelowDriverAndFirmwareMinimum()
        {
            var settings = TestHost.NewSettings();
            FiscalRegister.Instance.DriverVersion = "10.10.7.0";
            FiscalRegister.Instance.FirmwareVersion = "5.16";
            var register = TestHost.Start(settings);
            register.DoOpenSession(new OpenSessionTask(), null, null);

            var error = Assert.Throws<DeviceException>(() => register.DoCheque(TestHost.CashCheque(1m, TestHost.Sale("X", 1m, 1m, 1m, "13")), null, null, null));

            Assert.Equal(string.Format(AtolResources.Error_Vat22NotSupportedByDriver, "10.10.7.0", "10.10.8.0") + Environment.NewLine +
                string.Format(AtolResources.Error_Vat22NotSupportedByFirmware, "5.16", "5.17"), error.Message);
        }

        /// <summary>
        /// Paying 5 against a sum of 10 makes closing fail. The log shows the close reported
        /// paramDocumentClosed=False, and afterwards no receipt remains open and no document was
        /// added.
        /// </summary>
        [Fact]
        public void PaymentsShortOfTotal_ThrowAndCancelTheReceipt()
        {
            var register = TestHost.StartWithShift();
            var log = TestHost.CaptureLog();
            var documents = FiscalRegister.Instance.Documents.Count;

            Assert.Throws<DeviceException>(() => register.DoCheque(TestHost.CashCheque(5m, TestHost.Sale("X", 10m, 1m, 10m)), null, null, null));

            Assert.Contains("paramDocumentClosed=False", log.ToString());
            Assert.Null(FiscalRegister.Instance.Receipt);
            Assert.Equal(documents, FiscalRegister.Instance.Documents.Count);
        }

        /// <summary>
        /// A numeric PaymentRegisterId is used as the payment type, so "3" prints PAYMENT 3. The
        /// same task is then sent again with "card", which is not a number and is refused with
        /// Error_PaymentIdNotFound.
        /// </summary>
        [Fact]
        public void CardPayments_ByRegisterIdOrRefusedWhenTheIdIsNoNumber()
        {
            var register = TestHost.StartWithShift();
            var task = TestHost.CashCheque(0m, TestHost.Sale("X", 10m, 1m, 10m));
            task.CardPayments.Add(new ChequePayment { Sum = 10m, PaymentRegisterId = "3" });

            register.DoCheque(task, null, null, null);
            task.CardPayments[0].PaymentRegisterId = "card";
            var error = Assert.Throws<DeviceException>(() => register.DoCheque(task, null, null, null));

            Assert.Contains("TOTAL 10.00\nPAYMENT 3 10.00", TestHost.Paper);
            Assert.Equal(AtolResources.Error_PaymentIdNotFound, error.Message);
        }

        /// <summary>
        /// The expected paper shows this order: the sale comment under its item, the table number,
        /// and then TextAfterCheque up to the first pagecut, all before TOTAL. The markup after the
        /// pagecut prints below the footer line that carries the document number and fiscal sign,
        /// and then the paper is cut.
        /// </summary>
        [Fact]
        public void TextAfterCheque_PagecutClosesTheFiscalPart()
        {
            var register = TestHost.StartWithShift();
            var task = TestHost.CashCheque(10m, TestHost.Sale("X", 10m, 1m, 10m));
            task.Sales[0].Comment = "no sugar";
            task.TableNumberLocalized = "Table 7";
            task.TextAfterCheque = XElement.Parse("<doc><f0>Thank you</f0><pagecut/><f1>Coupon</f1></doc>");

            var result = register.DoCheque(task, null, null, null);

            Assert.Contains("no sugar\nTable 7\nThank you\nTOTAL 10.00", TestHost.Paper);
            Assert.EndsWith($"FD {result.DocumentNumber} FP {result.FiscalSign}\nCoupon\n--- cut ---", TestHost.Paper);
        }

        /// <summary>
        /// With FFD 1.05 and a refund, the document opens with RECEIPT TYPE 2, followed by the
        /// receipt tags: 1008 holds the phone because no e-mail is set, 1055 holds 32 for Psn, then
        /// the place, the buyer name and code, and the extra attribute. The sale adds its category
        /// as 1212 and the commodity code "0A1F" as the bytes 0A-1F in 1162. It also adds the
        /// supplier as a tag-length-value block in 1224, which ends in the eight bytes of
        /// "Supplier", with the agent type in 1222 and the taxpayer id in 1226.
        /// </summary>
        [Fact]
        public void ReceiptAndSaleTags_FollowTheFfdVersion()
        {
            var register = TestHost.StartWithShift("1.05");
            var sale = TestHost.Sale("X", 10m, 1m, 10m);
            sale.CommodityCode = "0A1F";
            sale.ItemCategory = "4";
            sale.TransferType = ChequeTransferType.Another;
            sale.Contractor = new ChequeContractor { Name = "Supplier", TaxpayerId = "5000000000", AgentType = 2 };
            var task = TestHost.CashCheque(10m, sale);
            task.OfdPhoneNumber = "+79990000000";
            task.TaxationSystem = TaxationSystem.Psn;
            task.SettlementPlace = "Shop";
            task.CustomerDetailsInfo = new CustomerDetailsInfo { Name = "Buyer", Code = "7700000000" };
            task.AdditionalChequeAttribute = "attr";
            task.IsInternetPayment = true;
            task.IsRefund = true;
            task.IsOfdElectronicChequeOnly = true;

            register.DoCheque(task, null, null, null);

            var lines = FiscalRegister.Instance.Documents.Last().Lines;
            Assert.Equal(new[]
            {
                "RECEIPT TYPE 2", "TAG 1008: +79990000000", "TAG 1055: 32", "TAG 1187: Shop", "TAG 1227: Buyer", "TAG 1228: 7700000000",
                "TAG 1192: attr", "X 1.00 x 10.00 = 10.00 VAT6", "TAG 1212: 4", "TAG 1214: 5", "TAG 1162: 0A-1F",
                "TAG 1224: C9-04-08-00-53-75-70-70-6C-69-65-72", "TAG 1222: 2", "TAG 1226: 5000000000"
            }, lines.Take(14));
            // IsOfdElectronicChequeOnly keeps the receipt off the paper, even though the document
            // still records its lines.
            Assert.DoesNotContain("RECEIPT TYPE 2", TestHost.Paper);
        }

        /// <summary>
        /// Tags after ### in a marking code override the task's own values. The first code carries
        /// 2108:0 and 2110:1, so it prints UNIT 0 and status 1 instead of unit 5 and status 2, and
        /// its 1262 value "030" is packed into TAG 1260. The fractional sale of 0.25 at 500 prints
        /// as 1 x 125, with the fraction 1/4 on its marking line and its unit 11 as TAG 2108. A
        /// 2000 tag replaces the code itself, and that code is expected with result 3 rather than
        /// 15. Cash 1145 = 1000 + 125 + 20.
        /// </summary>
        [Fact]
        public void Ffd12_MarkingCodesWithTagsUnitsAndFractionalQuantity()
        {
            var register = TestHost.StartWithShift("1.2");
            var tagged = TestHost.Sale("Shoes", 1000m, 1m, 1000m);
            tagged.Ffd12 = new Ffd12ChequeSaleData("0104601234567890215xyz###2108:0|||2110:1|||1262:030", 2, false, null, null, 5);
            var fractional = TestHost.Sale("Cheese", 500m, 0.25m, 125m);
            fractional.Ffd12 = new Ffd12ChequeSaleData("0104601234567890215chs", 2, true, 1, 4, 11);
            var localOnly = TestHost.Sale("Drops", 20m, 1m, 20m);
            localOnly.Ffd12 = new Ffd12ChequeSaleData("raw###2000:0104601234567890215drp", 1, false, null, null, 0);

            register.DoCheque(TestHost.CashCheque(1145m, tagged, fractional, localOnly), null, null, null);

            Assert.Contains("Shoes 1.00 x 1000.00 = 1000.00 VAT6\nTAG 1212: 1\nTAG 1214: 1\nTAG 1260: EE-04-03-00-30-33-30\nUNIT 0\n" +
                "[M] 0104601234567890215xyz status 1 result 15", TestHost.Paper);
            Assert.Contains("Cheese 1.00 x 125.00 = 125.00 VAT6\nTAG 1212: 1\nTAG 1214: 1\nTAG 2108: 11\n" +
                "[M] 0104601234567890215chs status 2 result 15 1/4", TestHost.Paper);
            Assert.Contains("[M] 0104601234567890215drp status 1 result 3", TestHost.Paper);
        }

        /// <summary>
        /// Tag 2103 in the code gives a quantity of 2 while the sale's Amount is 1. The mismatch
        /// throws ArgumentOutOfRangeException rather than DeviceException, and no receipt stays
        /// open.
        /// </summary>
        [Fact]
        public void Ffd12_Tag2103DifferentFromTheAmount_RefusesTheCheque()
        {
            var register = TestHost.StartWithShift("1.2");
            var sale = TestHost.Sale("Shoes", 1000m, 1m, 1000m);
            sale.Ffd12 = new Ffd12ChequeSaleData("0104601234567890215xyz###2103:2", 1, false, null, null, 0);

            Assert.Throws<ArgumentOutOfRangeException>(() => register.DoCheque(TestHost.CashCheque(1000m, sale), null, null, null));

            Assert.Null(FiscalRegister.Instance.Receipt);
        }

        public static IEnumerable<object[]> TimeZoneCases()
        {
            // The cast truncates, so a UTC+5:30 offset counts as 5 and expects 4.
            var hours = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours;
            yield return new object[] { "none", "10.10.8.0", "5.17", null };
            yield return new object[] { "pc", "10.10.8.0", "5.17", hours >= 2 && hours <= 12 ? hours - 1 : 2 };
            yield return new object[] { "z5", "10.10.8.0", "5.17", 5 };
            yield return new object[] { "z5", "10.10.6.0", "5.17", null };
            yield return new object[] { "z5", "10.10.8.0", "5.15", null };
        }

        /// <summary>
        /// Uses FFD 1.2. FirstOrDefault returns null when no line starts with "TAG 1011: ", which
        /// is what the null cases expect.
        /// </summary>
        [Theory]
        [MemberData(nameof(TimeZoneCases))]
        public void Ffd12_TimeZoneTag1011_FollowsTheSettingAndVersions(string timeZone, string driverVersion, string firmwareVersion, int? expectedTag)
        {
            var settings = TestHost.NewSettings("1.2");
            TestHost.Choose(TestHost.Setting<DeviceCustomEnumSetting>(settings, "TimeZone"), timeZone);
            FiscalRegister.Instance.DriverVersion = driverVersion;
            FiscalRegister.Instance.FirmwareVersion = firmwareVersion;
            var register = TestHost.Start(settings);
            register.DoOpenSession(new OpenSessionTask(), null, null);

            register.DoCheque(TestHost.CashCheque(1m, TestHost.Sale("X", 1m, 1m, 1m)), null, null, null);

            var tagLine = FiscalRegister.Instance.Documents.Last().Lines.FirstOrDefault(line => line.StartsWith("TAG 1011: "));
            Assert.Equal(expectedTag == null ? null : "TAG 1011: " + expectedTag, tagLine);
        }
    }
}
