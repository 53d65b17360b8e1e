// Stand-in for the Sentry Unity SDK: options, the options-configuration asset, start-up and static forwarders to the Sentry package.
using System;
using UnityEngine;

namespace Sentry.Unity
{
    public class SentryUnityOptions : SentryOptions
    {
        public bool Enabled { get; set; } = true;
    }

    public abstract class SentryOptionsConfiguration : ScriptableObject
    {
        public abstract void Configure(SentryUnityOptions options);
    }

    public static class SentryUnity
    {
        /// <summary>
        /// What the Unity SDK does at start-up: builds the options, lets the configuration asset
        /// change them, and starts the SDK when it stays enabled with a DSN.
        /// </summary>
        public static IDisposable Init(SentryOptionsConfiguration config)
        {
            SentryUnityOptions options = new SentryUnityOptions();
            config?.Configure(options);
            if (!options.Enabled || string.IsNullOrWhiteSpace(options.Dsn))
            {
                return null;
            }
            IDisposable sdk = global::Sentry.SentrySdk.Init(options);
            // As the Unity SDK's logging integrations: logged exceptions and errors become events.
            Debug.unityLogger.logHandler = new ExceptionCapture(Debug.unityLogger.logHandler);
            Application.logMessageReceivedThreaded += (condition, stackTrace, type) =>
            {
                if (type == LogType.Error || type == LogType.Assert)
                {
                    global::Sentry.SentrySdk.CaptureMessage(condition, SentryLevel.Error);
                }
            };
            new GameObject("SentryMonoBehaviour").AddComponent<AnrWatchdog>();
            return sdk;
        }

        /// <summary>
        /// As the Unity SDK's ANR integration: the main thread ticks every frame; a background
        /// thread reports once when it has not ticked for 5 s, and again after it ticks anew.
        /// </summary>
        private sealed class AnrWatchdog : MonoBehaviour
        {
            private const int TimeoutMs = 5000;
            private static long lastTick;

            private void Awake()
            {
                new System.Threading.Thread(Watch) { IsBackground = true, Name = "Sentry ANR" }.Start();
            }

            private void Update()
            {
                System.Threading.Interlocked.Exchange(ref lastTick, Environment.TickCount64);
            }

            private static void Watch()
            {
                bool reported = false;
                while (true)
                {
                    System.Threading.Thread.Sleep(500);
                    long tick = System.Threading.Interlocked.Read(ref lastTick);
                    bool stalled = tick != 0 && Environment.TickCount64 - tick >= TimeoutMs;
                    if (stalled && !reported)
                    {
                        global::Sentry.SentrySdk.CaptureException(new Integrations.ApplicationNotRespondingException($"Application not responding for at least {TimeoutMs} ms."));
                    }
                    reported = stalled;
                }
            }
        }

        private sealed class ExceptionCapture : ILogHandler
        {
            private readonly ILogHandler next;

            public ExceptionCapture(ILogHandler next) => this.next = next;

            public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args) => next.LogFormat(logType, context, format, args);

            public void LogException(Exception exception, UnityEngine.Object context)
            {
                global::Sentry.SentrySdk.CaptureException(exception);
                next.LogException(exception, context);
            }
        }
    }

    public static class SentrySdk
    {
        public static bool IsEnabled => global::Sentry.SentrySdk.IsEnabled;

        public static SentryId CaptureMessage(string message, SentryLevel level = SentryLevel.Info)
        {
            return global::Sentry.SentrySdk.CaptureMessage(message, level);
        }

        public static SentryId CaptureMessage(string message, Action<Scope> configureScope, SentryLevel level = SentryLevel.Info)
        {
            return global::Sentry.SentrySdk.CaptureMessage(message, configureScope, level);
        }

        public static void ConfigureScope(Action<Scope> configureScope)
        {
            global::Sentry.SentrySdk.ConfigureScope(configureScope);
        }

        public static ITransactionTracer StartTransaction(string name, string operation)
        {
            return global::Sentry.SentrySdk.StartTransaction(name, operation);
        }

        public static BaggageHeader GetBaggage()
        {
            return global::Sentry.SentrySdk.GetBaggage();
        }
    }
}

namespace Sentry.Unity.Integrations
{
    /// <summary>The exception the Unity SDK reports when the main thread stops answering.</summary>
    public class ApplicationNotRespondingException : Exception
    {
        public ApplicationNotRespondingException(string message) : base(message)
        {
        }
    }
}
