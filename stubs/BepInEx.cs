// Stand-in for BepInEx 5, which can't be had here: the plug-in attributes, the plug-in base class
// with its config file and log source, config entries kept in a .cfg file, log lines written to the
// console, and a chain loader that loads one plug-in from an assembly. Only bool, int, float and
// string settings are supported.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        // Dependencies are not checked by this stand-in, so nothing is kept.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        // The config folder under the folder the program runs in.
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set up from the class's [BepInPlugin]: the config file <GUID>.cfg in Paths.ConfigPath and
        // a log source named after the plug-in.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();
            if (info == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        // The nearest acceptable value.
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T min, T max)
        {
            this.min = min;
            this.max = max;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile file;

        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            this.file = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }

        // Setting it with a value of another type throws an ArgumentException.
        public abstract object BoxedValue { get; set; }

        internal abstract void SetWithoutSaving(object value);

        internal object Clamped(object value) =>
            Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description)
        {
            value = (T)Clamped(defaultValue);
        }

        // Setting it keeps it inside the acceptable values and saves the file.
        public T Value
        {
            get => value;
            set
            {
                SetWithoutSaving(value);
                file.Save();
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => value;
            set
            {
                if (!(value is T) && !(value == null && default(T) == null))
                    throw new ArgumentException($"{Definition.Section}.{Definition.Key} holds {typeof(T).Name}, not {value?.GetType().Name ?? "null"}.");
                Value = (T)value;
            }
        }

        internal override void SetWithoutSaving(object newValue) { value = (T)Clamped(newValue); }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // "section\nkey" -> the value text found in the file when it was read.
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();

        // Reads the file if it exists; with saveOnInit, writes it when it does not exist yet.
        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (File.Exists(path)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding a section and key again returns the entry bound first. A value held in the file is
        // read into the new entry; one that does not parse leaves the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            configDescription = configDescription ?? new ConfigDescription("");

            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (fileValues.TryGetValue(section + "\n" + key, out string text) && TryParse(text, typeof(T), out object parsed))
                entry.SetWithoutSaving(parsed);
            entries.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound entry, grouped under its section, sections and entries in the order bound.
        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    if (e.Description.Description.Length > 0)
                        foreach (string line in e.Description.Description.Split('\n')) sb.Append("## ").AppendLine(line.TrimEnd('\r'));
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(ToText(e.DefaultValue));
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(ToText(e.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            return value != null;
        }
    }
}

namespace BepInEx.Logging
{
    // Writes each message as one console line: "[Level  :Source] message".
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private static GameObject manager;

        // Loads the public plug-in class of the assembly: it is added as a component to the
        // "BepInEx_Manager" object, kept across scene loads and shared by every plug-in loaded, so
        // its constructor and Awake run. Dependencies are not checked.
        public static BaseUnityPlugin LoadPlugin(Assembly assembly)
        {
            Type found = assembly.GetTypes().First(t => t.IsPublic && t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin), true));
            var info = (BepInPlugin)found.GetCustomAttributes(typeof(BepInPlugin), true).First();
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            log.LogInfo($"Loading [{info.Name} {info.Version}]");
            return (BaseUnityPlugin)manager.AddComponent(found);
        }
    }
}
