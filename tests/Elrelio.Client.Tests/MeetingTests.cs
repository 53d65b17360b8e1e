using System;
using System.Linq;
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
    }
}
