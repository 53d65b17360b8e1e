using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Data;
using Elrelio.Client.Services;
using Elrelio.Client.Services.Controllers;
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
            // Starts from not asked, so the panel shows "Notifications are off" and both Enable
            // buttons.
            Reset();
            player.Do(() => player.Scene.ActivePanel.ShowMainPanel());
            try
            {
                Assert.True(player.WaitFor(() => player.Screen().Contains("Notifications are off")));
                Run("click NotificationsOff");
                // The panel's own row: a participant row of the meeting shown beneath has a Location too.
                Assert.True(player.WaitFor(() => player.Screen().Contains("LocationPermission")));

                Run("click NotificationsPermission/Enable");
                Assert.True(player.WaitFor(() => player.Screen().Contains("Answer the system's prompt.")));
                // Answers the prompt raised by Enable, as the OS would.
                Run("permission notifications yes");
                Assert.True(player.WaitFor(() => player.Scene.Permissions.NotificationPermission.GrantStatus == GrantStatus.Allowed));
                Assert.True(player.WaitFor(() => player.Screen().Contains("Enabled: \"Enabled\"") && !player.Screen().Contains("Notifications are off")), player.Screen());

                Run("click LocationPermission/Enable");
                // A denial shows the System Settings hint rather than another prompt.
                Run("permission location no");
                Assert.True(player.WaitFor(() => player.Screen().Contains("Allow NIK in System Settings")));
                Assert.Equal(GrantStatus.Denied, player.Do(() => player.Scene.Permissions.LocationPermission.GrantStatus));
            }
            finally
            {
                // Later tests find both permissions not asked and the main panel closed, even when
                // an assert above failed.
                Reset();
                Run("click Done");
                player.Do(() => player.Scene.ActivePanel.CloseMainPanel());
            }
        }

        [Fact]
        public void AQueryAnsweredDuringARequestLeavesTheRequestWaiting()
        {
            // A query that started before the request and is answered while it runs.
            var os = new AnsweredByTheTest();
            var tracker = new PermissionTracker("test") { Controller = os };
            tracker.OnPermissionsChange += (_, _) => { };
            IEnumerator query = tracker.QueryPermissionCrt();
            // The first MoveNext runs each coroutine up to its wait on the controller, which
            // creates its TaskCompletionSource.
            query.MoveNext();
            IEnumerator request = tracker.RequestPermissionCrt();
            request.MoveNext();
            os.Query.SetResult(GrantStatus.Denied);
            // The query's Denied arrives mid-request: the status stays NotRequested and the
            // tracker stays requesting, so the request's answer decides.
            query.MoveNext();
            Assert.Equal((GrantStatus.NotRequested, true), (tracker.GrantStatus, tracker.IsRequesting));
            os.Request.SetResult(GrantStatus.Allowed);
            // Only the request's own answer sets the status and ends the request.
            request.MoveNext();
            Assert.Equal((GrantStatus.Allowed, false), (tracker.GrantStatus, tracker.IsRequesting));
        }

        private class AnsweredByTheTest : IPermissionController
        {
            public TaskCompletionSource<GrantStatus> Query, Request;
            /// <summary>
            /// A fresh source per call, completed by the test; the tracker sees the answer only
            /// when its coroutine is moved on.
            /// </summary>
            public Task<GrantStatus> RequestAuthorization(CancellationToken cancellationToken = default) => (Request = new()).Task;
            public Task<GrantStatus> QueryAuthorization(CancellationToken cancellationToken = default) => (Query = new()).Task;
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
            // Both waited for, since the re-query after focus completes in later frames.
            Assert.True(player.WaitFor(() => player.Scene.Permissions.NotificationPermission.GrantStatus == GrantStatus.NotRequested
                && player.Scene.Permissions.LocationPermission.GrantStatus == GrantStatus.NotRequested));
        }
    }
}
