using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace Elrelio.Client.Config
{
    /// <summary>
    /// Holds Runtime Configuration of the project
    /// </summary>
    public class RuntimeConfig
    {
        /// <summary>
        /// Private setters are still filled from JSON because each property carries JsonProperty.
        /// </summary>
        [JsonProperty]
        public bool UseDevTray { get; private set; }

        /// <summary>
        /// Turns on or off debug logging triggered by settings
        /// </summary>
        [JsonProperty]
        public bool DebugLogging { get; private set; }

        /// <summary>
        /// Whether to recover from GPU faults
        /// </summary>
        [JsonProperty] public bool GpuFaultRecovery { get; private set; } = true;

        /// <summary>
        /// The alpha mode to use
        /// </summary>
        [JsonProperty]
        public string AlphaMode { get; private set; } = "auto";

        /// <summary>
        /// Defaults to 30 when the config omits it.
        /// </summary>
        [JsonProperty]
        public float VerifyAlertPeriod { get; private set; } = 30f;

        [JsonProperty]
        public bool QueryLocation { get; private set; } = true;

        [JsonProperty]
        public SentryConfig Sentry { get; private set; } = new SentryConfig();

        public class SentryConfig {
            /// <summary>
            /// Newtonsoft's ShouldSerialize convention keeps Dsn out of serialized output while
            /// still reading it from input.
            /// </summary>
            public bool ShouldSerializeDsn() => false;
            
            [JsonProperty]
            public string Dsn { get; private set; } = "";

            [JsonProperty]
            public string Environment { get; private set; } = "auto";

            /// <summary>
            /// Empty by default, so there are no per-key rates unless configured.
            /// </summary>
            [JsonProperty]
            public Dictionary<string, float> TraceSampleRate { get; private set; } = new Dictionary<string, float>();
        }
    }
}
