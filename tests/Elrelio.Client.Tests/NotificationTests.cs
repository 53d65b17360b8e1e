using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Elrelio.Client.Services.Sensor;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 8: notifications.</summary>
    public class NotificationTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void NewNotificationIsListedRaisesAnOsNotificationAndIsMarkedViewed()
        {
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected && player.Scene.Notifications.HasLoadedNotifications));
            Printed.Run(player, "permission notifications yes");
            string title = "Badge update " + Guid.NewGuid().ToString("N")[..6];
            SensorConsole.Send($"notify {title} | The badge readers restart at noon.");

            Assert.True(player.WaitFor(() => player.Scene.Notifications.Notifications.Any(n => n.Title == title)));
            Assert.True(player.WaitFor(() => Printed.Run(player, "notifications").Contains($"New Notification: {title} — The badge readers restart at noon. [data=notifications]")));

            // Clicking the OS notification opens the panel, which lists it with its source and the unread count.
            player.Do(() => player.Scene.ActivePanel.CloseMainPanel());
            Assert.True(player.WaitFor(() => !player.Screen().Contains("NotificationsPanel")));
            Printed.Run(player, "notification-click");
            int unread = player.Do(() => player.Scene.Notifications.Notifications.Count(n => !n.Viewed));
            Assert.True(player.WaitFor(() => player.Screen().Contains($"\"{unread} unread\"")));
            // The list draws only the rows in view, so the new row shows once the panel has opened.
            Assert.True(player.WaitFor(() => Regex.IsMatch(player.Screen(), $"Title: \"{title}\"\\s+Message: \"The badge readers restart at noon.\"\\s+Time: \"[^\"]+\"\\s+Tag: \\[image #383D4C\\]\\s+Icon: \\[image #FFFFFF\\]\\s+Label: \"System\"")), player.Screen());

            // Expanding it marks it viewed. While the panel opens the list may draw its rows anew, a frame
            // without the row, so it is clicked once found.
            Assert.True(player.WaitFor(() => !Printed.Run(player, $"click \"{title}\"").Contains("Nothing visible matches")));
            Assert.True(player.WaitFor(() => player.Screen().Contains($"\"{unread - 1} unread\"")));
            Assert.True(player.WaitFor(() => SensorConsole.Log().Contains($"MarkViewed -> 200 {title}")));

            // With the Sensor stopped, marking all fails after the retries, and the list stays read.
            SensorConsole.Send($"notify {title} again");
            Assert.True(player.WaitFor(() => player.Scene.Notifications.Notifications.Any(n => n.Title == title + " again")));
            ConnectionTests.Services("stop-services.sh");
            try
            {
                Printed.Run(player, "click MarkAllRead");
                Assert.True(player.WaitFor(() => player.Screen().Contains("\"0 unread\"")));
                Assert.True(player.WaitFor(() => { lock (TestApp.Log) return TestApp.Log.Any(l => l.Contains("Failed 3 times to mark notification")); }));
                Assert.All(player.Do(() => player.Scene.Notifications.Notifications.ToList()), n => Assert.True(n.Viewed));
            }
            finally
            {
                ConnectionTests.Services("start-services.sh");
            }
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected, 30));
        }
    }

    /// <summary>A start command run between frames, and what it printed.</summary>
    internal static class Printed
    {
        public static string Run(ScenePlayer player, string command) => player.Do(() =>
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                player.Commands.Run(command);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        });
    }

    /// <summary>The Sensor stand-in's console (the other parties' actions) and its log.</summary>
    internal static class SensorConsole
    {
        private static string State => Environment.GetEnvironmentVariable("ELRELIO_STATE") ?? Path.Combine(Path.GetTempPath(), "elrelio-sensor");

        /// <summary>Sends a console line once the Sensor is connected to the client's pipe, so what it pushes arrives.</summary>
        public static void Send(string line)
        {
            Assert.True(ScenePlayer.Shared.WaitFor(() => Log().LastIndexOf("pipe: connected") > Log().LastIndexOf("pipe: the client closed")));
            File.AppendAllText(Path.Combine(State, "sensor.in"), line + "\n");
        }

        public static string Log()
        {
            using var stream = new FileStream(Path.Combine(State, "sensor.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }
    }
}
