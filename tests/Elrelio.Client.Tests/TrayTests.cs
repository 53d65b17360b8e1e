using System.IO;
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Clipboard;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.UI.Controllers;
using Elrelio.Client.Window.Notifications;
using Elrelio.Client.Window.Tray;
using Elrelio.Start;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 10: the tray icon and its menu, the red-signal notification; the pasteboard.</summary>
    public class TrayTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        private string Tray() => player.Do(() => Native.Text(Native.MNT_StandIn_ListStatusItem()));

        private void Click(string item) => player.Do(() => Assert.Equal(0, Native.MNT_StandIn_ClickMenuItem(item)));

        [Fact]
        public void TheTrayIconFollowsTheStateAndItsMenuRunsItsActions()
        {
            Assert.True(player.WaitFor(() => TrayManager.CurrentAppIcon is MacOSStatusItem { Initialized: true }));
            Assert.True(player.WaitFor(() => Tray().StartsWith("tooltip: " + player.Scene.SignalState.GetTrayIconTooltip() + "\nicon: 40x40 px at 20x20 pt\n")));
            player.Do(() =>
            {
                player.Scene.ActivePanel.CloseMainPanel();
                player.Scene.ActivePanel.SetVisibilityMode(VisibilityMode.AlwaysShow);
            });
            // The dev-only item shows: the tests' runtime config has UseDevTray.
            const string menu = "menu:\n0 Show NIK\n1 Show NIK Icon >\n2   [x] Always\n3   Never\n4   During activity\n5 ---\n6 Reset Window Position\n7 Quit\n";
            Assert.True(player.WaitFor(() => Tray().EndsWith(menu)), Tray());

            Click("Show NIK");
            Assert.True(player.WaitFor(() => player.Scene.ActivePanel.CurrentActivePanel == ActivePanelController.ActivePanel.Main));
            Assert.True(player.WaitFor(() => Tray().Contains("\n0 Hide NIK\n")));
            Click("Hide NIK");
            Assert.True(player.WaitFor(() => player.Scene.ActivePanel.CurrentActivePanel == ActivePanelController.ActivePanel.Signal));

            Click("Show NIK Icon/During activity");
            Assert.True(player.WaitFor(() => player.Scene.ActivePanel.CurrentVisibilityMode == VisibilityMode.DuringActivity));
            Assert.True(player.WaitFor(() => Tray().Contains("\n2   Always\n3   Never\n4   [x] During activity\n")));
            Click("Show NIK Icon/Always");
            Assert.True(player.WaitFor(() => Tray().EndsWith(menu)));
        }

        [Fact]
        public void ARedStateSendsTheRedSignalNotificationWhoseClickShowsThePanel()
        {
            // Another test may leave another context in front (the files tab): the meeting, with its red participant, comes first.
            player.Do(() => player.Scene.Contexts.ActivateContext(player.Scene.Root.GetComponentsInChildren<CurrentMeetingContext>(true)[0]));
            Assert.True(player.WaitFor(() => player.Scene.Contexts.ActiveContext?.SignalState == SignalState.Red, 30));
            player.Do(() =>
            {
                player.Scene.ActivePanel.CloseMainPanel();
                Native.MNT_StandIn_AnswerPermission("notifications", 1);
            });
            try
            {
                // The urgent context comes to the front again, with its effect.
                player.Do(() => player.Scene.Contexts.ActivateContext(player.Scene.Contexts.ActiveContext));
                Assert.True(player.WaitFor(() => Notifications().EndsWith(" Red signal — A risk was found. Open NIK for the details. [data=red-signal]\n")), Notifications());

                player.Do(() => Assert.Equal(0, Native.MNT_StandIn_ClickLastNotification()));
                Assert.True(player.WaitFor(() => player.Scene.ActivePanel.CurrentActivePanel == ActivePanelController.ActivePanel.Main));
            }
            finally
            {
                player.Do(() =>
                {
                    Native.MNT_StandIn_AnswerPermission("notifications", -1);
                    player.Scene.ActivePanel.CloseMainPanel();
                });
            }
        }

        [Fact]
        public void TheClipboardReadsTheFilesOnThePasteboard()
        {
            string a = Path.Combine(TestApp.Root, "pasted a.pdf"), b = Path.Combine(TestApp.Root, "pasted b.png");
            player.Do(() => Native.MNT_StandIn_SetPasteboardFiles(a + "\n" + b));
            try
            {
                Assert.True(player.Do(() => ClipboardManager.AreFilesInClipboard()));
                Assert.Equal(new[] { a, b }, player.Do(() => ClipboardManager.ReadClipboardFiles().ToArray()));
            }
            finally
            {
                player.Do(() => Native.MNT_StandIn_SetPasteboardFiles(""));
            }
        }

        private string Notifications() => player.Do(() => Native.Text(Native.MNT_StandIn_ListNotifications()));
    }
}
