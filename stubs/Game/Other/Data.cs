// Stand-in for the game (Data, Data.GameData: the save file, stored values, currencies, the run save), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Data
{
    // The one save file: string values by key, kept in memory and written as JSON by every save call.
    public static class SaveFile
    {
        // Folder of the save file; empty means the current directory. Set before the first save value is read, or call Reload.
        public static string folder = "";
        public const string fileName = "save.json";
        static Dictionary<string, string> values;
        internal static event Action reloaded;

        public static string path => Path.Combine(string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : folder, fileName);
        static Dictionary<string, string> Values => values ??= Read();

        static Dictionary<string, string> Read()
        {
            if (!File.Exists(path)) return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        }

        public static string Get(string key, string fallback) => Values.TryGetValue(key, out var v) ? v : fallback;
        public static int GetInt(string key, int fallback) =>
            Values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        public static void Set(string key, string value) { Values[key] = value; }
        public static void Set(string key, int value) { Values[key] = value.ToString(CultureInfo.InvariantCulture); }

        public static void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true }));
        }

        // Reads the file again (e.g. after changing folder) and refreshes the save, the currencies and every StringData/IntData.
        public static void Reload()
        {
            values = Read();
            reloaded?.Invoke();
        }
    }

    public class StringData
    {
        public readonly string key;
        readonly string defaultValue;
        readonly bool autoSave;
        string current;

        public StringData(string key, string defaultValue, bool autoSave)
        {
            this.key = key; this.defaultValue = defaultValue; this.autoSave = autoSave;
            Load();
            SaveFile.reloaded += Load;
        }

        public string value { get => current; set { current = value; if (autoSave) Save(); } }
        public void Save() { SaveFile.Set("data/" + key, current); SaveFile.Write(); }
        void Load() { current = SaveFile.Get("data/" + key, defaultValue); }
    }

    public class IntData
    {
        public readonly string key;
        readonly int defaultValue;
        readonly bool autoSave;
        int current;

        public IntData(string key, int defaultValue, bool autoSave)
        {
            this.key = key; this.defaultValue = defaultValue; this.autoSave = autoSave;
            Load();
            SaveFile.reloaded += Load;
        }

        public int value { get => current; set { current = value; if (autoSave) Save(); } }
        public void Save() { SaveFile.Set("data/" + key, current); SaveFile.Write(); }
        void Load() { current = SaveFile.GetInt("data/" + key, defaultValue); }
    }
}

namespace Data.GameData
{
    public class Currency
    {
        public static readonly Currency gold = new Currency("gold");
        public static readonly Currency darkQuartz = new Currency("darkQuartz");
        public static readonly Currency heartQuartz = new Currency("heartQuartz");
        public static readonly Currency bone = new Currency("bone");
        static readonly Currency[] all = { gold, darkQuartz, heartQuartz, bone };

        static Currency() { SaveFile.reloaded += () => { foreach (var c in all) c.Load(); }; }

        public readonly string key;
        public int balance;

        Currency(string key) { this.key = key; Load(); }
        void Load() { balance = SaveFile.GetInt("currency/" + key, 0); }

        // Adds the amount, rounded to the nearest whole unit; the balance never goes below zero.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Earn(double amount)
        {
            balance = Math.Max(0, balance + (int)Math.Round(amount, MidpointRounding.AwayFromZero));
        }

        public bool Has(int amount) => balance >= amount;

        // Spends the amount when the balance covers it; false (and nothing spent) otherwise.
        public bool Consume(int amount)
        {
            if (amount < 0 || balance < amount) return false;
            balance -= amount;
            return true;
        }

        public static void SaveAll()
        {
            foreach (var c in all) SaveFile.Set("currency/" + c.key, c.balance);
            SaveFile.Write();
        }
    }

    // The run save: the run's random seed, where the run is (chapter, stage, path) and the player's upgrades by slot.
    public class Save
    {
        static Save current;
        public static Save instance => current ??= Load();
        static Save() { SaveFile.reloaded += () => current = null; }

        public int randomSeed;
        public int chapter, stage, path;
        public string[] upgradeNames = new string[0];
        public int[] upgradeLevels = new int[0];

        static int NewSeed() => new System.Random().Next();

        static Save Load()
        {
            var s = new Save
            {
                randomSeed = SaveFile.GetInt("save/randomSeed", NewSeed()),
                chapter = SaveFile.GetInt("save/chapter", 0),
                stage = SaveFile.GetInt("save/stage", 0),
                path = SaveFile.GetInt("save/path", 0),
            };
            string names = SaveFile.Get("save/upgrades", "");
            if (names.Length > 0)
            {
                s.upgradeNames = names.Split(',');
                s.upgradeLevels = SaveFile.Get("save/upgradeLevels", "").Split(',')
                    .Select(v => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();
                Array.Resize(ref s.upgradeLevels, s.upgradeNames.Length);
            }
            return s;
        }

        public void SaveAll()
        {
            SaveFile.Set("save/randomSeed", randomSeed);
            SaveFile.Set("save/chapter", chapter);
            SaveFile.Set("save/stage", stage);
            SaveFile.Set("save/path", path);
            SaveFile.Set("save/upgrades", string.Join(",", upgradeNames));
            SaveFile.Set("save/upgradeLevels", string.Join(",", upgradeLevels.Select(l => l.ToString(CultureInfo.InvariantCulture))));
            SaveFile.Write();
        }

        // Starts a new run: a new seed, the first stage, no upgrades; written at once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetAll()
        {
            randomSeed = NewSeed();
            chapter = stage = path = 0;
            upgradeNames = new string[0];
            upgradeLevels = new int[0];
            SaveAll();
        }
    }
}
