/*
 * Harmony patches that apply the player's gifts by intercepting game methods. Each hook reads
 * EffectHost.Player first and lets the original run untouched when there is no host or the gift is
 * absent. DeadChest reroutes reward chests: they report as hardmode, may open empty, roll omen
 * items while loading and take omen art. Other hooks turn freed captives into sacrifices, stretch
 * monkey clones, enlarge explosion ranges, waive gauge costs, raise bonesToUpgrade prices, mark
 * hooked enemies and keep buffs through weapon swaps. Scoped state is a static flag or counter set
 * in a Prefix and undone in a Finalizer even when the original throws.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FanDarkAbilities
{
    [HarmonyPatch(typeof(MapReward), nameof(MapReward.isHardmodeItem), MethodType.Getter)]
    static class OmenRewardTypeHook
    {
        static void Postfix(MapReward __instance, ref bool __result)
        {
            EffectHost h = EffectHost.Player;
            if (h != null && h.Has(Gift.DeadChest) && __instance.type == MapReward.Type.Chest) __result = true;
        }
    }

    [HarmonyPatch(typeof(MapReward), nameof(MapReward.Activate))]
    static class MissingChestHook
    {
        static bool Prefix(MapReward __instance, ref bool __result)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || !h.Has(Gift.DeadChest) || __instance.type != MapReward.Type.Chest || __instance.activated) return true;
            // The chest is skipped with probability Scale(DeadChest, .66), capped at 1, so a scale
            // of .66 leaves about two chests in three empty. It is flagged activated so it cannot
            // be opened again, and Activate is skipped, reporting false.
            if (UnityEngine.Random.value >= Math.Min(1, h.Scale(Gift.DeadChest, .66))) return true;
            __instance.activated = true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Level.Chest), "Load")]
    static class OmenChestScope
    {
        /// <summary>
        /// A counter rather than a flag, so nested loads leave chest scope only when the outermost
        /// ends; the Finalizer decrements even if Load throws, and rethrows.
        /// </summary>
        internal static int depth;
        static void Prefix() { depth++; }
        static Exception Finalizer(Exception __exception) { depth--; return __exception; }
    }

    [HarmonyPatch(typeof(Services.GearManager), nameof(Services.GearManager.GetItemToTake),
        new Type[] { typeof(System.Random), typeof(Rarity) })]
    static class OmenNormalChestHook
    {
        static bool Prefix(Services.GearManager __instance, System.Random random, ref GameResources.ItemReference __result)
        {
            EffectHost h = EffectHost.Player;
            // Only the (Random, Rarity) overload during a chest load is replaced; passing the
            // caller's random keeps omen rolls on the same seeded sequence.
            if (h == null || !h.Has(Gift.DeadChest) || OmenChestScope.depth <= 0) return true;
            __result = __instance.GetOmenItems(random);
            return false;
        }
    }

    [HarmonyPatch(typeof(Level.Chest), nameof(Level.Chest.Initialize))]
    static class OmenChestArtHook
    {
        static void Postfix(Level.Chest __instance)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || !h.Has(Gift.DeadChest)) return;
            var hard = GameResources.CommonResource.instance.hardmodeChest.GetComponent<Level.HardmodeChest>();
            if (hard == null) return;
            // Rarity selects the matching omen controller on the hardmode chest prefab; anything
            // other than Legendary, Unique or Rare falls back to the common one.
            var rarity = (Rarity)AccessTools.Field(typeof(Level.Chest), "_rarity").GetValue(__instance);
            string field = rarity == Rarity.Legendary ? "_legendaryOmenChest"
                : rarity == Rarity.Unique ? "_uniqueOmenChest"
                : rarity == Rarity.Rare ? "_rareOmenChest" : "_commonOmenChest";
            var animator = (Animator)AccessTools.Field(typeof(Level.Chest), "_animator").GetValue(__instance);
            animator.runtimeAnimatorController = (RuntimeAnimatorController)AccessTools
                .Field(typeof(Level.HardmodeChest), field).GetValue(hard);
        }
    }

    [HarmonyPatch(typeof(Level.Npc.FieldNpcs.FieldNpc), "OnCageDestroyed")]
    static class FieldSacrificeHook
    {
        static bool Prefix(Level.Npc.FieldNpcs.FieldNpc __instance)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || !h.Has(Gift.RedCrown)) return true;
            // Sacrifices cap at 6; the captive's object is destroyed and the original handler
            // skipped, so the captive is never freed.
            h.sacrifices = Math.Min(6, h.sacrifices + 1);
            h.Refresh();
            FanEffect.Flash(h, __instance.transform.position, Color.red, 1);
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    [HarmonyPatch(typeof(Characters.Minion), "TryToExpire")]
    static class MonkeyLifetimeHook
    {
        static void Prefix(Characters.Minion __instance, ref float ____elapsedLifeTime)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || !h.Has(Gift.Destiny) || __instance.leader == null || __instance.leader.player != h.owner ||
                __instance.GetComponent<Characters.AI.StoneMonkeyBunsin>() == null) return;
            // Only StoneMonkeyBunsin clones led by the host's character qualify. Each call removes
            // deltaTime × (1 − 1/(1 + 0.5·Power)) from elapsed life: with Power 1 that is a third
            // of deltaTime, so a clock advancing by deltaTime per tick would advance by two thirds
            // and the clone would last 1.5 times as long.
            ____elapsedLifeTime -= Chronometer.@global.deltaTime * (1 - 1 / (1 + .5f * (float)h.Power(Gift.Destiny)));
        }
    }

    [HarmonyPatch(typeof(Characters.Operations.GrabBorad.AddToGrabBoard), "Run")]
    static class AsceticGrabHook
    {
        static void Postfix(Characters.Character ____owner)
        {
            EffectHost h = EffectHost.Player;
            // FateSpecial.Grab runs for every grab by the player, whatever the gift or family.
            if (h != null && ____owner == h.owner) FateSpecial.Grab(h);
            if (h == null || !h.Has(Gift.Destiny) || ____owner != h.owner ||
                SkullRules.State(h).family != "Ascetic") return;
            // Grabs turned away by h.Ready for the AsceticGrab key are not counted; of the counted
            // grabs, every third bursts at the player's position.
            if (!h.Ready("AsceticGrab", .25f)) return;
            var state = SkullRules.State(h);
            if (++state.grabs % 3 == 0) h.Burst(h.owner.transform.position, 4, 0, "Ascetic", true);
        }
    }

    [HarmonyPatch(typeof(RarityPrices), "get_Item", new Type[] { typeof(Rarity) })]
    static class SpiderPriceHook
    {
        static void Postfix(RarityPrices __instance, ref int __result)
        {
            EffectHost h = EffectHost.Player;
            // Matched by reference so only the bonesToUpgrade table changes. Prices scale up and
            // round up: 15 with a scale of .8 gives 27, and 10 with .75 gives ceil(17.5) = 18.
            if (h != null && h.Has(Gift.Spider) &&
                object.ReferenceEquals(__instance, Settings.instance.bonesToUpgrade))
                __result = (int)Math.Ceiling(__result * (1 + h.Scale(Gift.Spider, .8)));
        }
    }

    static class ExplosionRules
    {
        /// <summary>
        /// Number of explosive attack runs in progress, maintained by ExplosionAttackHook.
        /// </summary>
        internal static int depth;
        static float last = -100;
        public static bool Named(string name)
        {
            // Case-insensitive substring match; a null name is treated as empty and never matches.
            string s = (name ?? "").ToLowerInvariant();
            return s.Contains("explos") || s.Contains("explode") || s.Contains("bomb") ||
                s.Contains("blast") || s.Contains("폭발");
        }
        public static double Multiplier(EffectHost h)
        {
            if (!h.Has(Gift.BigBang)) return 1;
            // Explosions at the same moment count as one burst, including multi-hit scans.
            if (h.time < last || h.time - last >= 1) last = h.time;
            if (!(h.time - last < .025f)) return 1;
            return 1 + h.Scale(Gift.BigBang, .25 * h.Level(Gift.BigBang));
        }
    }

    [HarmonyPatch]
    static class ExplosionAttackHook
    {
        /// <summary>
        /// Carries the range transform and its original scale from Prefix to Finalizer; active
        /// records that depth was incremented.
        /// </summary>
        sealed class Snapshot
        {
            public Transform range;
            public Vector3 scale;
            public bool active;
        }

        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            Type[] types = {
                typeof(Characters.Operations.Attack.InstantAttack),
                typeof(Characters.Operations.Attack.SweepAttack),
                typeof(Characters.Operations.Attack.RingAttack),
                typeof(Characters.Operations.Attack.CastAttack)
            };
            foreach (Type type in types)
            {
                yield return AccessTools.Method(type, "Run", new Type[] { typeof(Characters.Character) });
            }
        }

        static void Prefix(Component __instance, Characters.Character owner, out Snapshot __state)
        {
            // Always allocated so the Finalizer gets a non-null state even when the hook bails
            // out.
            __state = new Snapshot();
            EffectHost h = EffectHost.Player;
            if (h == null || owner != h.owner || !h.Has(Gift.BigBang)) return;
            Transform t = __instance.transform; bool explosive = false;
            // An attack counts as explosive if its own transform or one of its three nearest
            // ancestors has an explosive name.
            for (int i = 0; t != null && i < 4; i++, t = t.parent)
                if (ExplosionRules.Named(t.name)) { explosive = true; break; }
            if (!explosive) return;
            __state.active = true;
            ExplosionRules.depth++;
            // The multiplier is taken before the range is read, so an explosion without a range
            // collider still opens or joins a burst window.
            double multiplier = ExplosionRules.Multiplier(h);
            PropertyInfo range = AccessTools.Property(__instance.GetType(), "range");
            // The range is read by reflection from the concrete type; anything that is not a
            // Collider2D leaves the scale untouched.
            Collider2D actual = range == null ? null : range.GetValue(__instance, null) as Collider2D;
            if (actual != null)
            {
                __state.range = actual.transform;
                __state.scale = actual.transform.localScale;
                actual.transform.localScale = __state.scale * (float)multiplier;
            }
        }

        static Exception Finalizer(Exception __exception, Snapshot __state)
        {
            // Restores the saved scale and drops depth even when Run throws, then returns the
            // exception so it still propagates.
            if (__state != null && __state.active)
            {
                if (__state.range != null) __state.range.localScale = __state.scale;
                ExplosionRules.depth--;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Characters.Operations.Summon.SummonMinion), "Run")]
    static class MonkeySummonHook
    {
        internal static bool summoning;
        static void Prefix(Characters.Character owner)
        {
            EffectHost h = EffectHost.Player;
            // True only during a Monkey-family summon by the player; the Finalizer clears it on
            // every exit.
            summoning = h != null && h.Has(Gift.Destiny) && owner == h.owner && SkullRules.State(h).family == "Monkey";
        }
        static Exception Finalizer(Exception __exception) { summoning = false; return __exception; }
    }

    [HarmonyPatch(typeof(Characters.Gear.Weapons.Gauges.ValueGauge), "Consume")]
    static class MonkeyCostHook
    {
        static void Prefix(Characters.Gear.Weapons.Gauges.ValueGauge __instance, ref float amount)
        {
            EffectHost h = EffectHost.Player;
            // Only gauges under the current or polymorph weapon's transform qualify; the cost is
            // zeroed with chance .25 × Power, so Power 2 gives one in two.
            if (h != null && h.Has(Gift.Destiny) && __instance.transform.IsChildOf(h.owner.playerComponents.inventory.weapon.polymorphOrCurrent.transform) &&
                SkullRules.State(h).family == "Monkey" && UnityEngine.Random.value < .25 * h.Power(Gift.Destiny)) amount = 0;
        }
    }

    [HarmonyPatch(typeof(Characters.Gear.Weapons.GhoulHook), "Pull")]
    static class GhoulHookRule
    {
        static void Prefix(BoxCollider2D ____pullCollider)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || !h.Has(Gift.Destiny) || SkullRules.State(h).family != "Ghoul" || ____pullCollider == null) return;
            // Every enemy whose axis-aligned collider bounds overlap the pull box is marked hooked
            // for the next 3 seconds of host time.
            foreach (Characters.Character character in h.Enemies())
                if (____pullCollider.bounds.Intersects(character.collider.bounds))
                    h.Mark(character).hookedUntil = h.time + 3;
        }
    }

    [HarmonyPatch(typeof(Characters.Abilities.Customs.GhoulPassive), "OnOwnerKilled")]
    static class GhoulMeatHook
    {
        static void Prefix(object __instance, Characters.ITarget target, ref int ____possibility, out int __state)
        {
            // The original chance is saved and restored in the Postfix, so the forced 100 applies
            // to this call only, for a target still hooked.
            __state = ____possibility;
            EffectHost h = EffectHost.Player;
            if (h != null && h.Has(Gift.Destiny) && target.character != null && target.character.GetComponent<EnemyMark>() != null &&
                target.character.GetComponent<EnemyMark>().hookedUntil > h.time) ____possibility = 100;
        }
        static void Postfix(ref int ____possibility, int __state) { ____possibility = __state; }
    }

    [HarmonyPatch(typeof(Characters.Abilities.Weapons.Ghoul.GhoulPassive2), "OnOwnerGaveDamage")]
    static class GhoulMeat2Hook
    {
        /// <summary>
        /// Returns false when the method is absent, and Harmony then skips this patch.
        /// </summary>
        static bool Prepare() { return AccessTools.Method(typeof(Characters.Abilities.Weapons.Ghoul.GhoulPassive2), "OnOwnerGaveDamage", null, null) != null; }
        static void Prefix(Characters.ITarget target, ref int ____dropPossibility, out int __state)
        {
            // Same save, force-to-100 and restore pattern as the first ghoul hook, applied to the
            // drop chance field.
            __state = ____dropPossibility;
            EffectHost h = EffectHost.Player;
            if (h != null && h.Has(Gift.Destiny) && target.character != null && target.character.GetComponent<EnemyMark>() != null &&
                target.character.GetComponent<EnemyMark>().hookedUntil > h.time) ____dropPossibility = 100;
        }
        static void Postfix(ref int ____dropPossibility, int __state) { ____dropPossibility = __state; }
    }

    [HarmonyPatch(typeof(Characters.Player.WeaponInventory), "NextWeapon")]
    static class DestinySwapScope
    {
        /// <summary>
        /// Set only while NextWeapon runs, so buffs are preserved only during a weapon swap.
        /// </summary>
        internal static bool active;
        static void Prefix() { active = true; }
        static Exception Finalizer(Exception __exception) { active = false; return __exception; }
    }

    [HarmonyPatch(typeof(Characters.CharacterAbilityManager), "Remove",
        new Type[] { typeof(Characters.Abilities.IAbility) })]
    static class PreserveDestinyBuffHook
    {
        static bool Prefix(Characters.CharacterAbilityManager __instance, Characters.Abilities.IAbility ability, ref bool __result)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || !h.Has(Gift.Destiny) || !DestinySwapScope.active ||
                __instance != h.owner.ability) return true;
            // An ability is protected if it is a DarkPaladinPassive or is the ability held by a
            // PrisonerPassive stat buff; missing fields or null buffs are skipped.
            bool preserve = ability.GetType().Name == "DarkPaladinPassive";
            foreach (object passive in SkullRules.Native(h, "PrisonerPassive"))
                foreach (string field in new[] { "_brutalityStat", "_tacticsStat", "_survivalStat" })
                {
                    FieldInfo buffField = AccessTools.Field(passive.GetType(), field);
                    if (buffField == null) continue;
                    object buff = buffField.GetValue(passive);
                    if (buff == null) continue;
                    PropertyInfo buffAbility = AccessTools.Property(buff.GetType(), "ability");
                    if (buffAbility != null && ReferenceEquals(buffAbility.GetValue(buff, null), ability)) preserve = true;
                }
            if (!preserve) return true;
            // Skipping Remove leaves the ability attached and reports false to the caller.
            __result = false; return false;
        }
    }
}
