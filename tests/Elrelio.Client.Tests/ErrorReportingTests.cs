using System;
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
            // Events take the scope's environment, so they are sent only once it is "local".
            Assert.True(player.WaitFor(() => Environment() == "local"));
            // A fresh id tells this run's events apart from earlier ones in the receiver's log.
            string id = Guid.NewGuid().ToString("N");
            ICustomLogger logger = new PrefixedLogger(nameof(ErrorReportingTests));

            player.Do(() => logger.LogError("Something failed " + id));
            player.Do(() => logger.LogException(new InvalidOperationException("Broken " + id)));

            // The log prefix is stripped by the project's processor; the exception is marked handled.
            Assert.True(player.WaitFor(() => SensorConsole.Log().Contains($"[sentry] event level=error environment=local message=\"[{nameof(ErrorReportingTests)}] Something failed {id}\"")));
            // The receiver prints mechanism.handled as a JSON boolean, which formats as "True".
            Assert.True(player.WaitFor(() => SensorConsole.Log().Contains($"exception=\"System.InvalidOperationException: Broken {id}\" handled=True")));
        }

        private static string Environment()
        {
            string environment = null;
            Sentry.Unity.SentrySdk.ConfigureScope(scope => environment = scope.Environment);
            return environment;
        }
    }
}
