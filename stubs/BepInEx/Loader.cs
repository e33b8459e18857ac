// Stand-in for the plug-in loader (plug-in attribute, plug-in base, log source, paths), written from this plug-in's callers.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    /// <summary>Where the loader keeps its files; the host and tests may set ConfigPath before a plug-in is added.</summary>
    public static class Paths
    {
        static string configPath;
        /// <summary>Folder of the plug-ins' .cfg files; defaults to BepInEx/config under the current directory.</summary>
        public static string ConfigPath
        {
            get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => configPath = value;
        }
    }

    /// <summary>Writes each message as one line on standard output: "[Level: Source] message".</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Write(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogError(object data) => Write("Error", data);
    }

    /// <summary>Base of a plug-in component. Config and Logger are ready when the constructor ends, before Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
        }
    }
}
