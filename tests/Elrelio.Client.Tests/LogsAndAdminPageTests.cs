using Elrelio.Client.UI.Controllers;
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
            // Both buttons need the Sensor, so the click waits for the connection.
            Assert.True(player.WaitFor(() => Services.Sensor.SensorServiceProvider.IsConnected));
            Assert.True(OpenMainPanel(player));

            player.Do(() => player.Commands.Run("click SendLogs"));

            Assert.True(player.WaitFor(() => player.Screen().Contains("\"Logs sent. Thank you.\"")), player.Screen());
            Assert.True(player.WaitFor(() => SensorConsole.Log().Contains("POST /Logs -> 200 logs received")));
            Assert.True(player.WaitFor(() => SensorConsole.Log().Contains("message=\"User sent logs\"")));
        }

        [Fact]
        public void AdminPageButtonOpensTheSensorsAdminPath()
        {
            Assert.True(player.WaitFor(() => Services.Sensor.SensorServiceProvider.IsConnected));
            Assert.True(OpenMainPanel(player));

            player.Do(() => player.Commands.Run("click AdminPanel"));

            Assert.True(player.WaitFor(() => StandInPlayer.OpenedUrls.Contains("https://admin.elrelio.local/portal")));
        }

        /// <summary>
        /// Clicks the signal badge until the main panel shows (the badge plays its intro first), and
        /// closes a popup left over it (the first-run permissions panel, another test's).
        /// </summary>
        internal static bool OpenMainPanel(ScenePlayer player) => player.WaitFor(() =>
        {
            string screen = player.Screen();
            // Without SendLogs on screen the panel is not open; the badge is clicked on every
            // check since it ignores clicks during its intro.
            if (!screen.Contains("SendLogs"))
            {
                player.Commands.Run("click Signal");
            }
            else if (!screen.Contains("SendLogs: [image #383D4C] [button, clickable]"))
            {
                // SendLogs shows but not as a clickable button, so a popup lies over it.
                player.Scene.Canvas.GetComponentsInChildren<PopupPanelsController>()[0].HideAllPopups();
            }
            // Screen read again so the result reflects this pass's click or hide.
            return player.Screen().Contains("SendLogs: [image #383D4C] [button, clickable]");
        });
    }
}
