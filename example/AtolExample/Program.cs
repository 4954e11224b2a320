// The host's part: loads the plug-in on the host stand-in, then, behind the refused licence, creates the
// factory itself and drives one register stand-in through a shift with one cheque.
using System;
using System.Collections.Generic;
using System.Linq;
using Atol.Drivers10.Fptr;
using Brarovo.Front.Api.AtolFiscalRegister;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;

// The plug-in is only constructed and disposed here; the factory below is created separately, and
// nothing from this object is used afterwards.
using (new AtolPlugin())
{
}

var factory = new AtolFactory();
// The cast throws if the default settings are not CashRegisterSettings. The next line throws if no
// setting is named IpAddress, or if that setting is not a DeviceStringSetting.
var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;
((DeviceStringSetting)settings.Settings.First(setting => setting.Name == "IpAddress")).Value = "127.0.0.1";

var register = factory.Create(Guid.NewGuid(), settings);
register.Start();
Console.WriteLine($"State: {register.GetDeviceInfo().State}");
register.DoOpenSession(new OpenSessionTask(), null, null);

// The figures balance: sales of 2 × 150 = 300 plus 95.50 make 395.50, and cash 200 plus card
// 195.50 make the same 395.50, so no change is due.
var cheque = new ChequeTask
{
    CashierName = "Иванова",
    Sales = new List<ChequeSale>
    {
        new ChequeSale { Name = "Капучино", Price = 150m, Amount = 2m, Sum = 300m, TaxId = "5" },
        new ChequeSale { Name = "Круассан", Price = 95.5m, Amount = 1m, Sum = 95.5m, TaxId = "6" }
    },
    CashPayment = 200m,
    CardPayments = new List<ChequePayment> { new ChequePayment { Sum = 195.5m, IsDefaultNonCash = true } }
};
var afterCheque = register.DoCheque(cheque, null, null, null);
Console.WriteLine($"After the cheque: takings {afterCheque.TotalIncomeSum}, cash in drawer {afterCheque.CashSumInDrawer}, " +
    $"receipt {afterCheque.ReceiptNumber}, document {afterCheque.DocumentNumber}, fiscal sign {afterCheque.FiscalSign}");

var afterZ = register.DoZReport(null, new ZReportTask(), null, null);
Console.WriteLine($"After the Z report: shift {afterZ.SessionNumber}, takings {afterZ.TotalIncomeSum}, cash in drawer {afterZ.CashSumInDrawer}");
register.Stop();
Console.WriteLine($"State: {register.GetDeviceInfo().State}");

Console.WriteLine("Paper:");
// Paper belongs to the process-wide register, so it lists every line printed during the run, not
// only this cheque's.
foreach (var line in FiscalRegister.Instance.Paper)
{
    Console.WriteLine("  | " + line);
}
