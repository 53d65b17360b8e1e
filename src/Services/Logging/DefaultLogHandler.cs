using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elrelio.Client.Services.Logging
{
    public class DefaultLogHandler : ILogHandler
    {
        /// <summary>
        /// SubsystemRegistration runs before any scene loads, so this handler is in place before
        /// other startup code logs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void RegisterLogger()
        {
            // The constructor runs before this assignment, so it captures Unity's original handler
            // rather than this one.
            Debug.unityLogger.logHandler = new DefaultLogHandler();
            Debug.Log($"[{Application.productName}] Version {Application.version} (build {Application.buildGUID})");  //< UGS does not overwrite the bundle version at build-time, every build the bundle version is always 0.1.0. Instead, UGS fills the build GUID with a unique value for every run/submission.
        }
        
        /// <summary>
        /// Every call is forwarded here; pointing it at this class would make each call recurse.
        /// </summary>
        private readonly ILogHandler unityLogHandler;
        
        private DefaultLogHandler()
        {
            this.unityLogHandler = Debug.unityLogger.logHandler;
        }

        public void LogException(Exception exception, Object? context)
        {
            this.unityLogHandler.LogException(exception, context);
        }

        public void LogFormat(LogType logType, Object? context, string format, params object?[] args)
        {
            // Don't mess up the Sentry integration
            if (args.Length > 0 && args[0] is string s && s == "Sentry")
            {
                this.unityLogHandler.LogFormat(logType, context, format, args);
                return;
            }
            
            // Produces a prefix like "2025-07-31 17:41:06Z | WARNING " in UTC, which
            // ExtractLogMessage expects.
            this.unityLogHandler.LogFormat(logType, context, $"{DateTime.UtcNow:u} | {logType.ToString().ToUpper()} {format}", args);
        }

        /// <summary>
        /// Strips the prefix that LogFormat adds. Any string that does not match the prefix exactly
        /// is returned unchanged.
        /// </summary>
        public static string ExtractLogMessage(string formatted)
        {
            // Formatted log message looks like this:
            // yyyy-MM-dd HH:mm:ssZ | TYPE ACTUAL MESSAGE
            
            // 2025-07-31 17:41:06Z | LOG [LocationServiceManager] Fetched public IP endpoint: <endpoint>

            if (formatted.Length < 23)
            {
                return formatted;
            }

            // A "u" timestamp is exactly 20 characters, so the separator sits at 20..22 and the
            // message starts at 23.
            if (!formatted.Substring(20, 3).Equals(" | "))
            {
                return formatted;
            }

            if (!DateTime.TryParse(formatted.Substring(0, 20), out DateTime _))
            {
                return formatted;
            }

            string message = formatted.Substring(23);
            // Drops the type word, so "LOG [X] msg" becomes "[X] msg". With no space left, the
            // whole remainder is kept.
            int spaceIndex = message.IndexOf(' ');
            if (spaceIndex != -1)
            {
                message = message.Substring(spaceIndex + 1);
            }

            return message;
        }
    }
}
