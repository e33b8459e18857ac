// Stand-in for the plug-in loader (the config file and its entries), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    // A plug-in's settings file: "[Section]" lines, then "Key = value" lines, with "#" comments; values in invariant
    // culture. Bind takes the value the file has, else the default, and the file is written again with every bound
    // entry whenever an entry is bound or set, so a first start writes the defaults.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string description, Func<string> value)> entries = new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (fileValues.TryGetValue((section, key), out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            var entry = new ConfigEntry<T>(this, configDescription.acceptableValues, value);
            entries.Add((section, key, configDescription.description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.section))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var e in section) text.AppendLine("# " + e.description).AppendLine(e.key + " = " + e.value());
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }

    public class ConfigDescription
    {
        internal readonly string description;
        internal readonly AcceptableValueBase acceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { this.description = description; this.acceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    // A bound value: reading and setting go through the range, and setting writes the file.
    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly AcceptableValueBase range;
        T value;

        internal ConfigEntry(ConfigFile file, AcceptableValueBase range, T value) { this.file = file; this.range = range; this.value = Clamp(value); }

        T Clamp(T v) => range == null ? v : (T)range.Clamp(v);
        public T Value { get => value; set { this.value = Clamp(value); file.Save(); } }
    }
}
