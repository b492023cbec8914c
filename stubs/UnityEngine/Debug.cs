// Stand-in for Unity: Debug, writing the engine's log to the console and raising Application.logMessageReceived.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Prints Log text to standard output and exceptions to standard error, then raises
    /// logMessageReceived.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message == null ? "Null" : message.ToString(), string.Empty); }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty);
        }

        private static void Write(LogType type, string text, string stackTrace)
        {
            if (type == LogType.Log) Console.WriteLine(text);
            else Console.Error.WriteLine(type + ": " + text + (stackTrace.Length > 0 ? Environment.NewLine + stackTrace : string.Empty));
            Application.RaiseLogMessage(text, stackTrace, type);
        }
    }
}
