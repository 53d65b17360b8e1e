using System.Linq;
using Elrelio.Client.Config;
using Xunit;

namespace Elrelio.Client.Tests
{
    public class RuntimeConfigTests
    {
        [Fact]
        public void LaterFilesWinAndAMalformedOneIsSkipped()
        {
            var config = RuntimeConfigManager.LoadedConfig;

            // true and 5 come from the persistent data file over the streaming assets' false and
            // 10; the malformed file's false is never applied.
            Assert.True(config.DebugLogging);
            Assert.Equal(5f, config.VerifyAlertPeriod);
            Assert.True(config.UseDevTray);
            Assert.True(config.QueryLocation);
            lock (TestApp.Log)
            {
                // "Data" names the folder of the file that was skipped.
                Assert.Contains(TestApp.Log, l => l.Contains("Failed to read a runtime config") && l.Contains("Data"));
                // Every line that went through the project's handler carries its prefix.
                Assert.Contains(TestApp.Log, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ \| LOG \[RuntimeConfigManager\] Loaded runtime config"));
            }
        }
    }
}
