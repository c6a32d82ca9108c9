// Stand-in for BepInEx's plug-in base (BepInEx.BaseUnityPlugin, BepInPlugin, Paths) and its log
// source (BepInEx.Logging.ManualLogSource): a plug-in gets its settings file under Paths.ConfigPath,
// named after its GUID, and a log that prints through EngineHost.Output.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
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

    // Where plug-ins keep settings and caches; the host points them at its folders.
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        public static string CachePath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { EngineHost.Output?.Invoke("[Info   : " + SourceName + "] " + data); }
        public void LogWarning(object data) { EngineHost.Output?.Invoke("[Warning: " + SourceName + "] " + data); }
    }
}
