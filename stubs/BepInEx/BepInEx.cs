// Stand-in for BepInEx (the plug-in host): plug-in base class and attributes, a chainloader for tests and the example host, paths, log sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) && info.Instance == null ? info : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    public static class Paths
    {
        static string root;
        // Setting the root moves ConfigPath and CachePath under it.
        public static string BepInExRootPath { get => root; set { root = value; ConfigPath = Path.Combine(value, "config"); CachePath = Path.Combine(value, "cache"); } }
        public static string ConfigPath { get; set; }
        public static string CachePath { get; set; }
        static Paths() { BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx"); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly List<GameObject> loaded = new List<GameObject>();
        static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        // Stand-in only: loads the given plug-in types, each after the plug-ins it depends on.
        public static List<BaseUnityPlugin> Load(params Type[] pluginTypes)
        {
            var byGuid = pluginTypes.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var order = new List<Type>(); var seen = new HashSet<Type>();
            void Visit(Type t)
            {
                if (!seen.Add(t)) return;
                foreach (var d in t.GetCustomAttributes<BepInDependency>()) if (byGuid.TryGetValue(d.DependencyGUID, out var dt)) Visit(dt);
                order.Add(t);
            }
            foreach (var t in pluginTypes) Visit(t);
            var result = new List<BaseUnityPlugin>();
            foreach (var t in order)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                // Only presence is checked here; in BepInEx a dependency can also name a minimum
                // version, which the chainloader enforces.
                var missing = t.GetCustomAttributes<BepInDependency>().Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0) { log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}"); continue; }
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = t.Assembly.Location };
                var go = new GameObject(meta.Name); loaded.Add(go);
                try { go.AddComponent(t); } catch (Exception e) { log.LogError($"Error in [{meta.Name}] Awake: {e.InnerException ?? e}"); }
                if (PluginInfos[meta.GUID].Instance) result.Add(PluginInfos[meta.GUID].Instance);
            }
            return result;
        }

        // Stand-in only: destroys the loaded plug-ins in reverse load order (OnDestroy runs) and forgets them.
        public static void Unload()
        {
            for (int i = loaded.Count - 1; i >= 0; i--) UnityEngine.Object.Destroy(loaded[i]);
            loaded.Clear(); PluginInfos.Clear();
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            // This stub formats and prints the line itself; in BepInEx, Log only raises the
            // source's LogEvent, and registered listeners write the output.
            var line = $"[{level,-7}: {SourceName}] {data}";
            Logger.Lines.Add(line); Console.WriteLine(line);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        // Stand-in only: every line any log source printed, for tests to read (and clear).
        public static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// The new source is not added to Logger.Sources here, while BepInEx registers every source
        /// it creates.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace HarmonyLib
{
    // BepInEx ships HarmonyX, whose Harmony has UnpatchSelf.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
