using Elrelio.Client.Data;
using Elrelio.Start;
using UnityEngine;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 12: the permissions panel, the OS's answers and the missing-permission alert.</summary>
    public class PermissionTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        private void Run(string command) => player.Do(() => player.Commands.Run(command));

        [Fact]
        public void ThePanelAsksTheOsAndShowsItsAnswers()
        {
            Reset();
            player.Do(() => player.Scene.ActivePanel.ShowMainPanel());
            try
            {
                Assert.True(player.WaitFor(() => player.Screen().Contains("Notifications are off")));
                Run("click NotificationsOff");
                // Not "Location": a participant row shows one too.
                Assert.True(player.WaitFor(() => player.Screen().Contains("LocationPermission")));

                Run("click NotificationsPermission/Enable");
                Assert.True(player.WaitFor(() => player.Screen().Contains("Answer the system's prompt.")));
                Run("permission notifications yes");
                Assert.True(player.WaitFor(() => player.Scene.Permissions.NotificationPermission.GrantStatus == GrantStatus.Allowed));
                Assert.True(player.WaitFor(() => player.Screen().Contains("Enabled: \"Enabled\"") && !player.Screen().Contains("Notifications are off")), player.Screen());

                Run("click LocationPermission/Enable");
                Run("permission location no");
                Assert.True(player.WaitFor(() => player.Screen().Contains("Allow NIK in System Settings")));
                Assert.Equal(GrantStatus.Denied, player.Do(() => player.Scene.Permissions.LocationPermission.GrantStatus));
            }
            finally
            {
                Reset();
                Run("click Done");
                player.Do(() => player.Scene.ActivePanel.CloseMainPanel());
            }
        }

        /// <summary>Both permissions back to not asked, as the OS's privacy reset does, and queried again.</summary>
        private void Reset()
        {
            player.Do(() =>
            {
                Native.MNT_StandIn_AnswerPermission("notifications", -1);
                Native.MNT_StandIn_AnswerPermission("location", -1);
                StandInPlayer.SendApplicationFocus(true);
            });
            Assert.True(player.WaitFor(() => player.Scene.Permissions.NotificationPermission.GrantStatus == GrantStatus.NotRequested
                && player.Scene.Permissions.LocationPermission.GrantStatus == GrantStatus.NotRequested));
        }
    }
}
