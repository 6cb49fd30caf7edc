// Stand-in for BepInEx (not available here): plug-in base class, attributes, paths and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>Folders of the install; all lie under the root the host gives with SetRoot.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static void SetRoot(string folder)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(folder), "BepInEx");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; internal set; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            // Passes true for saveOnInit, so a missing config file is written as soon as the
            // plug-in is built; BepInEx's own base class passes false.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Finds the [BepInPlugin] classes of the given assemblies, adds each to a new GameObject (Awake) and then runs Start.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static List<BaseUnityPlugin> Load(params Assembly[] assemblies)
        {
            var loaded = new List<BaseUnityPlugin>();
            // A plug-in that others depend on is loaded before them.
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            var needed = new HashSet<string>(types.SelectMany(t => t.GetCustomAttributes<BepInDependency>()).Select(d => d.DependencyGUID));
            // Plug-ins named as a dependency just go first, with no full dependency sort and no
            // check for missing hard dependencies; BepInEx sorts by dependency and skips plug-ins
            // that lack one.
            foreach (var type in types.OrderBy(t => needed.Contains(t.GetCustomAttribute<BepInPlugin>().GUID) ? 0 : 1))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                // Each plug-in gets its own GameObject here, where BepInEx adds every plug-in to a
                // single manager object.
                var holder = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                PluginInfos[meta.GUID] = plugin.Info;
                loaded.Add(plugin);
            }
            foreach (var plugin in loaded) plugin.RunStart();
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    /// <summary>Writes "[Level:Source] text" to standard output.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }
}
