// Stand-in for BepInEx, the mod loader: plug-in attributes and base class, its paths, the
// Chainloader's plug-in list, console logging and config files. Only what the plug-in uses,
// plus Chainloader.Load, which plays the loader's part for the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// This stub drops guid and flags; BepInEx keeps them on the attribute, and its loader uses
        /// them to order plug-ins and to skip one whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        // Set by the host: the loader's config folder.
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // For the host: every plug-in is registered before the first one wakes, as the loader
        // does, so a soft dependency is seen whatever the order.
        public static void Load(params Type[] plugins)
        {
            var infos = plugins.Select(t => new PluginInfo { Metadata = t.GetCustomAttribute<BepInPlugin>() }).ToList();
            foreach (var info in infos) PluginInfos[info.Metadata.GUID] = info;
            // Plug-ins wake in the order given here, whereas BepInEx sorts them so that each
            // plug-in's dependencies load before it.
            for (int i = 0; i < plugins.Length; i++)
            {
                var go = new GameObject(infos[i].Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                infos[i].Instance = (BaseUnityPlugin)go.AddComponent(plugins[i]);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Lines go straight to the console here; in BepInEx a log source only raises an event, and
        /// its listeners write to the console and the log file.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine($"[Info   :{SourceName}] {data}"); }
        public void LogWarning(object data) { Console.WriteLine($"[Warning:{SourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text { get { return Convert.ToString(_value, CultureInfo.InvariantCulture); } }
    }

    // A file of "[Section]" headers, "## description" lines and "Key = value" settings.
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values the file held when read, kept so a setting not bound yet survives a save.
        private readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ICollection<ConfigDefinition> Keys { get { return _entries.Values.Select(e => e.Definition).ToList(); } }

        // The file's value wins over the default, so a user's edit is what the setting holds.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var value = defaultValue;
            if (_fromFile.TryGetValue((section, key), out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
                catch (OverflowException) { }
            var entry = new ConfigEntry<T>(this, value) { Definition = new ConfigDefinition(section, key), Description = description };
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { return _entries[(key.Section, key.Key)]; } }

        internal void Save()
        {
            var settings = _fromFile.Where(p => !_entries.ContainsKey(p.Key)).Select(p => (Section: p.Key.Item1, Key: p.Key.Item2, Description: (string)null, Text: p.Value))
                .Concat(_entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, e.Description, e.Text)));
            var sb = new StringBuilder();
            foreach (var section in settings.GroupBy(s => s.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (var s in section)
                {
                    if (!string.IsNullOrEmpty(s.Description)) sb.Append("## ").Append(s.Description.Replace("\n", "\n## ")).Append('\n');
                    // Only the description and "Key = value" lines are written; BepInEx also
                    // writes a header and comment lines with each setting's type and default
                    // value.
                    sb.Append(s.Key).Append(" = ").Append(s.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
