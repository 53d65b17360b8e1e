/*
 * Sets Sentry's options at startup from the loaded runtime config, and lets the environment be
 * switched later. Configure turns reporting off when no DSN is set. Otherwise it enables Sentry,
 * registers rate-limit, ANR and log-message event processors, marks exceptions as handled before
 * sending, and sets the release or environment. The static lastKnownEnv is written by both
 * Configure and UpdateEnvironment and drives the trace sample rate lookup, so an environment
 * change affects later traces.
 */
using Elrelio.Client.Config;
using Elrelio.Client.Services.Logging;
using Newtonsoft.Json;
using Sentry;
using Sentry.Protocol.Envelopes;
using Sentry.Unity;
using SentrySdk = Sentry.Unity.SentrySdk;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Elrelio.Client.Services.Sentry
{
    public class SentryConfig : SentryOptionsConfiguration
    {
        private static ICustomLogger logger = new PrefixedLogger(nameof(SentryConfig));

        public const string ENV_UNKNOWN = "unknown";
        public const string ENV_LOCAL = "local";
        public const string ENV_DEV = "dev";
        public const string ENV_TEST = "test";
        public const string ENV_PROD = "prod";

        private static string lastKnownEnv;

        [SerializeField] RateLimitOptions rateLimitOptions;

        /// <summary>
        /// Call this any time the environment changes to update Sentry correctly
        /// </summary>
        public static void UpdateEnvironment(string environment)
        {
            SentrySdk.ConfigureScope(scope =>
            {
                if (scope.Environment != environment)
                {
                    scope.Environment = environment;
                    logger.Log($"Switching to environment {environment}");
                }
                // Recorded even when unchanged so the traces sampler reads the scope's current
                // environment.
                lastKnownEnv = scope.Environment;
            });
        }

        public override void Configure(SentryUnityOptions options)
        {
            var config = RuntimeConfigManager.LoadedConfig.Sentry;
            // A blank or whitespace DSN turns Sentry off and returns before any processor or
            // sampler is registered.
            if (string.IsNullOrWhiteSpace(config.Dsn))
            {
                options.Dsn = "";
                options.Enabled = false;
                logger.Log($"Sentry is disabled");
                return;
            }
            else
            {
                logger.Log($"Sentry is enabled");
            }

            options.Enabled = true;

            options.Dsn = config.Dsn;

            options.AddEventProcessor(new RateLimitEventProcessor()
            {
                Options = rateLimitOptions,
            });

            options.AddEventProcessor(new SentryAnrEventProcessor());

            options.AddEventProcessor(new LogMessageEventProcessor());
            options.SetBeforeSend(evt =>
            {
                if (evt.Exception is not null)
                {
                    foreach (var excep in evt.SentryExceptions)
                    {
                        // Every exception in the event is flagged as handled, whatever its
                        // mechanism reported.
                        excep.Mechanism.Handled = true;
                    }
                }

                return evt;
            });

            if (Application.isEditor)
            {
                // We need to special case this because unity editor logs spit out some very long version strings
                options.Release = "editor";
            }
            else if (!string.IsNullOrWhiteSpace(config.Environment))
            {
                // The value auto maps to ENV_UNKNOWN; in the editor this branch is skipped, so the
                // environment keeps whatever options already held.
                options.Environment = config.Environment == "auto" ? ENV_UNKNOWN : config.Environment;
            }

            lastKnownEnv = options.Environment;

            // Uses the rate for the current environment, such as prod, then the other key, then
            // 0.0, which samples no traces.
            options.TracesSampler = _ => config.TraceSampleRate.GetValueOrDefault(lastKnownEnv, config.TraceSampleRate.GetValueOrDefault("other", 0.0f));

            logger.Log($"Successfully configured additional Sentry settings");
        }
    }
}
