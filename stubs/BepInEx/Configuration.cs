// Stand-in for the plug-in loader (the config file and its entries), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plug-in's settings file: "[Section]" lines, then "Key = value" lines, with "#" comments; values in invariant culture.
    /// Bind reads a value the file has and otherwise takes the default; the file is (re)written with every bound entry
    /// when Bind adds a key the file lacked and whenever a Value changes.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            Reload();
            if (saveOnInit && !File.Exists(ConfigFilePath)) Save();
        }

        /// <summary>Reads the file again; bound entries take the values it has.</summary>
        public void Reload()
        {
            fileValues.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var e in entries)
                if (fileValues.TryGetValue((e.Section, e.Key), out var text)) e.SetSerializedValue(text, false);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing as ConfigEntry<T> ?? throw new ArgumentException($"{section}.{key} is already bound with type {existing.SettingType}");
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text, false);
            else Save();
            return entry;
        }

        internal void Changed() { if (SaveOnConfigSet) Save(); }

        /// <summary>Writes every bound entry, and keeps the values the file has for keys not bound.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine($"## Plugin GUID: {owner.GUID}").AppendLine();
            var bound = new HashSet<(string, string)>(entries.Select(e => (e.Section, e.Key)));
            var sections = entries.Select(e => e.Section).Concat(fileValues.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.AppendLine("[" + section + "]").AppendLine();
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name).AppendLine("# Default value: " + ConfigEntryBase.Format(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine("# " + e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(e.Key + " = " + e.GetSerializedValue()).AppendLine();
                }
                foreach (var kv in fileValues.Where(kv => kv.Key.Item1 == section && !bound.Contains(kv.Key)))
                    sb.AppendLine(kv.Key.Item2 + " = " + kv.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must not be below minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "Acceptable value range: From " + ConfigEntryBase.Format(MinValue) + " to " + ConfigEntryBase.Format(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => Format(BoxedValue);

        /// <summary>Parses the text (invariant culture) and sets the value, clamped; unparsable text leaves the value as it is.</summary>
        public void SetSerializedValue(string text) => SetSerializedValue(text, true);
        internal void SetSerializedValue(string text, bool save)
        {
            object v;
            try
            {
                v = SettingType == typeof(string) ? text
                    : SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { return; }
            Set(v, save);
        }

        internal abstract void Set(object value, bool save);

        internal static string Format(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        /// <summary>Setting clamps the value into the acceptable values and saves the file when it changed.</summary>
        public T Value { get => value; set => Set(value, true); }
        public override object BoxedValue { get => value; set => Set(value, true); }

        T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        internal override void Set(object newValue, bool save)
        {
            var v = Clamp((T)newValue);
            if (EqualityComparer<T>.Default.Equals(v, value)) return;
            value = v;
            if (save) ConfigFile.Changed();
        }
    }
}
