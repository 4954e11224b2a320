using System.Collections.Generic;
using Atol.Drivers10.Fptr;
using Brarovo.Front.Api.Data.Device.Tasks;
using Xunit;

namespace Brarovo.Front.Api.AtolFiscalRegister.Tests
{
    public class ChequeTests
    {
        [Fact]
        public void DoCheque_TwoItemsPaidByCashAndCard_PrintsItemsAndAddsTakings()
        {
            var register = TestHost.StartWithShift();
            var task = new ChequeTask
            {
                Sales = new List<ChequeSale>
                {
                    new ChequeSale { Name = "Tea", Price = 50m, Amount = 2m, Sum = 100m, TaxId = "5" },
                    new ChequeSale { Name = "Cake", Price = 70.5m, Amount = 1m, Sum = 70.5m, TaxId = "6" }
                },
                CashPayment = 100m,
                CardPayments = new List<ChequePayment> { new ChequePayment { Sum = 70.5m, IsDefaultNonCash = true } }
            };

            var result = register.DoCheque(task, null, null, null);

            Assert.Equal(170.5m, result.TotalIncomeSum);
            Assert.Equal(100m, result.CashSumInDrawer);
            Assert.Equal("1", result.ReceiptNumber);
            Assert.Equal(FiscalRegister.Instance.Documents[result.DocumentNumber - 1].FiscalSign, result.FiscalSign);
            Assert.Contains("Tea 2.00 x 50.00 = 100.00 VAT5\nCake 1.00 x 70.50 = 70.50 VAT6\nTOTAL 170.50\nPAYMENT 0 100.00\nPAYMENT 1 70.50", TestHost.Paper);
        }
    }
}
