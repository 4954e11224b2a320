/*
 * Checks what the plugin and its factory expose before any device starts. This covers constructing
 * AtolPlugin without a licence, and the default CashRegisterSettings that describe the settings
 * form: its fonts, OFD versions, payment types and taxes. The last assertion requires every shown
 * label to be a text from the invariant AtolResources set.
 */
using System.Globalization;
using System.Linq;
using System.Resources;
using Brarovo.Front.Api.AtolFiscalRegister.Resources;
using Brarovo.Front.Api.Data.Device.Settings;
using Xunit;

namespace Brarovo.Front.Api.AtolFiscalRegister.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Without a licence, the constructor logs the start of registration and a warning naming
        /// the module, and never logs a successful registration. Dispose is called twice, and the
        /// second call must not throw.
        /// </summary>
        [Fact]
        public void LoadingThePlugin_LicenceRefused_LogsWarningAndRegistersNothing()
        {
            var log = TestHost.CaptureLog();

            var plugin = new AtolPlugin();
            plugin.Dispose();
            plugin.Dispose();

            Assert.Contains("Registering Atol plugin...", log.ToString());
            Assert.Contains("WARN  No licence for module 21025001", log.ToString());
            Assert.DoesNotContain("successfully registered", log.ToString());
        }

        /// <summary>
        /// The setting names must appear in form order. Font0Width defaults to 42 within 10 to 100,
        /// and 1.0 is the only default OFD version. Before any device is read, the defaults list 5
        /// payment types and 14 tax items.
        /// </summary>
        [Fact]
        public void DefaultDeviceSettings_DescribeTheSettingsForm()
        {
            var factory = new AtolFactory();
            var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;

            Assert.Equal(factory.FactoryCode, settings.FactoryCode);
            Assert.Equal(AtolResources.AtolFiscalRegisterName, settings.Description);
            Assert.Equal(new[]
            {
                "ConnectionType", "ComPortNumber", "BaudRate", "IpAddress", "IpPort", "MacAddress", "PrintFooter", "OfdConnection",
                "TimeZone", "F0FontNumber", "F0IsDoubleWidth", "F0IsDoubleHeight", "F1FontNumber", "F1IsDoubleWidth",
                "F1IsDoubleHeight", "F2FontNumber", "F2IsDoubleWidth", "F2IsDoubleHeight", "SyncDateTimeWithPos", "UseWithTsPiot"
            }, settings.Settings.Select(setting => setting.Name));
            Assert.Equal((42m, 10m, 100m), (settings.Font0Width.Value.Value, settings.Font0Width.MinValue, settings.Font0Width.MaxValue));
            Assert.Equal(new[] { "1.0", "1.05", "1.1", "1.2" }, settings.OfdProtocolVersion.Values.Select(value => value.Name));
            Assert.Equal("1.0", settings.OfdProtocolVersion.Values.Single(value => value.IsDefault).Name);
            Assert.Equal("0 - " + AtolResources.CashPaymentName, settings.FiscalRegisterPaymentTypes[0].Name);
            Assert.Equal("4 - " + AtolResources.ConsiderationPaymentName, settings.FiscalRegisterPaymentTypes[4].Name);
            Assert.Equal(5, settings.FiscalRegisterPaymentTypes.Count);
            Assert.Equal(14, settings.FiscalRegisterTaxItems.Count);

            // Labels must be resource values, not keys. Every setting label, the font width and
            // OFD version labels, and each tax item name are looked up among the values of the
            // invariant-culture resource set.
            var texts = AtolResources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true)
                .Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Value).ToList();
            var labels = settings.Settings.Select(setting => setting.Label)
                .Concat(new[] { settings.Font0Width.Label, settings.OfdProtocolVersion.Label })
                .Concat(settings.FiscalRegisterTaxItems.Select(tax => tax.Name));
            Assert.All(labels, label => Assert.Contains(label, texts));
        }
    }
}
