using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elrelio.Client.Tests
{
    /// <summary>
    /// Sets the app's folders before any test runs, with the runtime config files the tests rely
    /// on, and records every log line.
    /// </summary>
    public static class TestApp
    {
        public static string Root { get; private set; }
        /// <summary>
        /// Five folders up from the build output.
        /// </summary>
        public static string RepositoryRoot => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// Written from the player thread and read by tests, so every use locks it.
        /// </summary>
        public static readonly List<string> Log = new();

        /// <summary>
        /// Runs before any test code in this assembly, so the folders and config files exist before
        /// the scene is built.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            // A new folder per run, so no earlier run's files are merged.
            Root = Path.Combine(Path.GetTempPath(), "elrelio-tests-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(Root, "App", "Contents", "Data");
            string streaming = Path.Combine(data, "StreamingAssets");
            Directory.CreateDirectory(streaming);
            // Merged in search path order: streaming assets, persistent data, data path.
            File.WriteAllText(Path.Combine(streaming, "Elrelio.Client.config.json"),
                "{\"DebugLogging\": false, \"VerifyAlertPeriod\": 10, \"UseDevTray\": true}");
            File.WriteAllText(Path.Combine(Root, "Elrelio.Client.config.json"),
                "{\"DebugLogging\": true, \"VerifyAlertPeriod\": 5, \"GpuFaultRecovery\": false, \"Sentry\": {\"Dsn\": \"https://publickey@localhost:59776/1\"}}");
            // Left unclosed: the config test expects this file to be skipped with an error.
            File.WriteAllText(Path.Combine(data, "Elrelio.Client.config.json"), "{ \"QueryLocation\": false, ");
            StandInPlayer.Configure(dataPath: data, persistentDataPath: Root, temporaryCachePath: Path.Combine(Root, "cache"),
                streamingAssetsPath: streaming, productName: "Elrelio", companyName: "Elrelio", version: "1.0.0");
            // Wraps the existing handler so lines still reach it; set before the startup hooks so
            // their lines are recorded.
            Debug.unityLogger.logHandler = new Recorder(Debug.unityLogger.logHandler);
            StandInPlayer.RunStartupHooks(typeof(Elrelio.Client.Config.RuntimeConfig).Assembly);
        }

        private class Recorder : ILogHandler
        {
            private readonly ILogHandler next;

            public Recorder(ILogHandler next) => this.next = next;

            public void LogFormat(LogType logType, Object context, string format, params object[] args)
            {
                // Formatted only when args are given, so a message holding braces is stored as it
                // is.
                lock (Log) Log.Add(args.Length > 0 ? string.Format(format, args) : format);
                next.LogFormat(logType, context, format, args);
            }

            public void LogException(Exception exception, Object context)
            {
                lock (Log) Log.Add(exception.ToString());
                next.LogException(exception, context);
            }
        }
    }
}
