using System;
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Controllers;
using Elrelio.Start;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Jobs 3 to 5: today's meetings, their participants, reporting one.</summary>
    public class MeetingTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void ListsTodaysMeetingsOnly()
        {
            Assert.True(player.WaitFor(() => player.Scene.Meetings.Meetings?.Count > 0));
            var titles = player.Do(() => player.Scene.Meetings.Meetings.Select(m => m.Title).ToList());

            Assert.Equal(new[] { "Weekly product sync", "Vendor contract review" }, titles);
            Assert.All(player.Do(() => player.Scene.Meetings.Meetings.ToList()), m => Assert.Equal(DateTime.Today, m.MeetingStartTime.ToLocalTime().Date));
        }

        [Fact]
        public void EvaluatesTheCurrentMeetingsParticipants()
        {
            OpenCurrentMeeting();
            Assert.True(player.WaitFor(() => player.Screen().Contains("Not evaluated (1)")));
            string screen = player.Screen();
            Assert.Contains("Title: \"Weekly product sync\"", screen);
            Assert.Contains("Present: \"Now\"", screen);
            Assert.Contains("Placeholder: \"Search 5 participants\"", screen);
            Assert.Contains("Text: \"Leeds, West Yorkshire, United Kingdom\"", screen);
            Assert.Contains("Status: \"Impersonation suspected\"", screen);
            Assert.Equal(SignalState.Red, player.Do(() => MeetingContext().SignalState));

            player.Do(() => player.Commands.Run("type SearchBar elrelio"));
            Assert.True(player.WaitFor(() => !player.Screen().Contains("Name: \"Marcus Keller\"")));
            bool opened = player.Do(() => !player.Screen().Contains("Name: \"Noah Brandt\""));
            if (opened)
            {
                player.Do(() => player.Commands.Run("click NotEvaluatedHeader"));
            }
            Assert.True(player.WaitFor(() => player.Screen().Contains("Name: \"Noah Brandt\"")));
            Assert.True(player.WaitFor(() => player.Screen().Contains("Name: \"Dana Whitfield\"")), player.Screen());
            player.Do(() => player.Commands.Run("type SearchBar"));
            if (opened)
            {
                player.Do(() => player.Commands.Run("click NotEvaluatedHeader"));
            }
        }

        [Fact]
        public void ReportingAParticipantSendsTheFlagAndShowsTheReturnedStatus()
        {
            OpenCurrentMeeting();
            Assert.True(player.WaitFor(() => Row("guest@outside.example") != null));
            string id = player.Do(() => Row("guest@outside.example").UserData.UserConfidenceId);
            // Other rows may be open too, so this row's own button is clicked.
            var confirm = player.Do(() => ((ReportButton)SceneTools.Get(Row("guest@outside.example"), "greenButton")).gameObject);
            player.Do(() =>
            {
                if (!confirm.activeInHierarchy)
                {
                    StandInInput.Click(Row("guest@outside.example").ConfidenceObjectHandler.CollapseElement.gameObject);
                }
            });
            // Clicked once it takes clicks: the panel may still be fading in, its group not yet interactable.
            Assert.True(player.WaitFor(() => confirm.activeInHierarchy && confirm.GetComponent<Button>().IsInteractable() && player.Screen().Contains("\"Mark as trusted\"")));
            player.Do(() => StandInInput.Click(confirm));

            // The row itself is read: a window mode left by other tests may hide the panel.
            // The list rebuilds its rows when the Sensor's answer comes, so both are read from one row in one frame.
            Assert.True(player.WaitFor(() => Row("guest@outside.example") is { } row && Text(row.ConfidenceObjectHandler, "signalStatusText") == "Trusted by you"
                && Text(SceneTools.Get(row, "greenButton"), "text") == "Marked as trusted"));
            lock (TestApp.Log)
            {
                Assert.Contains(TestApp.Log, line => line.Contains($"{{\"id\":\"{id}\",\"Status\":\"1\"}}"));
            }
        }

        private void OpenCurrentMeeting()
        {
            Assert.True(player.WaitFor(() => player.Scene.Meetings.Meetings?.Count > 0));
            // The badge ignores clicks during its intro, so it is clicked until the panel shows.
            Assert.True(player.WaitFor(() =>
            {
                player.Commands.Run(player.Screen().Contains("MeetingsTab") ? "click MeetingsTab" : "click Signal");
                return player.Screen().Contains("SelectedMeeting");
            }));
        }

        /// <summary>The participant's row in the meeting panel.</summary>
        private ParticipantObjectHandler Row(string email) => player.Do(() => player.Scene.Canvas.GetComponentsInChildren<ParticipantObjectHandler>()
            .FirstOrDefault(r => r.UserData?.EmailAddress == email && r.GetComponentInParent<MeetingParticipantsController>() != null));

        private static string Text(object owner, string field) => ((TMPro.TMP_Text)SceneTools.Get(owner, field)).text;

        private CurrentMeetingContext MeetingContext() => player.Scene.Contexts.GetComponentsInChildren<CurrentMeetingContext>(true)[0];
    }
}
