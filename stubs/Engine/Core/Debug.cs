// Stand-in for the Unity engine: Debug, the logger and its replaceable handler (printing to stdout).
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);

        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }

        void Log(LogType logType, object message);

        void Log(LogType logType, object message, Object context);
    }

    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler)
        {
            this.logHandler = logHandler;
        }

        public ILogHandler logHandler { get; set; }

        public void Log(LogType logType, object message) => Log(logType, message, null);

        /// <summary>
        /// Nothing is filtered in this stub, while Unity's Logger first drops the message when
        /// logEnabled is off or filterLogType excludes its type.
        /// </summary>
        public void Log(LogType logType, object message, Object context)
        {
            logHandler.LogFormat(logType, context, "{0}", message is null ? "Null" : message.ToString());
        }

        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            logHandler.LogFormat(logType, context, format, args);
        }

        public void LogException(Exception exception, Object context)
        {
            logHandler.LogException(exception, context);
        }
    }

    // Unity's own handler: the player log, here stdout.
    internal sealed class StdoutLogHandler : ILogHandler
    {
        private static readonly object gate = new object();

        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (gate)
            {
                Console.WriteLine(text);
            }
            Application.RaiseLogMessage(text, "", logType);
        }

        public void LogException(Exception exception, Object context)
        {
            lock (gate)
            {
                Console.WriteLine(exception.ToString());
            }
            Application.RaiseLogMessage(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger(new StdoutLogHandler());

        public static void Log(object message) => unityLogger.Log(LogType.Log, message);

        public static void Log(object message, Object context) => unityLogger.Log(LogType.Log, message, context);

        public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => unityLogger.Log(LogType.Warning, message, context);

        public static void LogError(object message) => unityLogger.Log(LogType.Error, message);

        public static void LogError(object message, Object context) => unityLogger.Log(LogType.Error, message, context);

        public static void LogException(Exception exception) => unityLogger.LogException(exception, null);

        public static void LogException(Exception exception, Object context) => unityLogger.LogException(exception, context);
    }
}
