// Stand-in for BepInEx: the plug-in base class, its attribute, its info and the folder paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    // A plug-in takes its Info, Logger and Config from its own [BepInPlugin] when it is constructed
    // (AddComponent), so they are ready in Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin].");
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    // The game root is the working folder unless the host program names another; the rest lies under it.
    public static class Paths
    {
        static Paths() { SetGameRoot(Environment.CurrentDirectory); }

        public static string GameRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            string bepInExRoot = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(bepInExRoot, "config");
            PluginPath = Path.Combine(bepInExRoot, "plugins");
        }
    }
}
