using Xunit;

namespace Brarovo.Front.Api.AtolFiscalRegister.Tests
{
    public class PluginTests
    {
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
    }
}
