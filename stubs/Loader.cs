// Working replacement for the plug-in loader (BepInEx 5: BepInEx, BepInEx.Configuration): the
// plug-in attribute and base class, its logger, and a config file that is read, bound, kept and
// saved as `[Section]` / `Key = Value` text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>The config folder; set by the host.</summary>
        public static string ConfigPath { get; set; }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string source) { SourceName = source; }
        void Log(string level, object m) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + m);
        public void LogInfo(object m) => Log("Info", m);
        public void LogWarning(object m) => Log("Warning", m);
        public void LogError(object m) => Log("Error", m);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true).Single();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Nothing checks that min is below max; BepInEx throws an ArgumentException when it is
        /// not.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object v) => MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// A null or empty list is not rejected here, so Clamp on a value outside it reaches
        /// AcceptableValues[0]. BepInEx throws in the constructor instead.
        /// </summary>
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public override object Clamp(object v) => AcceptableValues.Contains((T)v) ? v : AcceptableValues[0];
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; private set; }
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc;
        }

        public string GetSerializedValue() => Text(BoxedValue);
        /// <summary>Throws when the text does not convert to the setting's type.</summary>
        public void SetSerializedValue(string text) => BoxedValue = Parse(text, SettingType);

        internal static string Text(object v) =>
            v is bool b ? (b ? "true" : "false") : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        internal static object Parse(string s, Type t)
        {
            s = s.Trim();
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { _value = Kept(defaultValue); }

        T Kept(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        /// <summary>Setting a new value raises SettingChanged, then saves the file, as a config menu's edit does.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Kept(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        /// <summary>Values read from the file and not bound yet, as text.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries = new Dictionary<ConfigDefinition, string>();
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; private set; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, description);

        /// <summary>The entry already bound under the name, or a new one that takes its orphan's value.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription description)
        {
            if (Entries.TryGetValue(def, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            // Any T is accepted here, while BepInEx first checks that its type converter supports
            // T and throws an ArgumentException otherwise.
            var e = new ConfigEntry<T>(this, def, defaultValue, description);
            Entries[def] = e;
            if (OrphanedEntries.TryGetValue(def, out string text))
            {
                OrphanedEntries.Remove(def);
                // The catch is silent. In BepInEx, SetSerializedValue itself catches a value that
                // does not parse, logs a warning and keeps the value it had.
                try { e.SetSerializedValue(text); } catch (Exception) { /* keeps the default, as the loader does */ }
            }
            Save();
            return e;
        }

        /// <summary>Writes the bound entries and the orphans, section by section.</summary>
        public void Save()
        {
            var rows = Entries.Values.Select(e => (e.Definition, Value: e.GetSerializedValue(), Entry: e))
                .Concat(OrphanedEntries.Where(o => !Entries.ContainsKey(o.Key)).Select(o => (Definition: o.Key, o.Value, Entry: (ConfigEntryBase)null)));
            var sb = new StringBuilder();
            foreach (var sec in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(sec.Key).Append("]\n");
                foreach (var r in sec)
                {
                    if (r.Entry != null)
                    {
                        // Only the description and default are written. BepInEx also writes a
                        // header naming the plug-in and a setting-type line, plus the acceptable
                        // values when there are any.
                        sb.Append("\n## ").Append(r.Entry.Description?.Description).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Text(r.Entry.DefaultValue)).Append('\n');
                    }
                    sb.Append(r.Definition.Key).Append(" = ").Append(r.Value).Append('\n');
                }
                sb.Append('\n');
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(true));
        }
    }
}
