using System;
using System.IO;
using System.Threading;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Sensor;
using Xunit;

namespace Elrelio.Client.Tests
{
    /// <summary>Job 15: error reporting to the DSN the test config names (the Sensor stand-in's receiver).</summary>
    public class ErrorReportingTests
    {
        private readonly ScenePlayer player = ScenePlayer.Shared;

        [Fact]
        public void MessagesErrorsAndHandledExceptionsReachTheReceiverWithTheEnvironment()
        {
            Assert.True(player.WaitFor(() => SensorServiceProvider.IsConnected));
            Assert.True(player.WaitFor(() => Environment() == "local"));
            string id = Guid.NewGuid().ToString("N");
            ICustomLogger logger = new PrefixedLogger(nameof(ErrorReportingTests));

            player.Do(() => logger.LogError("Something failed " + id));
            player.Do(() => logger.LogException(new InvalidOperationException("Broken " + id)));

            // The log prefix is stripped by the project's processor; the exception is marked handled.
            Assert.True(SensorLog.WaitFor($"[sentry] event level=error environment=local message=\"[{nameof(ErrorReportingTests)}] Something failed {id}\""));
            Assert.True(SensorLog.WaitFor($"exception=\"System.InvalidOperationException: Broken {id}\" handled=True"));
        }

        private static string Environment()
        {
            string environment = null;
            Sentry.Unity.SentrySdk.ConfigureScope(scope => environment = scope.Environment);
            return environment;
        }
    }

    /// <summary>The Sensor stand-in's log, where it prints what it receives.</summary>
    internal static class SensorLog
    {
        private static string Path => System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("ELRELIO_STATE")
            ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elrelio-sensor"), "sensor.log");

        public static bool WaitFor(string text, double seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                using var reader = new StreamReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                if (reader.ReadToEnd().Contains(text))
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
