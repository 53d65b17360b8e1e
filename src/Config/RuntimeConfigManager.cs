/*
 * Builds one RuntimeConfig by reading a JSON file of a fixed name from each folder in SearchPaths
 * and merging them in that order, so keys in later files override earlier ones. The work runs
 * once, on the first read of LoadedConfig, and the result is cached for the process. Missing files
 * are skipped silently, while unreadable or malformed ones are logged and skipped. The final
 * config is attached to the Sentry scope and, when DebugLogging is set, logged in full.
 */
using System;
using System.IO;
using Elrelio.Client.Services.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry.Unity;
using UnityEngine;

namespace Elrelio.Client.Config
{
    public static class RuntimeConfigManager
    {
        private const string ConfigName = "Elrelio.Client.config.json";

        /// <summary>
        /// Order matters: a file found at a later entry overrides values from files found at
        /// earlier entries.
        /// </summary>
        private static readonly string[] SearchPaths = new[]
        {
            Application.streamingAssetsPath,     // Platform-specific streaming path (built-in)
            Application.persistentDataPath,     // Platform-specific writable path
            Application.dataPath,                // Platform-specific Application readonly asset data path.
            Path.Combine(Application.dataPath, "../"),         // Up 1 level from Application.dataPath
            Path.Combine(Application.dataPath, "../../"),      // Up 2 level from Application.dataPath
            Path.Combine(Application.dataPath, "../../../")    // Up 3 level from Application.dataPath
        };

        /// <summary>
        /// If LoadConfig throws, Lazy caches that exception and rethrows it on every later read of
        /// LoadedConfig.
        /// </summary>
        private static readonly Lazy<RuntimeConfig> loadedConfig = new Lazy<RuntimeConfig>(LoadConfig);
        public static RuntimeConfig LoadedConfig => loadedConfig.Value;

        private static ICustomLogger logger = new PrefixedLogger(nameof(RuntimeConfigManager));

        private static RuntimeConfig LoadConfig()
        {
            // Load all config files, in the order defined by SearchPaths.
            // The later config files can overwrite the attributes set by the earlier ones.
            var loadedConfig = new JObject();

            foreach (var searchPath in SearchPaths)
            {
                var subconfigPath = Path.Combine(searchPath, ConfigName);
                if (TryLoad(subconfigPath, out var subconfig))
                {
                    // Nested objects merge key by key, but with Merge's default settings arrays
                    // are concatenated rather than replaced.
                    loadedConfig.Merge(subconfig);
                }
            }

            // If no file was found, the JObject is empty and every RuntimeConfig member keeps its
            // default value.
            var tmp = loadedConfig.ToObject<RuntimeConfig>();

            if (tmp.DebugLogging)
                logger.Log($"Final config: {JsonConvert.SerializeObject(tmp, Formatting.Indented)}");

            SentrySdk.ConfigureScope(scope =>
            {
                scope.Contexts["Runtime Config"] = JsonConvert.SerializeObject(tmp);
            });

            return tmp;
        }

        private static bool TryLoad(string path, out JObject config)
        {
            config = null;
            // Resolves the "../" segments so the existence check and the log messages use an
            // absolute path.
            var fullPath = Path.GetFullPath(path);

            if (!File.Exists(fullPath)) return false;

            try
            {
                var src = File.ReadAllText(fullPath);
                config = JObject.Parse(src);
                logger.Log($"Loaded runtime config at {fullPath}");
                return true;
            }
            catch (Exception e)
            {
                logger.LogException(e);
                logger.Log($"Failed to read a runtime config at {fullPath}");
                return false;
            }
        }
    }
}
