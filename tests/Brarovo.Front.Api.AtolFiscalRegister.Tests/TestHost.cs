using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Atol.Drivers10.Fptr;
using Brarovo.Front.Api.AtolFiscalRegister;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Xunit;

// The register stand-in is one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.AtolFiscalRegister.Tests
{
    /// <summary>
    /// Starts registers the way the host does: AtolFactory.Create on the factory's default settings,
    /// behind the licence that the host stand-in refuses.
    /// </summary>
    internal static class TestHost
    {
        public static StringWriter CaptureLog()
        {
            var log = new StringWriter();
            Console.SetOut(log);
            return log;
        }

        /// <summary>
        /// Loads the plug-in, whose registration the host's licence stand-in refuses, then gives a fresh
        /// register stand-in and the factory's settings with the defaults the tests rely on.
        /// </summary>
        public static CashRegisterSettings NewSettings(string ofdVersion = "1.0")
        {
            new AtolPlugin().Dispose();
            FiscalRegister.Reset();
            var settings = (CashRegisterSettings)new AtolFactory().DefaultDeviceSettings;
            Choose(settings.OfdProtocolVersion, ofdVersion);
            Choose(Setting<DeviceCustomEnumSetting>(settings, "ConnectionType"), "TcpIp");
            Choose(Setting<DeviceCustomEnumSetting>(settings, "OfdConnection"), "EoU");
            Choose(Setting<DeviceCustomEnumSetting>(settings, "TimeZone"), "pc");
            Setting<DeviceStringSetting>(settings, "IpAddress").Value = "127.0.0.1";
            Setting<DeviceBooleanSetting>(settings, "SyncDateTimeWithPos").Value = false;
            return settings;
        }

        public static T Setting<T>(CashRegisterSettings settings, string name) where T : DeviceSetting
        {
            return (T)settings.Settings.First(setting => setting.Name == name);
        }

        public static void Choose(DeviceCustomEnumSetting setting, string valueName)
        {
            setting.Values.ForEach(value => value.IsDefault = value.Name == valueName);
        }

        public static AtolCashRegister Start(CashRegisterSettings settings)
        {
            var register = (AtolCashRegister)new AtolFactory().Create(Guid.NewGuid(), settings);
            register.Start();
            return register;
        }

        /// <summary>A started register with an open shift.</summary>
        public static AtolCashRegister StartWithShift(string ofdVersion = "1.0")
        {
            var register = Start(NewSettings(ofdVersion));
            register.DoOpenSession(new OpenSessionTask(), null, null);
            return register;
        }

        public static string Paper => string.Join("\n", FiscalRegister.Instance.Paper);

        public static ChequeSale Sale(string name, decimal price, decimal amount, decimal sum, string taxId = "6")
        {
            return new ChequeSale { Name = name, Price = price, Amount = amount, Sum = sum, TaxId = taxId };
        }

        public static ChequeTask CashCheque(decimal cash, params ChequeSale[] sales)
        {
            return new ChequeTask { Sales = sales.ToList(), CashPayment = cash };
        }

        public static T Invoke<T>(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            return (T)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                .Invoke(target is Type ? null : target, args);
        }
    }

    internal sealed class TestUser : IUser
    {
        public string Name { get; set; }
        public string TaxpayerId { get; set; }
    }
}
