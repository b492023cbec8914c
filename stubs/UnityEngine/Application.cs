// Stand-in for Unity: Application (data path under the working folder, focus, quitting, render and log events).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static bool isFocused { get { return true; } }

        public static string dataPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "Game_Data"); } }

        // Set by Quit; the host program ends its frame loop when it is set.
        public static bool QuitRequested { get; private set; }

        public static void Quit()
        {
            QuitRequested = true;
        }

        public static event Action onBeforeRender;

        internal static void RaiseBeforeRender()
        {
            Action handler = onBeforeRender;
            if (handler != null) handler();
        }

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler != null) handler(condition, stackTrace, type);
        }
    }

    public enum LogType
    {
        Log = 3,
        Exception = 4
    }
}
