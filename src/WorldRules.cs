/*
 * Keeps one state record per effect host and re-applies gift effects from live game state, at most
 * once every half-second of host time. Tick handles enemy slowing, poison-stack resets, dark marks
 * and the once-per-room Black Heart enemy. It then calls ApplyStructural for weapon duplication,
 * saved-state reload, Genetic skill copies, wyvern fusion and bone prices, and finally
 * TuneEquipment. ExportTransient writes the duplicate backup and original skill keys to a string.
 * LoadTransient parks that string as pending data, which the next scan consumes. Cleanup undoes
 * slows and field edits and drops the host's state, and a Harmony postfix forces omen chests while
 * Dead Chest is held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Characters;
using Characters.Abilities.Darks;
using Characters.Gear.Upgrades;
using Characters.Gear.Weapons;
using UnityEngine;

namespace FanDarkAbilities
{
    // State-driven effects for world gifts, re-evaluated from game state every half-second
    // for whoever owns the gift now.
    internal static class WorldRules
    {
        /// <summary>
        /// Creates the state lazily on first use. The entry stays in states until Cleanup removes
        /// it.
        /// </summary>
        private static WorldState State(EffectHost h)
        {
            WorldState s;
            if (!states.TryGetValue(h, out s))
            {
                s = new WorldState();
                states[h] = s;
            }
            return s;
        }

        /// <summary>
        /// Returns true when any quintessence has a cooldown that cannot be used yet. Null items
        /// and items without a cooldown count as ready.
        /// </summary>
        public static bool QuintessenceCooling(Characters.Player.QuintessenceInventory q)
        {
            return q.items.Any(delegate(Characters.Gear.Quintessences.Quintessence i)
            {
                return i != null && i.cooldown != null && !i.cooldown.canUse;
            });
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison, so entries differing only in letter case are one
        /// entry.
        /// </summary>
        internal static readonly HashSet<string> Banned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Clearing the flag lets the Black Heart branch in Tick provide one more dark enemy in the
        /// new room.
        /// </summary>
        public static void NewRoom(EffectHost h)
        {
            State(h).darkProvided = false;
        }

        /// <summary>
        /// Records which host attached a time scale to each enemy. Tick can then detach it once the
        /// gift is gone, and Cleanup can detach only this host's slows.
        /// </summary>
        private static readonly Dictionary<Character, EffectHost> slowed = new Dictionary<Character, EffectHost>();

        private static readonly Dictionary<EffectHost, WorldState> states = new Dictionary<EffectHost, WorldState>();

        public static void Tick(EffectHost h, float dt)
        {
            WorldState s = State(h);
            // Example: a scan at time 3.2 sets nextScan to 3.7, and every call before then returns
            // without work.
            if (h.time < s.nextScan)
            {
                return;
            }
            s.nextScan = h.time + 0.5f;
            // Destroyed enemies compare equal to null; their entries are dropped on each scan, so
            // the record does not grow through the run.
            foreach (Character gone in slowed.Keys.Where(delegate(Character c) { return c == null; }).ToArray())
            {
                slowed.Remove(gone);
            }

            Character[] enemies = h.Enemies();
            foreach (Character enemy in enemies)
            {
                if (h.Has(Gift.TimeExchange))
                {
                    // The slow factor is 1 − 0.4 × power, floored at 0.05. Power 1 gives 0.6,
                    // power 2 gives 0.2, and power 3 would give −0.2, which is clamped to 0.05.
                    enemy.chronometer.master.AttachTimeScale(h, Mathf.Max(0.05f, 1f - 0.4f * (float)h.Power(Gift.TimeExchange)));
                    slowed[enemy] = h;
                }
                else if (slowed.ContainsKey(enemy) && slowed[enemy] == h)
                {
                    // Only enemies this host recorded in slowed are detached, so losing the gift
                    // removes the slow on the next scan.
                    enemy.chronometer.master.DetachTimeScale(h);
                    slowed.Remove(enemy);
                }
                EnemyMark m = enemy.GetComponent<EnemyMark>();
                // Poison stacks drop to zero once the enemy has no status or is no longer
                // poisoned, so a later poisoning counts from zero.
                if (m != null && (enemy.status == null || !enemy.status.poisoned))
                {
                    m.poisonStacks = 0;
                }
                // Any enabled DarkEnemy is marked dark on every scan, whether or not a gift is
                // held.
                if (enemy.GetComponent<Characters.Abilities.Darks.DarkEnemy>() != null
                    && enemy.GetComponent<Characters.Abilities.Darks.DarkEnemy>().enabled)
                {
                    h.Mark(enemy).dark = true;
                }
            }
            // Black Heart yields at most one dark enemy per room. It first adopts an enemy that is
            // already dark, and otherwise converts the first non-boss carrying a DarkEnemy
            // component.
            if (h.Has(Gift.BlackHeart) && !s.darkProvided && enemies.Length > 0)
            {
                Character bearer = enemies.FirstOrDefault(delegate(Character e)
                {
                    DarkEnemy d = e.GetComponent<DarkEnemy>();
                    return d != null && d.enabled;
                });
                if (bearer != null)
                {
                    h.Mark(bearer).dark = true;
                    s.darkProvided = true;
                }
                else
                {
                    Character victim = enemies.FirstOrDefault(delegate(Character e)
                    {
                        return e.type != Character.Type.Boss && e.GetComponent<DarkEnemy>() != null;
                    });
                    if (victim != null)
                    {
                        Level.DarkEnemySelector sel = Level.DarkEnemySelector.instance;
                        // The selector's private constructor array is read by reflection, and only
                        // its first entry is tried.
                        DarkAbilityConstructor[] ctors = sel == null ? null
                            : (DarkAbilityConstructor[])HarmonyLib.AccessTools
                                .Field(typeof(Level.DarkEnemySelector), "_constructors").GetValue(sel);
                        // When Provide returns false, darkProvided stays false, so the next scan
                        // tries again.
                        if (ctors != null && ctors.Length > 0 && ctors[0].Provide(victim))
                        {
                            victim.GetComponent<DarkEnemy>().RunIntro();
                            h.Mark(victim).dark = true;
                            s.darkProvided = true;
                        }
                    }
                }
            }

            ApplyStructural(h, s);

            TuneEquipment(h, s);
        }

        private static void ApplyStructural(EffectHost h, WorldState s)
        {
            Characters.Player.WeaponInventory weapon = h.owner.playerComponents.inventory.weapon;
            // StartCoroutine runs LoadBackup up to its first yield at once. loadingBackup is
            // therefore already set when this returns, and later scans skip all structural work
            // until the reload ends.
            if (s.pendingBackup != null && !s.loadingBackup)
            {
                h.StartCoroutine(LoadBackup(h, s));
                return;
            }
            if (s.loadingBackup)
            {
                return;
            }
            if (s.pendingSkills != null)
            {
                // The format is "k1~k2;k3~k4", with the current weapon's keys first and the next
                // weapon's second. pendingSkills is cleared before parsing, so a failed lookup is
                // never retried. A side with fewer than two keys is skipped.
                string[] both = s.pendingSkills.Split(';');
                s.pendingSkills = null;
                for (int i = 0; i < both.Length; i++)
                {
                    string[] keys = both[i].Split('~');
                    Weapon w = i == 0 ? weapon.current : weapon.next;
                    if (w == null || keys.Length < 2)
                    {
                        continue;
                    }
                    SkillInfo[] slots = keys.Select(delegate(string key)
                    {
                        return w.skills.FirstOrDefault(delegate(SkillInfo skill) { return skill.key == key; });
                    }).ToArray();
                    // A weapon's kit is stored only if every key matched one of its skills. A
                    // partial match leaves nothing remembered for that weapon.
                    if (slots.All(delegate(SkillInfo skill) { return skill != null; }))
                    {
                        s.skills[w] = slots;
                    }
                }
            }
            // Doppelganger: the other slot's weapon is set aside and replaced by a copy of the current one.
            if (h.Has(Gift.Doppelganger) && !s.duplicate && weapon.current != null)
            {
                GameResources.WeaponReference backup = Singletons.Singleton<Services.Service>.Instance
                    .gearManager.GetWeaponByName(weapon.current.name);
                if (backup != null)
                {
                    // With two slots, the clone goes into the slot not in use: current 0 gives
                    // slot 1. The weapon there is only deactivated and kept as the backup, not
                    // destroyed.
                    int cloneIndex = 1 - weapon.currentIndex;
                    s.cloneIndex = cloneIndex;
                    s.backup = weapon.weapons[cloneIndex];
                    s.clone = null;
                    if (s.backup != null)
                    {
                        weapon.weapons[cloneIndex] = null;
                        s.backup.gameObject.SetActive(false);
                    }
                    s.duplicate = true;
                    // Bumping the generation makes any older Duplicate coroutine, still loading,
                    // see a mismatch and stop.
                    int generation = ++s.duplicateGeneration;
                    h.StartCoroutine(Duplicate(h, s, backup, cloneIndex, generation));
                }
            }
            if (!h.Has(Gift.Doppelganger) && s.duplicate)
            {
                RestoreDuplicate(h, s);
            }
            foreach (Weapon w in weapon.weapons.Where(delegate(Weapon wp) { return wp != null; }))
            {
                // Remember every weapon's innate kit for the revert below.
                if (h.Has(Gift.Genetic) && w.currentSkills != null && w.currentSkills.Count >= 2)
                {
                    // The kit is captured only once, before slot 1 is replaced, so s.skills holds
                    // the weapon's own SkillInfo objects for the revert.
                    if (!s.skills.ContainsKey(w))
                    {
                        s.skills[w] = w.currentSkills.ToArray();
                    }
                    SkillInfo[] original = s.skills[w];
                    // Genetic keeps a copy of the first skill in the second slot.
                    if (w.currentSkills[1].name != "FanGeneticSkill")
                    {
                        // The copy is parented under the weapon and initialized with the owner.
                        // SetSkillButtons and InitializeActions then refresh the buttons and the
                        // owner's actions to match the new slot.
                        SkillInfo genetic = UnityEngine.Object.Instantiate(original[0].gameObject, w.transform)
                            .GetComponent<SkillInfo>();
                        genetic.name = "FanGeneticSkill";
                        genetic.Initialize();
                        genetic.action.Initialize(h.owner);
                        w.currentSkills[1] = genetic;
                        w.SetSkillButtons();
                        h.owner.InitializeActions();
                    }
                }
            }
            // When Genetic is gone, each remembered kit is written back. Slots holding a
            // FanGeneticSkill copy are destroyed first, and then the record is cleared so a later
            // Genetic starts fresh.
            if (!h.Has(Gift.Genetic))
            {
                foreach (KeyValuePair<Weapon, SkillInfo[]> pair in s.skills.ToArray())
                {
                    // This equality test treats destroyed weapons as null, so kits of discarded
                    // weapons are skipped.
                    if (pair.Key == null)
                    {
                        continue;
                    }
                    // The loop is bounded by both lengths, so a weapon with fewer slots than its
                    // saved kit is only restored where slots exist.
                    for (int i = 0; i < pair.Value.Length && i < pair.Key.currentSkills.Count; i++)
                    {
                        SkillInfo slot = pair.Key.currentSkills[i];
                        if (slot != pair.Value[i] && slot != null && slot.name == "FanGeneticSkill")
                        {
                            UnityEngine.Object.Destroy(slot.gameObject);
                        }
                        pair.Key.currentSkills[i] = pair.Value[i];
                    }
                    pair.Key.SetSkillButtons();
                    h.owner.InitializeActions();
                }
                s.skills.Clear();
            }
            // Wyvern fusion.
            Characters.Player.UpgradeInventory upgrade = h.owner.playerComponents.inventory.upgrade;
            if (h.Has(Gift.WyvernTail) && h.Has(Gift.WyvernHead) && !h.Has(Gift.Wyvern))
            {
                // tailIndex and headIndex are the inventory indices of the two halves. Fusion
                // runs only when both are found.
                int tailIndex = upgrade.upgrades.FindIndex(delegate(UpgradeObject u)
                {
                    return u != null && u.reference.name == Catalog.All[(int)Gift.WyvernTail].id;
                });
                int headIndex = upgrade.upgrades.FindIndex(delegate(UpgradeObject u)
                {
                    return u != null && u.reference.name == Catalog.All[(int)Gift.WyvernHead].id;
                });
                if (tailIndex >= 0 && headIndex >= 0)
                {
                    // The head is removed first. The Wyvern is then equipped in the tail's slot,
                    // and FanWyvernReserve in the head's.
                    upgrade.Remove(headIndex);
                    upgrade.EquipAt(Characters.Gear.Upgrades.UpgradeResource.instance.upgradeReferences
                        .First(delegate(Characters.Gear.Upgrades.UpgradeResource.Reference r)
                            { return r.name == Catalog.All[(int)Gift.Wyvern].id; }), tailIndex);
                    upgrade.EquipAt(Characters.Gear.Upgrades.UpgradeResource.instance.upgradeReferences
                        .First(delegate(Characters.Gear.Upgrades.UpgradeResource.Reference r)
                            { return r.name == "FanWyvernReserve"; }), headIndex);
                }
            }
            foreach (Rarity r in System.Enum.GetValues(typeof(Rarity)))
            {
                if (!s.bonePrices.ContainsKey(r))
                {
                    // Each rarity's bone price is captured from Settings the first time it is seen
                    // and never overwritten afterwards.
                    s.bonePrices[r] = Settings.instance.bonesToUpgrade[r];
                }
            }
        }

        internal sealed class WorldState
        {
            public bool darkProvided;
            public bool duplicate;
            public Weapon backup;
            public Weapon clone;
            /// <summary>
            /// −1 means no clone slot is known. RestoreDuplicate checks for this before touching
            /// the inventory.
            /// </summary>
            public int cloneIndex = -1;
            public readonly Dictionary<Weapon, SkillInfo[]> skills = new Dictionary<Weapon, SkillInfo[]>();
            public readonly FieldEdits edits = new FieldEdits();
            public readonly Dictionary<Rarity, int> bonePrices = new Dictionary<Rarity, int>();
            public bool loadingBackup;
            public string pendingBackup;
            public string pendingSkills;
            public float nextScan;
            /// <summary>
            /// This counter is compared by Duplicate coroutines to tell whether their request is
            /// still current.
            /// </summary>
            public int duplicateGeneration;
        }

        private static IEnumerator Duplicate(
            EffectHost h, WorldState s, GameResources.WeaponReference reference, int index, int generation)
        {
            GameResources.WeaponRequest request = reference.LoadAsync();
            try
            {
                while (!request.isDone)
                {
                    yield return null;
                }
                // The coroutine stops quietly if the host is gone, a newer duplication or restore
                // has run, or the duplicate has been cleared.
                if (h == null || h.owner == null || generation != s.duplicateGeneration || !s.duplicate)
                {
                    yield break;
                }
                var weapon = h.owner.playerComponents.inventory.weapon;
                // If the gift was lost or the slot was refilled during loading, the backup is put
                // back instead of equipping a clone.
                if (!h.Has(Gift.Doppelganger) || weapon.weapons[index] != null)
                {
                    RestoreDuplicate(h, s);
                    yield break;
                }
                var clone = request.Instantiate(h.owner.transform.position, Quaternion.identity);
                if (clone == null)
                {
                    yield break;
                }
                int oldIndex = weapon.currentIndex;
                weapon.ForceEquipAt(clone, index);
                s.clone = clone;
                // When ForceEquipAt changed the current index, NextWeapon with a skill reset is
                // called.
                if (weapon.currentIndex != oldIndex)
                {
                    weapon.NextWeapon(resetSkill: true);
                }
            }
            finally
            {
                // This runs on every exit, including yield break, so the load request is always
                // released. If this generation still expects a clone but none was set, for example
                // because Instantiate returned null, the backup is restored. After
                // RestoreDuplicate has already run, the generation no longer matches, so it never
                // runs twice.
                request.Release();
                if (h != null && h.owner != null && generation == s.duplicateGeneration
                    && s.duplicate && s.clone == null)
                {
                    RestoreDuplicate(h, s);
                }
            }
        }

        // Rebuilds the set-aside weapon from saved data: slot flag, weapon name, stack, skill keys.
        private static IEnumerator LoadBackup(EffectHost h, WorldState s)
        {
            s.loadingBackup = true;
            string[] data = s.pendingBackup.Split('~');
            s.pendingBackup = null;
            var weapon = h.owner.playerComponents.inventory.weapon;
            if (data.Length < 3)
            {
                s.loadingBackup = false;
                yield break;
            }
            // A "1" flag means the clone was the held weapon when saved, so the clone slot is the
            // current one. Otherwise it is the other slot, and whatever sits there now is taken as
            // the clone.
            s.cloneIndex = data[0] == "1" ? weapon.currentIndex : 1 - weapon.currentIndex;
            s.clone = weapon.weapons[s.cloneIndex];
            s.duplicate = true;

            GameResources.WeaponReference reference = Singletons.Singleton<Services.Service>.Instance
                .gearManager.GetWeaponByName(data[1]);
            if (reference != null)
            {
                GameResources.WeaponRequest request = reference.LoadAsync();
                while (!request.isDone)
                {
                    yield return null;
                }
                if (h == null)
                {
                    request.Release();
                    yield break;
                }
                // The rebuilt backup is owned by and parented to the player, then deactivated so
                // it stays out of play until it is restored.
                s.backup = request.Instantiate(h.owner.transform.position, Quaternion.identity);
                request.Release();
                s.backup.SetOwner(h.owner);
                s.backup.transform.SetParent(h.owner.@base, false);
                if (data.Length > 3)
                {
                    s.backup.SetSkills(data[3].Split(','), false);
                }
                IStackable stackable = s.backup.GetComponentInChildren<IStackable>(true);
                float stack;
                // Invariant culture matches how ExportTransient wrote the stack. An unparsable
                // value leaves the stack as loaded.
                if (stackable != null && float.TryParse(data[2], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out stack))
                {
                    stackable.stack = stack;
                }
                s.backup.gameObject.SetActive(false);
            }
            s.loadingBackup = false;
            // If the gift is gone by the time loading ends, the backup is swapped back at once.
            if (!h.Has(Gift.Doppelganger))
            {
                RestoreDuplicate(h, s);
            }
        }

        internal static string ExportTransient(EffectHost h)
        {
            WorldState s = State(h);
            Characters.Player.WeaponInventory weapon = h.owner.playerComponents.inventory.weapon;
            string backup = "";
            // If an upgrade named FanDoppelganger is held, no backup is written.
            bool doppelgangerHeld = h.owner.playerComponents.inventory.upgrade.upgrades.Any(delegate (UpgradeObject u)
            { return u != null && u.reference.name == "FanDoppelganger"; });
            if (s.duplicate && s.backup != null && !doppelgangerHeld)
            {
                IStackable stackable = s.backup.GetComponentInChildren<IStackable>(true);
                // Example: clone held, backup named Axe with stack 2.5 and skills a and b gives
                // "1~Axe~2.5~a,b".
                backup = string.Join("~", new string[]
                {
                    weapon.currentIndex == s.cloneIndex ? "1" : "0",
                    s.backup.name,
                    (stackable == null ? 0f : stackable.stack).ToString(CultureInfo.InvariantCulture),
                    string.Join(",", s.backup.currentSkills.Select(delegate (SkillInfo skill) { return skill.key; }).ToArray())
                });
            }
            // Remembered original skill keys of the current and next weapon.
            string[] sides = new string[2];
            for (int i = 0; i < 2; i++)
            {
                Weapon w = i == 0 ? weapon.current : weapon.next;
                SkillInfo[] original;
                sides[i] = w == null || !s.skills.TryGetValue(w, out original) ? ""
                    : string.Join("~", original.Select(delegate (SkillInfo skill) { return skill.key; }).ToArray());
            }
            // The result is "backup#current;next". With nothing to save it is "#;", which
            // LoadTransient ignores.
            return backup + "#" + string.Join(";", sides);
        }

        internal static void LoadTransient(EffectHost h, string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }
            string[] parts = data.Split('#');
            WorldState s = State(h);
            // An empty backup section sets nothing pending, so no reload starts.
            if (parts[0].Length > 0)
            {
                s.pendingBackup = parts[0];
            }
            // Requiring length above one skips the bare ";" written when neither weapon has a
            // remembered kit.
            if (parts.Length > 1 && parts[1].Length > 1)
            {
                s.pendingSkills = parts[1];
            }
        }

        private static void RestoreDuplicate(EffectHost h, WorldState s)
        {
            // Bumping the generation first cancels any Duplicate coroutine that is still loading.
            s.duplicateGeneration++;
            var weapon = h.owner.playerComponents.inventory.weapon;
            // The slot is restored only if it still holds the clone. If Duplicate is still
            // loading, both the slot and clone are null, so the backup returns to the empty slot.
            if (s.cloneIndex >= 0 && weapon.weapons[s.cloneIndex] == s.clone)
            {
                if (s.backup != null)
                {
                    int oldIndex = weapon.currentIndex;
                    weapon.ForceEquipAt(s.backup, s.cloneIndex);
                    if (weapon.currentIndex != oldIndex)
                    {
                        weapon.NextWeapon(resetSkill: true);
                    }
                }
                else
                {
                    // No backup to return, so empty the slot rather than leaving a live clone.
                    if (weapon.current == s.clone)
                    {
                        weapon.NextWeapon(resetSkill: true);
                    }
                    weapon.weapons[s.cloneIndex] = null;
                    if (s.clone != null)
                    {
                        UnityEngine.Object.Destroy(s.clone.gameObject);
                    }
                }
            }
            else if (s.backup != null)
            {
                // When the clone slot holds something else, the backup has no place to go and is
                // destroyed.
                UnityEngine.Object.Destroy(s.backup.gameObject);
            }
            s.backup = null;
            s.clone = null;
            s.duplicate = false;
        }

        private static void TuneEquipment(EffectHost h, WorldState s)
        {
            // Earlier edits are undone on every scan before tuning again, so scaling never
            // compounds. Example: a scaled value of 0.5 gives items ×1.5 and cooldowns ×0.5.
            s.edits.Restore();
            if (!h.Has(Gift.Enchant))
            {
                return;
            }
            double itemScale = 1d + h.Scale(Gift.Enchant, 0.25 * h.Level(Gift.Enchant));
            // The cooldown factor is floored at 0.05, reached once the scaled value is 0.95 or
            // more.
            double cooldownScale = Math.Max(0.05, 1d - h.Scale(Gift.Enchant, 0.25 * h.Level(Gift.Enchant)));
            double quintessenceScale = 1d;
            foreach (Characters.Gear.Items.Item item in h.owner.playerComponents.inventory.item.items
                .Where(delegate (Characters.Gear.Items.Item i) { return i != null; }))
            {
                foreach (MonoBehaviour c in item.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // quintessenceScale is fixed at 1, so it leaves the item factor and
                    // quintessence tuning unchanged.
                    s.edits.Tune(c, cooldownScale, itemScale * quintessenceScale, quintessenceScale, false);
                }
            }
            // Flags the owner's stats for recalculation so the changed values take effect.
            h.owner.stat.SetNeedUpdate();
        }

        public static void Cleanup(EffectHost h)
        {
            // The keys are copied to an array first, because removing entries while enumerating
            // the dictionary would throw.
            var tracked = slowed.Where(delegate(KeyValuePair<Character, EffectHost> p)
                { return p.Value == h; }).Select(delegate(KeyValuePair<Character, EffectHost> p)
                { return p.Key; }).ToArray();
            foreach (Character c in tracked)
            {
                // Destroyed enemies compare equal to null and are not detached, but their entries
                // are still removed.
                if (c != null)
                {
                    c.chronometer.master.DetachTimeScale(h);
                }
                slowed.Remove(c);
            }
            WorldState s;
            if (states.TryGetValue(h, out s))
            {
                // Field edits are restored and the deactivated backup destroyed before the state
                // is dropped. The clone stays in the inventory.
                s.edits.Restore();
                if (s.backup != null)
                {
                    UnityEngine.Object.Destroy(s.backup.gameObject);
                }
                states.Remove(h);
            }
        }
    }

    // Dead Chest: while the player holds the gift, a chest that may turn into an omen chest always does.
    [HarmonyLib.HarmonyPatch(typeof(Level.HardmodeChest), "TryToChangeOmenChest")]
    internal static class DeadChestHook
    {
        /// <summary>
        /// Runs after the game's own check. With no player host or no Dead Chest the game's result
        /// stands. Otherwise the chest's private omen flag is set and the call reports success.
        /// </summary>
        private static void Postfix(Level.HardmodeChest __instance, ref bool __result)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || !h.Has(Gift.DeadChest))
            {
                return;
            }
            Plugin.Set(__instance, "_isOmenChest", true);
            __result = true;
        }
    }
}
