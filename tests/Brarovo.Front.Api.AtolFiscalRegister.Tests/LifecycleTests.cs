/*
 * Covers the device lifecycle of AtolCashRegister. This includes start and setup writing and
 * reading device settings, stop and removal, a start that fails on bad settings, driver parameters
 * read at start, and the operations the register refuses or only logs. Settings come from
 * TestHost.NewSettings and are changed through TestHost.Setting and TestHost.Choose before Start
 * or Setup reads them.
 */
using System;
using Atol.Drivers10.Fptr;
using Brarovo.Front.Api.AtolFiscalRegister.Resources;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Xunit;

namespace Brarovo.Front.Api.AtolFiscalRegister.Tests
{
    public class LifecycleTests
    {
        /// <summary>
        /// Start leaves device setting 276 at 1 with the default settings. It also fills
        /// FiscalRegisterPaymentTypes with 10 entries named "number - name", where type 4 is
        /// expected to use NoncashPaymentTypeFormat filled with 5. Choosing Gsm writes 4. Choosing
        /// Default afterwards still reads 4, so Default writes nothing. RemoveDevice after Stop
        /// keeps the state Stopped.
        /// </summary>
        [Fact]
        public void StartSetupStop_WritesOfdChannelReadsPaymentTypesAndTracksState()
        {
            var settings = TestHost.NewSettings();
            var ofdConnection = TestHost.Setting<DeviceCustomEnumSetting>(settings, "OfdConnection");

            var register = TestHost.Start(settings);

            Assert.Equal((State.Started, AtolResources.Info_DeviceStartedState), (register.GetDeviceInfo().State, register.GetDeviceInfo().Comment));
            Assert.Equal(1, FiscalRegister.Instance.DeviceSettings[276]);
            Assert.Equal(10, settings.FiscalRegisterPaymentTypes.Count);
            Assert.Equal("1 - БАНКОВСКАЯ КАРТА", settings.FiscalRegisterPaymentTypes[1].Name);
            Assert.Equal("4 - " + string.Format(AtolResources.NoncashPaymentTypeFormat, 5), settings.FiscalRegisterPaymentTypes[4].Name);

            TestHost.Choose(ofdConnection, "Gsm");
            register.Setup(settings);
            Assert.Equal(4, FiscalRegister.Instance.DeviceSettings[276]);

            TestHost.Choose(ofdConnection, "Default");
            register.Setup(settings);
            Assert.Equal(4, FiscalRegister.Instance.DeviceSettings[276]);
            Assert.Equal(State.Started, register.GetDeviceInfo().State);

            register.Stop();
            Assert.Equal((State.Stopped, AtolResources.Info_DeviceStoppedState), (register.GetDeviceInfo().State, register.GetDeviceInfo().Comment));
            register.RemoveDevice();
            Assert.Equal(State.Stopped, register.GetDeviceInfo().State);
        }

        /// <summary>
        /// The register is created straight from AtolFactory and started here. An empty IpAddress
        /// makes Start throw, and the state stays Stopped.
        /// </summary>
        [Fact]
        public void Start_TcpIpWithEmptyAddress_ThrowsAndStaysStopped()
        {
            var settings = TestHost.NewSettings();
            TestHost.Setting<DeviceStringSetting>(settings, "IpAddress").Value = "";
            var register = new AtolFactory().Create(Guid.NewGuid(), settings);

            Assert.Throws<DeviceException>(() => register.Start());

            Assert.Equal(State.Stopped, register.GetDeviceInfo().State);
        }

        /// <summary>
        /// Setting font 0 to device font number 2 makes Font0Width 32 while fonts 1 and 2 report
        /// 24, so the widths depend on the font number the register reads at start.
        /// </summary>
        [Fact]
        public void DriverParameters_CarryFontWidthsReadAtStart()
        {
            var settings = TestHost.NewSettings();
            TestHost.Setting<DeviceNumberSetting>(settings, "F0FontNumber").Value = 2;
            var register = TestHost.Start(settings);

            var parameters = register.GetCashRegisterDriverParameters();

            Assert.Equal((32, 24, 24), (parameters.Font0Width, parameters.Font1Width, parameters.Font2Width));
            Assert.True(parameters.CanPrintQRCode && parameters.ZeroCashOnClose && !parameters.IsCancellationSupported);
        }

        /// <summary>
        /// DoBillCheque throws with Info_BillNotSupported. Both customer display calls return
        /// without an exception; the log shows that CustomerDisplayText is not supported.
        /// </summary>
        [Fact]
        public void BillChequeAndCustomerDisplay_AreNotSupported()
        {
            var register = TestHost.Start(TestHost.NewSettings());
            var log = TestHost.CaptureLog();

            var error = Assert.Throws<DeviceException>(() => register.DoBillCheque(new BillTask(), null));
            register.CustomerDisplayIdle(TimeSpan.FromSeconds(5));
            register.CustomerDisplayText(new CustomerDisplayTextTask());

            Assert.Equal(AtolResources.Info_BillNotSupported, error.Message);
            Assert.Contains("CustomerDisplayText not supported", log.ToString());
        }
    }
}
