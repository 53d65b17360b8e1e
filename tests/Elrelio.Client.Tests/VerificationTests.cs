using System;
using System.Linq;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Controllers;
using Elrelio.Client.Window;
using Elrelio.Start;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 9: verification requests, sent and answered.</summary>
    public class VerificationTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void RequestFromAParticipantRowIsSentAndToasted()
        {
            Open();
            Printed.Run(player, "click MeetingsTab");
            // Both rows must be listed before one of them is checked for a missing button.
            Assert.True(player.WaitFor(() => Row("Dana Whitfield") != null && Row("Priya Natarajan") != null));
            // Priya isn't on the product, so her row has no verify button.
            Assert.False(player.Do(() => ((GameObject)SceneTools.Get(Row("Priya Natarajan"), "verifyObject")).activeSelf));

            // The first 6 hex digits of a new Guid make the note unique, so the log check below
            // matches this run's request only.
            string note = "We spoke at " + Guid.NewGuid().ToString("N")[..6];
            OpenRequestForm();
            // Video call is the default, so picking Phone call shows the choice reaches the
            // Sensor.
            Assert.Contains("[dropdown \"Video call\" of Video call | Phone call | E-mail | Chat message]", player.Screen());
            player.Do(() =>
            {
                player.Commands.Run("pick Interaction \"Phone call\"");
                player.Commands.Run($"type Note {note}");
                player.Commands.Run("click VerifyRequestPanel/Send");
            });
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"Verification request sent.\"")));
            // The form closes only after the request is sent.
            Assert.True(player.WaitFor(() => !player.Screen().Contains("Ask Dana Whitfield to verify")));
            Assert.Contains($"asked dana.whitfield@elrelio.local to verify (Phone call: \"{note}\")", SensorConsole.Log());

            // Without the Sensor the form stays open with a failure toast.
            OpenRequestForm();
            // With the services stopped the Sensor can't be reached; the finally block restarts
            // them so later tests have a Sensor.
            ConnectionTests.Services("stop-services.sh");
            try
            {
                Printed.Run(player, "click VerifyRequestPanel/Send");
                Assert.True(player.WaitFor(() => player.Screen().Contains("\"The verification request couldn't be sent.\"")));
                Assert.Contains("Ask Dana Whitfield to verify", player.Screen());
                Printed.Run(player, "click VerifyRequestPanel/Cancel");
            }
            finally
            {
                ConnectionTests.Services("start-services.sh");
            }
            // Later tests need the Sensor connected again, so the wait is longer.
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected, 30));
        }

        [Fact]
        public void ColleaguesRequestHoldsTheWindowAlertsAndIsAnswered()
        {
            Open();
            Printed.Run(player, "permission notifications yes");
            // Earlier tests' requests must be gone, or the window could already be held open by
            // them.
            Assert.True(player.WaitFor(() => player.Scene.Verify.OpenRequests.Count == 0));
            // Alerts are counted from here, because earlier tests may have left some in the list.
            int before = Alerts();
            SensorConsole.Send("verify priya.natarajan@elrelio.local");
            // The request's notification carries the same text, in the list if another test left it open: the respond panel is read.
            Assert.True(player.WaitFor(() => player.Screen().Split("VerifyRespondPanel") is { Length: > 1 } shown
                && shown[1].Contains("\"Priya Natarajan asks you to confirm the video call was with you\"")));
            Assert.Contains("Is this you?", player.Screen().Split("VerifyRespondPanel")[1]);

            // The window is held open while the request waits; the OS alert repeats (VerifyAlertPeriod 5 s).
            player.Do(() => player.Scene.ActivePanel.CloseMainPanel());
            // With alerts every 5 s, a 15 s wait allows about three periods for two new alerts.
            Assert.True(player.WaitFor(() => Alerts() >= before + 2, 15));
            Assert.True(player.Do(() => ForcedWindowStateManager.Instance.IsLocked));
            Assert.Contains("YesItsMe", player.Screen());

            Printed.Run(player, "click YesItsMe");
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"You confirmed the video call with Priya Natarajan was you.\"")));
            // The answer's toast comes with the HTTP reply; the panel with the Sensor's response notification, pushed on the pipe.
            Assert.True(player.WaitFor(() => player.Screen().Contains("VerifyConfirmedPanel")), player.Screen());
            Assert.Contains("\"Thanks: you confirmed it was you.\"", player.Screen());
            // The Sensor logs the request id and its new status after answering.
            Assert.Matches(@"VerifyRequest -> 200 request [0-9a-f-]+ Verified", SensorConsole.Log());

            Printed.Run(player, "click VerifyConfirmedPanel/Okay");
            Assert.True(player.WaitFor(() => !player.Screen().Contains("VerifyConfirmedPanel")));
            // Once the answer is acknowledged, nothing holds the window open.
            Assert.True(player.WaitFor(() => !player.Do(() => ForcedWindowStateManager.Instance.IsLocked)));
        }

        [Fact]
        public void AnswerTheSensorDidNotGetLeavesTheRequestOpen()
        {
            Open();
            Assert.True(player.WaitFor(() => player.Scene.Verify.OpenRequests.Count == 0));
            SensorConsole.Send("verify priya.natarajan@elrelio.local 0.5");
            Assert.True(player.WaitFor(() => player.Scene.Verify.OpenRequests.Count == 1 && player.Screen().Contains("YesItsMe")));
            ConnectionTests.Services("stop-services.sh");
            try
            {
                Printed.Run(player, "click YesItsMe");
                Assert.True(player.WaitFor(() => player.Screen().Contains("\"Your answer couldn't be sent: Internal error\"")));
                // A failed send must leave the request Pending, not answered.
                Assert.Equal(VerificationStatus.Pending, player.Do(() => player.Scene.Verify.OpenRequests.Single().VerifyData.VerificationStatus));
                Assert.Contains("Is this you?", player.Screen());
            }
            finally
            {
                ConnectionTests.Services("start-services.sh");
            }
            // The restarted Sensor no longer knows it, so it stays open until it expires.
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected, 30));
            // The window stays locked until the request expires, hence the long wait.
            Assert.True(player.WaitFor(() => !ForcedWindowStateManager.Instance.IsLocked, 45));
        }

        [Fact]
        public void RequestPastItsExpiryShowsAsExpiredAndIsFetchedAgain()
        {
            Open();
            SensorConsole.Send("verify lena.fischer@elrelio.local 0.05 Chat message");
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"Lena Fischer asks you to confirm the chat message was with you\"")));

            Assert.True(player.WaitFor(() => player.Screen().Contains("\"The verification request expired.\"")));
            Assert.True(player.WaitFor(() => !player.Screen().Contains("Is this you?")));
            // After expiry the client fetches the notification again to learn its final status.
            Assert.True(player.WaitFor(() => SensorConsole.Log().Contains("GetTinyNotificationById -> 200 Verification request")));
            // Last is used because earlier tests may have left older requests with the same
            // message.
            Assert.True(player.WaitFor(() => player.Scene.Notifications.Notifications.Last(n => n.Message.StartsWith("Lena Fischer asks")).VerifyData.StatusText == "Expired"));
            Assert.Equal(VerificationStatus.Expired, player.Do(() => player.Scene.Notifications.Notifications.Last(n => n.Message.StartsWith("Lena Fischer asks")).VerifyData.VerificationStatus));
            // An expired request must not keep the window held open.
            Assert.False(player.Do(() => ForcedWindowStateManager.Instance.IsLocked));
        }

        /// <summary>
        /// Requests are only shown once the Sensor is connected and the notifications are loaded.
        /// </summary>
        private void Open()
        {
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected && player.Scene.Notifications.HasLoadedNotifications));
            player.Do(() => player.Scene.ActivePanel.ShowMainPanel());
        }

        /// <summary>The participant's row in the meeting panel.</summary>
        private ParticipantObjectHandler Row(string name) => player.Do(() => player.Scene.Canvas.GetComponentsInChildren<ParticipantObjectHandler>()
            .FirstOrDefault(r => r.UserData?.Name == name && r.GetComponentInParent<MeetingParticipantsController>() != null));

        private void OpenRequestForm()
        {
            // The list may hand a row's object to another participant between frames, so the row is found, opened
            // and its own button clicked within one frame; clicked once it takes clicks (the panel may still be
            // fading in, its group not yet interactable).
            Assert.True(player.WaitFor(() =>
            {
                if (Row("Dana Whitfield") is not { } row)
                {
                    return false;
                }
                var verify = (GameObject)SceneTools.Get(row, "verifyObject");
                if (!verify.activeInHierarchy)
                {
                    // Clicking an expanded element would collapse it again, so it is clicked only
                    // while collapsed.
                    if (!row.ConfidenceObjectHandler.CollapseElement.IsExpanded)
                    {
                        StandInInput.Click(row.ConfidenceObjectHandler.CollapseElement.gameObject);
                    }
                    // The button shows only after the row expands, so the check is retried on a
                    // later frame.
                    return false;
                }
                if (!verify.GetComponent<UnityEngine.UI.Button>().IsInteractable())
                {
                    return false;
                }
                StandInInput.Click(verify);
                return true;
            }));
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"Ask Dana Whitfield to verify\"")));
        }

        /// <summary>
        /// Counts how many times the OS alert for Priya's request has been listed.
        /// </summary>
        private int Alerts() => Printed.Run(player, "notifications").Split('\n').Count(l => l.Contains("Urgent Verification Request from Priya Natarajan"));
    }
}
