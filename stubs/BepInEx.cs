// Stand-in for BepInEx 6 (IL2CPP): the plugin attribute, the base plugin, logging and config files,
// written from what the plugin calls. Config files are really read and written under the working folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static GameObject manager;

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            // The path is relative to the working folder, unlike BepInEx, which keeps plugin
            // configs in the game's BepInEx config folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Puts the component on the loader's one kept object, which no scene change removes.</summary>
        public T AddComponent<T>() where T : Component
        {
            ClassInjector.RegisterTypeInIl2Cpp<T>();
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        /// <summary>
        /// Lines go straight to the console in this format, unlike BepInEx, which hands them to its
        /// log listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue is bool b ? (b ? "true" : "false")
            : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value) =>
            BoxedValue = Convert.ChangeType(value.Trim(), BoxedValue.GetType(), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, string description)
            : base(file, definition, description) { this.value = value; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>One .cfg file: "[Section]" headers, "## description" comments and "Key = value" lines.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> read = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1);
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// Each call adds a new entry, even for a section and key already bound, unlike BepInEx,
        /// which returns the entry already bound for that definition.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (read.TryGetValue(section + "." + key, out var text)) entry.SetSerializedValue(text);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            if (!entries.Contains(entry)) return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Only sections, descriptions and "key = value" lines are written, unlike BepInEx, which
        /// also writes a file header and each setting's type and default value as comments.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                    lines.AddRange(new[] { "", "## " + e.Description, $"{e.Definition.Key} = {e.GetSerializedValue()}" });
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace StandIn
{
    /// <summary>Stand-in helper, no real API: loads a plugin assembly as BepInEx's chainloader does.</summary>
    public static class Loader
    {
        public static BepInEx.Unity.IL2CPP.BasePlugin Load(Assembly assembly)
        {
            var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var info = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"[Message:   BepInEx] Loading [{info.Name} {info.Version}]");
            var plugin = (BepInEx.Unity.IL2CPP.BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            return plugin;
        }
    }
}
