// Stand-in for the BepInEx 5 mod loader (BepInEx), plain: the plugin, path, chainloader, config and
// logging members that the two mods and the start call. The start enters and adds the plugins, and
// settings live in memory only.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The GUID and flags are dropped in this stub, so nothing checks plugins or orders them by
        /// these dependencies, unlike BepInEx, whose chainloader skips a plugin whose hard
        /// dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = Logging.Logger.CreateLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        /// <summary>The same section and key give the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            if (!entries.TryGetValue(section + "." + key, out var entry)) entries[section + "." + key] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(T value) { this.value = value; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get { return value; }
            set { if (Equals(this.value, value)) return; this.value = value; SettingChanged?.Invoke(this, EventArgs.Empty); }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
    }

    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        /// <summary>
        /// Log lines go straight to the console here, unlike BepInEx, which hands each entry to its
        /// registered log listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + source + "] " + data); }
    }
}
