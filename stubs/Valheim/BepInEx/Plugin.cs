// Stand-in for BepInEx's plug-in attributes, BaseUnityPlugin, PluginInfo and Paths: a plug-in reads its own
// BepInPlugin attribute for Info, logs through a ManualLogSource and binds settings in <ConfigPath>/<GUID>.cfg.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; Flags = DependencyFlags.HardDependency; MinimumVersion = Version.Parse(MinimumDependencyVersion); }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new Version(0, 0); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        private static string configPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        public static string ConfigPath { get { Directory.CreateDirectory(configPath); return configPath; } set => configPath = value; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private PluginInfo info; private ManualLogSource logger; private ConfigFile config;
        public PluginInfo Info => info ??= Chainloader.InfoFor(this);
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata.Name);
        /// <summary>
        /// The file is created on first use with saveOnInit true, so it is written at once. BepInEx
        /// creates it in the plug-in's constructor with saveOnInit false.
        /// </summary>
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
    }
}
namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to standard output. BepInEx's ManualLogSource raises a log event that
        /// registered listeners handle.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
