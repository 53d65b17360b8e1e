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
            // The list draws only the rows in view, anew while the panel opens: one screen that shows the rows is read.
            string screen = null;
            Assert.True(player.WaitFor(() => (screen = player.Screen()).Contains("Not evaluated (1)")
                && screen.Contains("Text: \"Leeds, West Yorkshire, United Kingdom\"") && screen.Contains("Status: \"Impersonation suspected\"")), screen);
            Assert.Contains("Title: \"Weekly product sync\"", screen);
            Assert.Contains("Present: \"Now\"", screen);
            Assert.Contains("Placeholder: \"Search 5 participants\"", screen);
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
            // The list may hand a row's object to another participant between frames, so the row is found, opened
            // and its own button clicked within one frame; clicked once it takes clicks (the panel may still be
            // fading in, its group not yet interactable). Other rows may be open too.
            string id = null;
            Assert.True(player.WaitFor(() =>
            {
                if (Row("guest@outside.example") is not { } row)
                {
                    return false;
                }
                var confirm = ((ReportButton)SceneTools.Get(row, "greenButton")).gameObject;
                if (!confirm.activeInHierarchy)
                {
                    if (!row.ConfidenceObjectHandler.CollapseElement.IsExpanded)
                    {
                        StandInInput.Click(row.ConfidenceObjectHandler.CollapseElement.gameObject);
                    }
                    return false;
                }
                if (!confirm.GetComponent<Button>().IsInteractable() || !player.Screen().Contains("\"Mark as trusted\""))
                {
                    return false;
                }
                id = row.UserData.UserConfidenceId;
                StandInInput.Click(confirm);
                return true;
            }));

            // The row itself is read: a window mode left by other tests may hide the panel.
            // The list rebuilds its rows when the Sensor's answer comes, so both are read from one row in one frame.
            Assert.True(player.WaitFor(() => Row("guest@outside.example") is { } row && Text(row.ConfidenceObjectHandler, "signalStatusText") == "Trusted by you"
                && Text(SceneTools.Get(row, "greenButton"), "text") == "Marked as trusted"));
            lock (TestApp.Log)
            {
                Assert.Contains(TestApp.Log, line => line.Contains($"{{\"id\":\"{id}\",\"Status\":\"1\"}}"));
            }
            CloseOpenRows();
        }

        /// <summary>
        /// Closes the participant rows left open: the list draws only the rows in view, and open rows
        /// above push the last ones out of it.
        /// </summary>
        private void CloseOpenRows() => player.Do(() =>
        {
            foreach (var row in player.Scene.Canvas.GetComponentsInChildren<ParticipantObjectHandler>()
                .Where(r => r.GetComponentInParent<MeetingParticipantsController>() != null && r.ConfidenceObjectHandler.CollapseElement.IsExpanded))
            {
                StandInInput.Click(row.ConfidenceObjectHandler.CollapseElement.gameObject);
            }
        });

        private void OpenCurrentMeeting()
        {
            Assert.True(player.WaitFor(() => player.Scene.Meetings.Meetings?.Count > 0));
            // The badge ignores clicks during its intro, so it is clicked until the panel shows.
            Assert.True(player.WaitFor(() =>
            {
                player.Commands.Run(player.Screen().Contains("MeetingsTab") ? "click MeetingsTab" : "click Signal");
                return player.MainPanelOpen() && player.Screen().Contains("SelectedMeeting");
            }));
            CloseOpenRows();
        }

        /// <summary>The participant's row in the meeting panel.</summary>
        private ParticipantObjectHandler Row(string email) => player.Do(() => player.Scene.Canvas.GetComponentsInChildren<ParticipantObjectHandler>()
            .FirstOrDefault(r => r.UserData?.EmailAddress == email && r.GetComponentInParent<MeetingParticipantsController>() != null));

        private static string Text(object owner, string field) => ((TMPro.TMP_Text)SceneTools.Get(owner, field)).text;

        private CurrentMeetingContext MeetingContext() => player.Scene.Contexts.GetComponentsInChildren<CurrentMeetingContext>(true)[0];
    }
}
