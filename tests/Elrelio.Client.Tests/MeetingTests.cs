using System;
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Contexts;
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
            Assert.True(player.WaitFor(() => !player.Screen().Contains("Marcus Keller")));
            player.Do(() => player.Commands.Run("click NotEvaluatedHeader"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("Noah Brandt")));
            Assert.Contains("Dana Whitfield", player.Screen());
            player.Do(() => player.Commands.Run("type SearchBar"));
            player.Do(() => player.Commands.Run("click NotEvaluatedHeader"));
        }

        [Fact]
        public void ReportingAParticipantSendsTheFlagAndShowsTheReturnedStatus()
        {
            OpenCurrentMeeting();
            Assert.True(player.WaitFor(() => player.Screen().Contains("guest@outside.example")));
            string id = player.Do(() => player.Scene.Meetings.GetParticipants(MeetingContext().ActiveMeeting).First(p => p.EmailAddress == "guest@outside.example").UserConfidenceId);
            player.Do(() => player.Commands.Run("click guest@outside.example"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"Mark as trusted\"")));
            player.Do(() => player.Commands.Run("click Mark as trusted"));

            Assert.True(player.WaitFor(() => player.Screen().Contains("Status: \"Trusted by you\"")));
            Assert.Contains("\"Marked as trusted\"", player.Screen());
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

        private CurrentMeetingContext MeetingContext() => player.Scene.Contexts.GetComponentsInChildren<CurrentMeetingContext>(true)[0];
    }
}
