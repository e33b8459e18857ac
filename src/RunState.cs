/*
 * Stores the host's run counters, banned item names and rule data as one "|"-joined string,
 * together with the run's random seed. Load restores them only when the saved seed matches the
 * current run. Save runs after every level save, and Reset runs after the game's ResetAll.
 */
using System;
using System.Linq;
using System.Globalization;
using HarmonyLib;
using Level;
using Data;
using Data.GameData;

namespace FanDarkAbilities
{
    internal static class RunState
    {
        private static readonly StringData state = new StringData("FanDarkAbilities/run", "", false);
        private static readonly IntData seed = new IntData("FanDarkAbilities/seed", int.MinValue, false);

        internal static void Load(EffectHost h)
        {
            // A different seed means a different run, so the stored counters are ignored.
            if (seed.value != Data.GameData.Save.instance.randomSeed)
                return;
            string[] parts = (state.value ?? "").Split('|');
            // Strings with fewer than 8 fields are ignored; the ninth field, for transient rules,
            // is optional.
            if (parts.Length < 8)
                return;
            int n;
            if (int.TryParse(parts[0], out n)) h.revivals = n;
            if (int.TryParse(parts[1], out n)) h.awakenings = n;
            if (int.TryParse(parts[2], out n)) h.sacrifices = n;
            if (int.TryParse(parts[3], out n)) h.destroyed = n;
            if (int.TryParse(parts[4], out n)) h.darkKills = n;
            float t;
            // Invariant culture is used both here and in Save, so the decimal separator matches
            // whatever the locale.
            if (float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out t)) h.fissionTime = t;
            foreach (string name in parts[6].Split(','))
                if (name.Length > 0) WorldRules.Banned.Add(name);
            SkullRules.Load(h, parts[7]);
            if (parts.Length > 8) WorldRules.LoadTransient(h, parts[8]);
        }

        internal static void Save()
        {
            EffectHost h = EffectHost.Player;
            if (h == null) return;
            seed.value = Data.GameData.Save.instance.randomSeed;
            // The order of these fields must match the indices that Load reads.
            state.value = string.Join("|", new string[] {
                h.revivals.ToString(), h.awakenings.ToString(), h.sacrifices.ToString(),
                h.destroyed.ToString(), h.darkKills.ToString(),
                h.fissionTime.ToString(CultureInfo.InvariantCulture),
                string.Join(",", WorldRules.Banned.ToArray()),
                SkullRules.Save(h),
                WorldRules.ExportTransient(h)
            });
            seed.Save();
            state.Save();
        }

        internal static void Reset()
        {
            seed.value = int.MinValue;
            state.value = "";
            // Reset writes the empty state back at once and also clears the ban list held in
            // memory.
            seed.Save(); state.Save();
            WorldRules.Banned.Clear();
        }
    }

    [HarmonyPatch(typeof(LevelManager), "Save")]
    internal static class SaveHook
    {
        private static void Postfix() { RunState.Save(); }
    }

    [HarmonyPatch(typeof(Save), nameof(Save.ResetAll))]
    internal static class ResetHook
    {
        private static void Postfix() { RunState.Reset(); }
    }
}
