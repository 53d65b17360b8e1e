using UnityEngine;
using Object = UnityEngine.Object;

namespace Elrelio.Client.Services.Logging
{
    /// <summary>
    /// Custom logger that defers logs to UnityEngine's Debug logger
    /// </summary>
    public interface ICustomLogger
    {
        /// <summary>
        /// This is the only member implementers must supply. All the others are default interface
        /// methods, reachable only through a reference typed as ICustomLogger.
        /// </summary>
        string FormatLog(object msg);
        
        #region Utility Methods
        
        /// <summary>
        /// Gated by LoggingUtility.DebugLogsEnabled, and emitted at Log level with a "(DEBUG)" tag.
        /// </summary>
        public void LogDebug(object msg)
        {
            LoggingUtility.LogDebug(this.FormatLog(msg));
        }
        
        public void LogDebug(object msg, Object context)
        {
            LoggingUtility.LogDebug(this.FormatLog(msg), context);
        }
        
        #endregion
        
        #region ICustomLogger Modified Methods
        public void Log(object msg)
        {
            Debug.Log(this.FormatLog(msg));
        }
        
        public void Log(object msg, Object context)
        {
            Debug.Log(this.FormatLog(msg), context);
        }
        
        public void LogWarning(object msg)
        {
            Debug.LogWarning(this.FormatLog(msg));
        }

        public void LogWarning(object msg, Object context)
        {
            Debug.LogWarning(this.FormatLog(msg), context);
        }
        
        public void LogError(object msg)
        {
            Debug.LogError(this.FormatLog(msg));
        }

        public void LogError(object msg, Object context)
        {
            Debug.LogError(this.FormatLog(msg), context);
        }

        public void LogAssertion(object msg)
        {
        }

        public void LogAssertion(object msg, Object context)
        {
        }

        /// <summary>
        /// Exceptions skip FormatLog, so they carry no prefix.
        /// </summary>
        public void LogException(System.Exception exception)
        {
            Debug.LogException(exception);
        }

        public void LogException(System.Exception exception, Object context)
        {
            Debug.LogException(exception, context);
        }
        
        /// <summary>
        /// Dispatches by level. A LogType with no case here logs nothing.
        /// </summary>
        public void Log(object msg, LogType logType)
        {
            switch (logType)
            {
                case LogType.Log:
                    this.Log(msg);
                    break;
                case LogType.Warning:
                    this.LogWarning(msg);
                    break;
                case LogType.Error:
                    this.LogError(msg);
                    break;
                case LogType.Assert:
                    this.LogAssertion(msg);
                    break;
            }
        }

        /// <summary>
        /// Same dispatch as above, with the context object kept.
        /// </summary>
        public void Log(object msg, Object context, LogType logType)
        {
            switch (logType)
            {
                case LogType.Log:
                    this.Log(msg, context);
                    break;
                case LogType.Warning:
                    this.LogWarning(msg, context);
                    break;
                case LogType.Error:
                    this.LogError(msg, context);
                    break;
                case LogType.Assert:
                    this.LogAssertion(msg, context);
                    break;
            }
        }
        #endregion
    }
}
