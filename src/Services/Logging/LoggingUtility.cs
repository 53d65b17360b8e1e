using Elrelio.Client.Config;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elrelio.Client.Services.Logging
{
    /// <summary>
    /// Miscellaneous collection of logging utilities
    /// </summary>
    public static class LoggingUtility
    {
        #region Properties

        /// <summary>
        /// Always true in the editor. In builds it is false until a config is loaded, because null
        /// compared with true is false. It is read on every call, so a config change applies at
        /// once.
        /// </summary>
        public static bool DebugLogsEnabled =>
            Application.isEditor
            || RuntimeConfigManager.LoadedConfig?.DebugLogging
                == true;

        #endregion
        
        #region Logging Methods

        public static void LogDebug(object msg)
        {
            if (!DebugLogsEnabled)
            {
                return;
            }
            Debug.Log($"(DEBUG) {msg}");
        }

        public static void LogDebug(object msg, Object context)
        {
            if (!DebugLogsEnabled)
            {
                return;
            }
            Debug.Log($"(DEBUG) {msg}", context);
        }

        #endregion
    }
}
