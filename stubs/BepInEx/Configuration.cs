// Stand-in for BepInEx's configuration: ConfigFile writes and reads the plug-in's .cfg file in
// BepInEx's text form; entries clamp to their acceptable range, save when set and raise
// SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Unlike BepInEx, which rejects a section or key that contains characters such as '=',
        /// '[', ']', quotes or line breaks, this stub accepts any strings.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Unlike BepInEx, which throws when either bound is null or minValue is not lower than
        /// maxValue, this constructor accepts any pair of bounds without checking them.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TypeConverter.Write(MinValue) + " to " + TypeConverter.Write(MaxValue);
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);

        /// <summary>"F7", "LeftControl + F7": modifiers first, the main key last.</summary>
        public static KeyboardShortcut Deserialize(string s)
        {
            // A part that names no KeyCode throws here, whereas BepInEx logs an error and returns
            // an empty shortcut.
            KeyCode[] keys = s.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }

        public override string ToString() => string.Join(" + ", (Modifiers ?? new KeyCode[0]).Append(MainKey));
    }

    internal static class TypeConverter
    {
        public static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };

        public static object Read(string s, Type t)
        {
            s = s.Trim();
            // Strings are read and written exactly as they stand, whereas BepInEx escapes
            // backslashes and line breaks when it writes a string and undoes the escaping when it
            // reads one.
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        protected object Clamp(object v) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
        public string GetSerializedValue() => TypeConverter.Write(BoxedValue);
        /// <summary>
        /// A value that cannot be parsed throws from here, so the host's set command prints an
        /// error; BepInEx instead logs a warning and keeps the entry's old value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = TypeConverter.Read(value, SettingType);

        protected void OnSettingChanged()
        {
            // Every change saves the file here, whereas BepInEx saves only while the file's
            // SaveOnConfigSet is true, which is its default.
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description?.Description)) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TypeConverter.Write(DefaultValue));
            if (Description?.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                value = (T)Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet.</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

        private void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            if (orphans.TryGetValue(def, out string stored))
            {
                try { entry.SetSerializedValue(stored); }
                catch (Exception) { new Logging.ManualLogSource("BepInEx").LogWarning("Config value of " + section + "." + key + " is not valid and was reset: " + stored); }
                orphans.Remove(def);
            }
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            foreach (var section in entries.Values.Select(e => (e.Definition, e.GetSerializedValue(), e))
                         .Concat(orphans.Select(o => (o.Key, o.Value, (ConfigEntryBase)null)))
                         .GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var (def, value, entry) in section.OrderBy(x => x.Item1.Key, StringComparer.Ordinal))
                {
                    entry?.WriteDescription(sb);
                    sb.AppendLine(def.Key + " = " + value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
