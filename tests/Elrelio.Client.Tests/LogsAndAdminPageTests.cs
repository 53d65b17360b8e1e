using UnityEngine;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 14: shipping logs and opening the admin page.</summary>
    public class LogsAndAdminPageTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void SendLogsPostsThemAndToastsTheSuccess()
        {
            Assert.True(player.WaitFor(() => Services.Sensor.SensorServiceProvider.IsConnected));
            Assert.True(OpenMainPanel(player));

            player.Do(() => player.Commands.Run("click SendLogs"));

            Assert.True(player.WaitFor(() => player.Screen().Contains("\"Logs sent. Thank you.\"")));
            Assert.True(SensorLog.WaitFor("POST /Logs -> 200 logs received"));
            Assert.True(SensorLog.WaitFor("message=\"User sent logs\""));
        }

        [Fact]
        public void AdminPageButtonOpensTheSensorsAdminPath()
        {
            Assert.True(player.WaitFor(() => Services.Sensor.SensorServiceProvider.IsConnected));
            Assert.True(OpenMainPanel(player));

            player.Do(() => player.Commands.Run("click AdminPanel"));

            Assert.True(player.WaitFor(() => StandInPlayer.OpenedUrls.Contains("https://admin.elrelio.local/portal")));
        }

        /// <summary>Clicks the signal badge until the main panel shows (the badge plays its intro first).</summary>
        internal static bool OpenMainPanel(ScenePlayer player) => player.WaitFor(() =>
        {
            if (!player.Screen().Contains("SendLogs"))
            {
                player.Commands.Run("click Signal");
            }
            return player.Screen().Contains("SendLogs");
        });
    }
}
