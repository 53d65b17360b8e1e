using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Elrelio.Client.Data;
using Elrelio.Client.UI.Controllers;
using Elrelio.Client.Window.Dragging;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 11: the window's visibility mode kept across a restart; dragging it to dock.</summary>
    public class WindowTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        /// <summary>The small signal badge alone, once the first run's permissions panel has opened.</summary>
        private void ShowTheSignal()
        {
            Assert.True(player.WaitFor(() => { lock (TestApp.Log) return TestApp.Log.Any(l => l.Contains("Initial permission statuses")); }));
            player.Do(() =>
            {
                player.Scene.ActivePanel.CloseMainPanel();
                player.Scene.ActivePanel.SetVisibilityMode(VisibilityMode.AlwaysShow);
            });
            Assert.True(player.WaitFor(() => Regex.IsMatch(player.Screen(), @"\n +Signal: \[image #\w+\] \[button, clickable\]")));
        }

        [Fact]
        public void TheHideMenusModeIsKeptAcrossARestart()
        {
            ShowTheSignal();
            // The pointer comes onto the badge from elsewhere: another test's click may have left it resting there,
            // so that no new hover would be told.
            player.Do(() => player.Commands.Run("hover Signal off"));
            player.Do(() => player.Commands.Run("hover Signal"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"X\"")));
            player.Do(() => player.Commands.Run("hover Hide"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"Always hide\"")));
            try
            {
                player.Do(() => player.Commands.Run("click AlwaysHide"));
                Assert.True(player.WaitFor(() => player.Scene.ActivePanel.CurrentActivePanel == ActivePanelController.ActivePanel.None));
                // Read between frames: the player rewrites the file whenever a preference is saved.
                Assert.Contains("\"VisibilityMode\": 1", player.Do(() => File.ReadAllText(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"))));

                // The next start's controller reads the saved mode.
                VisibilityMode restored = player.Do(() =>
                {
                    GameObject copy = Object.Instantiate(player.Scene.ActivePanel.gameObject, player.Scene.ActivePanel.transform.parent);
                    VisibilityMode mode = copy.GetComponent<ActivePanelController>().CurrentVisibilityMode;
                    Object.Destroy(copy);
                    return mode;
                });
                Assert.Equal(VisibilityMode.AlwaysHide, restored);
            }
            finally
            {
                player.Do(() => player.Commands.Run("hover Hide off"));
                ShowTheSignal();
            }
        }

        [Fact]
        public void DraggingTheSignalToTheLeftEdgeDocksTheWindowThereAndKeepsIt()
        {
            ShowTheSignal();
            var dragManager = player.Do(() => player.Scene.Canvas.GetComponentsInChildren<WindowDragManager>(true)[0]);
            Assert.True(player.WaitFor(() => dragManager.DockState.y && player.Scene.Window.windowPosition.x > 1000));
            try
            {
                player.Do(() => player.Commands.Run("drag Signal -3000 0"));
                Assert.True(player.WaitFor(() => dragManager.DockState.x && !dragManager.DockState.y && player.Scene.Window.windowPosition.x == 0));
                // The drag ends on the badge, which is not a click on it.
                Assert.Equal(ActivePanelController.ActivePanel.Signal, player.Do(() => player.Scene.ActivePanel.CurrentActivePanel));
                Assert.Equal(1, player.Do(() => PlayerPrefs.GetInt("WindowDragRect.A")));
                Assert.Equal(0f, player.Do(() => PlayerPrefs.GetFloat("WindowDragRect.X")));
            }
            finally
            {
                player.Do(() => dragManager.ResetToDefaults());
                ShowTheSignal();
            }
            Assert.True(player.WaitFor(() => dragManager.DockState.y && player.Scene.Window.windowPosition.x > 1000));
        }
    }
}
