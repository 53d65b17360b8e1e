using System.Diagnostics;
using System.IO;
using System.Reflection;
using Elrelio.Client.Services.Sensor;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 1: connecting to the Sensor.</summary>
    public class ConnectionTests
    {
        /// <summary>
        /// The player is shared by every test, so a test that changes ping settings or stops
        /// services must put them back.
        /// </summary>
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void ConnectsShowsVersionInfoAndKeepsTheUser()
        {
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected));
            Assert.True(player.WaitFor(() => SensorServiceProvider.UserInfo?.EmailAddress == "alex.moreau@elrelio.local"));
            player.Do(() => player.Commands.Run("click Signal"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"4.2.0.17\"")));
        }

        [Fact]
        public void GoesDisconnectedWhenTheSensorStopsAndReconnects()
        {
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected));
            // Short ping and timeout so the loss is seen within the default wait.
            SetPing(1f, 3f);
            try
            {
                Services("stop-services.sh");
                Assert.True(player.WaitFor(() => !SensorServiceProvider.IsConnected));
                player.Do(() => player.Commands.Run("click Signal"));
                Assert.True(player.WaitFor(() => player.Screen().Contains("Connecting to the Sensor")));
            }
            finally
            {
                // Restarted in finally so later tests on the shared player still find a Sensor.
                Services("start-services.sh");
            }
            // Longer wait, since reconnecting after a restart is slower than a first connect.
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected, 30));
            Assert.True(player.WaitFor(() => !player.Screen().Contains("Connecting to the Sensor")));
            // Set back so later tests do not run with the one-second ping.
            SetPing(5f, 30f);
        }

        private void SetPing(float interval, float timeout) => player.Do(() =>
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // The fields are private; renaming either makes GetField return null and this throws.
            typeof(SensorServiceProvider).GetField("pingInterval", flags).SetValue(player.Scene.Sensor, interval);
            typeof(SensorServiceProvider).GetField("sensorTimeout", flags).SetValue(player.Scene.Sensor, timeout);
        });

        internal static void Services(string script)
        {
            string path = Path.Combine(TestApp.RepositoryRoot, "stubs", script);
            using var process = Process.Start(new ProcessStartInfo("bash", path) { RedirectStandardOutput = true });
            // Output is drained before waiting, so a full pipe cannot stall the script.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}
