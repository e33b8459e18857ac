/*
 * Developer checks that a custom save round-trips across a process restart. SaveProbe does two
 * jobs. On a save without the three test gifts, it wipes the player's upgrades, equips
 * Ossification, BlackSun and Deadweight, sets distinctive counters and writes every save layer. On a
 * later run, when those gifts are present, it asserts the restored values instead.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FanDarkAbilities
{
    static class IntegrationVerification
    {
        internal static bool running;

        /// <summary>
        /// Throws on the first failed condition, so later checks in the same probe are never
        /// reached.
        /// </summary>
        static void Check(bool condition, string message)
        {
            if (!condition) throw new Exception("INTEGRATION FAIL: " + message);
            Debug.Log("INTEGRATION PASS: " + message);
        }

        static void Clear(EffectHost h)
        {
            var inventory = h.owner.playerComponents.inventory.upgrade;
            for (int i = 0; i < inventory.upgrades.Count; i++)
            {
                if (inventory.upgrades[i] == null) continue;
                inventory.upgrades[i].Detach();
                inventory.Remove(i);
            }
            h.Refresh();
        }

        /// <summary>
        /// Finds the upgrade reference whose name equals the gift's catalog id; Single throws if
        /// none or several match. The level is set to definition.levels, then the host and
        /// character stats are refreshed so the gift applies at once.
        /// </summary>
        static void Equip(EffectHost h, Gift g, int slot)
        {
            var inventory = h.owner.playerComponents.inventory.upgrade;
            var definition = Catalog.All[(int)g];
            inventory.EquipAt(Characters.Gear.Upgrades.UpgradeResource.instance.upgradeReferences
                .Single(r => r.name == definition.id), slot);
            inventory.upgrades[slot].SetLevel(definition.levels);
            h.Refresh();
            h.owner.stat.Update();
        }

        static System.Collections.IEnumerator Wait(EffectHost h, float seconds)
        {
            float end = h.time + seconds;
            while (h != null && h.time < end) yield return null;
        }

        /// <summary>
        /// Checks, while the game runs, the gifts whose effects play out over time. A second call
        /// while a run is going returns at once. The finally block puts back the upgrades at their
        /// slots and levels, the health and the Fission countdown.
        /// </summary>
        internal static System.Collections.IEnumerator Run()
        {
            if (running) yield break;
            running = true;
            EffectHost h = EffectHost.Ensure(Services.Service.Instance.levelManager.player);
            var inventory = h.owner.playerComponents.inventory.upgrade;
            var ordered = inventory.upgrades.Select(u => u == null ? null : u.reference).ToArray();
            var levels = inventory.upgrades.Select(u => u == null ? 0 : u.level).ToArray();
            var health = h.owner.health.currentHealth;
            var fission = h.fissionTime;
            var rate = Plugin.Rate.Value;
            try
            {
                Clear(h);
                Plugin.Rate.Value = 5f;
                Equip(h, Gift.Fission, 0);
                Equip(h, Gift.Regeneration, 1);
                // The new upgrades take part in the frames from the next one on.
                yield return null;
                var shield = h.owner.health.shield;
                shield.Add(new object(), 100, null);
                double full = shield.amount;
                float countdown = h.fissionTime, start = h.time;
                shield.Consume(20);
                var wait = Wait(h, 3);
                while (wait.MoveNext()) yield return wait.Current;
                Check(Math.Abs(countdown - h.fissionTime - (h.time - start)) < .01f, "Fission countdown falls by the waited seconds");
                // At level 2, 75% of the 20-point loss is refilled at 5 points per second.
                Check(Math.Abs(full - 5 - shield.amount) < .01, "Regeneration L2 refills 15 of a 20 shield loss within 3 s");
            }
            finally
            {
                Clear(h);
                for (int i = 0; i < ordered.Length; i++) if (ordered[i] != null) { inventory.EquipAt(ordered[i], i); inventory.upgrades[i].SetLevel(levels[i]); }
                h.Refresh(); h.owner.stat.Update(); h.owner.health.SetCurrentHealth(health); h.fissionTime = fission; Plugin.Rate.Value = rate;
                running = false;
                Debug.Log("INTEGRATION RUN COMPLETE (upgrades, health and fission restored)");
            }
        }

        internal static void SaveProbe()
        {
            var level = Services.Service.Instance.levelManager;
            EffectHost h = EffectHost.Ensure(level.player);
            // Finding all three gifts marks the run after the restart, so this branch only
            // verifies.
            if (h.Has(Gift.Ossification) && h.Has(Gift.BlackSun) && h.Has(Gift.Deadweight))
            {
                Check(h.revivals == 3 && h.awakenings == 2 && h.destroyed == 7, "saved counters restored after process restart");
                Check(h.Level(Gift.Ossification) == 1 && h.Level(Gift.BlackSun) == 1 && h.Level(Gift.Deadweight) == 1, "three custom references restored after process restart");
                Debug.Log("EXPANSION RESTART RESTORATION COMPLETE");
                return;
            }
            Clear(h);
            Equip(h, Gift.Ossification, 0);
            Equip(h, Gift.BlackSun, 1);
            Equip(h, Gift.Deadweight, 2);
            h.revivals = 3;
            h.awakenings = 2;
            h.destroyed = 7;
            h.fissionTime = 512.5f;
            // Level state, currency and the platform save file are all written so the probe
            // survives a full restart.
            level.Save();
            Data.GameData.Currency.SaveAll();
            Platforms.PlatformManager.Instance.SaveDataToFile();
            Debug.Log("EXPANSION SAVE PROBE WRITTEN; RESTART THEN PRESS F12; RESTORE ORIGINAL BACKUP AFTER TEST");
        }

        /// <summary>
        /// Sends the player through the first activated gate under the current map and throws when
        /// none is active.
        /// </summary>
        internal static void NextMap()
        {
            var character = Services.Service.Instance.levelManager.player;
            var gate = Level.Map.Instance.GetComponentsInChildren<Level.Gate>()
                .FirstOrDefault(g => g.activated);
            if (gate == null) throw new Exception("No active gate");
            gate.InteractWith(character);
        }
    }
}
