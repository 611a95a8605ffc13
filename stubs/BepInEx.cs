/*
 * Stand-in for BepInEx 5, the plug-in loader, which can't be had here. Chainloader.Start takes the
 * plug-in assemblies that BepInEx would find in its plugins folder: it records a PluginInfo for
 * each [BepInPlugin] type under its GUID, then puts each onto a GameObject of its own, so Unity's
 * Awake runs with every plug-in listed. Each ManualLogSource line is printed with its level and
 * source, as BepInEx's console shows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start(params Assembly[] pluginAssemblies)
        {
            var plugins = pluginAssemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (type, info: new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() }))
                .Where(plugin => plugin.info.Metadata != null)
                .ToList();
            foreach (var (type, info) in plugins)
                PluginInfos[info.Metadata.GUID] = info;
            foreach (var (type, info) in plugins)
                info.Instance = (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogFatal(object data) => Log("Fatal", data);
        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plug-in's settings file; nothing here reads or writes settings.</summary>
    public class ConfigFile { }
}
