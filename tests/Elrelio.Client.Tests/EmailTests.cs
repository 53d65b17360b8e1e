using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.Services.Controllers;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 6: the sender of the e-mail selected in Outlook, checked through the pipe.</summary>
    public class EmailTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void ChecksTheSelectedEmailsSenderAndReportsIt()
        {
            // The click is repeated until the panel shows, as one click may land before the signal
            // reacts.
            Assert.True(player.WaitFor(() =>
            {
                player.Commands.Run("click Signal");
                return player.MainPanelOpen() && player.Screen().Contains("E-mailTab");
            }));
            // Mimics an Outlook selection, so the update source checked below must be
            // EmailSelection.
            SensorConsole.Send("email pat.lee@mail.example 3");

            Assert.True(player.WaitFor(() => player.Screen().Contains("Loading: \"Checking the sender...\"")));
            Assert.Equal(EmailDataController.UpdateSource.EmailSelection, player.Do(() => player.Scene.Email.LastUpdateSource));
            // One screen shows the sender's row and its status (a files row fading out may show the same status).
            Assert.True(player.WaitFor(() => player.Screen() is string screen && screen.Contains("Name: \"pat.lee@mail.example\"") && screen.Contains("Status: \"Not in directory\"")));
            Assert.Equal(SignalState.Amber, player.Do(() => EmailContext().SignalState));
            Assert.Same(EmailContext(), player.Do(() => player.Scene.Contexts.ActiveContext));

            // Exactly one confidence is expected; its id is kept to find the status update the
            // report sends.
            string id = player.Do(() => player.Scene.Email.Confidences.Single().UserConfidenceId);
            player.Do(() => player.Commands.Run("click pat.lee@mail.example"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"Report as suspicious\"")));
            player.Do(() => player.Commands.Run("click Report as suspicious"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("Status: \"Reported by you\"")));
            Assert.Equal(SignalState.Red, player.Do(() => EmailContext().SignalState));
            // The log is shared with other threads, so it is read under its lock.
            lock (TestApp.Log)
            {
                Assert.Contains(TestApp.Log, line => line.Contains($"{{\"id\":\"{id}\",\"Status\":\"2\"}}"));
            }
            // Back to the meetings, as before.
            player.Do(() => player.Commands.Run("click MeetingsTab"));
            Assert.True(player.WaitFor(() => player.Scene.Contexts.ActiveContext is CurrentMeetingContext));
        }

        /// <summary>
        /// true includes inactive objects, so the context is found whether or not its tab is
        /// showing.
        /// </summary>
        private EmailContext EmailContext() => player.Scene.Contexts.GetComponentsInChildren<EmailContext>(true)[0];
    }
}
