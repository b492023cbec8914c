// Stand-in for BepInEx: a log source that writes to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Logging
{
    // Named only by a using alias in src (EtgMultiplayerPlugin.FoyerLobby.State.cs); nothing calls it.
    public interface ILogger
    {
    }
}
