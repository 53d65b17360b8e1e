using System;
using System.IO;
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
            Assert.True(player.WaitFor(() => player.Scene.Pipe.Pipe?.PipeState == Services.Pipes.NamedPipeServer.State.Connected));
            Assert.True(player.WaitFor(() =>
            {
                player.Commands.Run("click Signal");
                return player.Screen().Contains("E-mailTab");
            }));
            Sensor("email pat.lee@mail.example 3");

            Assert.True(player.WaitFor(() => player.Screen().Contains("Loading: \"Checking the sender...\"")));
            Assert.Equal(EmailDataController.UpdateSource.EmailSelection, player.Do(() => player.Scene.Email.LastUpdateSource));
            Assert.True(player.WaitFor(() => player.Screen().Contains("Status: \"Not in directory\"")));
            Assert.Contains("Name: \"pat.lee@mail.example\"", player.Screen());
            Assert.Equal(SignalState.Amber, player.Do(() => EmailContext().SignalState));
            Assert.Same(EmailContext(), player.Do(() => player.Scene.Contexts.ActiveContext));

            string id = player.Do(() => player.Scene.Email.Confidences.Single().UserConfidenceId);
            player.Do(() => player.Commands.Run("click pat.lee@mail.example"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("\"Report as suspicious\"")));
            player.Do(() => player.Commands.Run("click Report as suspicious"));
            Assert.True(player.WaitFor(() => player.Screen().Contains("Status: \"Reported by you\"")));
            Assert.Equal(SignalState.Red, player.Do(() => EmailContext().SignalState));
            lock (TestApp.Log)
            {
                Assert.Contains(TestApp.Log, line => line.Contains($"{{\"id\":\"{id}\",\"Status\":\"2\"}}"));
            }
            player.Do(() => EmailContext().DismissActiveEmail());
        }

        private EmailContext EmailContext() => player.Scene.Contexts.GetComponentsInChildren<EmailContext>(true)[0];

        /// <summary>An action of another party, typed into the Sensor stand-in's console.</summary>
        private static void Sensor(string command)
        {
            string state = Environment.GetEnvironmentVariable("ELRELIO_STATE") ?? Path.Combine(Path.GetTempPath(), "elrelio-sensor");
            using var console = new FileStream(Path.Combine(state, "sensor.in"), FileMode.Open, FileAccess.Write);
            byte[] line = System.Text.Encoding.UTF8.GetBytes(command + "\n");
            console.Write(line, 0, line.Length);
        }
    }
}
