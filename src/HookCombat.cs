/*
 * Harmony hooks that route combat, healing, status and damage-over-time events to
 * EffectHost.Player and do nothing when there is no host. Prefixes read health and shield before
 * the game method runs and pass them through __state. Postfixes compare against the values
 * afterwards, so the host is told about the health actually lost, not the damage requested. Some
 * prefixes also change damage or heal amounts by ref, or skip the original method.
 */
using HarmonyLib;
using System;
using Characters;
using Characters.Abilities.Statuses;
using Characters.Operations;

namespace FanDarkAbilities
{
    [HarmonyPatch(typeof(Character), "TryAttackCharacter")]
    internal static class CombatHooks
    {
        /// <summary>
        /// Carries the target's state from Prefix to Postfix; when there is no host or no target it
        /// stays zeroed with owned false, so Postfix does nothing.
        /// </summary>
        internal struct Snapshot
        {
            public double hp;
            public double shield;
            public bool alive;
            public bool owned;
        }

        private static void Prefix(Character __instance, ITarget target, ref Damage damage, out Snapshot __state)
        {
            __state = new Snapshot();
            EffectHost h = EffectHost.Player;
            if (h == null || target.character == null)
                return;
            Character tgt = target.character;
            __state.hp = tgt.health.currentHealth;
            __state.shield = tgt.health.shield.amount;
            __state.alive = !tgt.health.dead;
            // Minions count as owned, so their hits get outgoing changes and can score kills, but
            // only the owner's hits reach Gave.
            __state.owned = __instance == h.owner || __instance.type == Characters.Character.Type.PlayerMinion;
            if (__state.owned)
                h.Outgoing(tgt, ref damage);
        }

        private static void Postfix(Character __instance, ITarget target, ref Damage damage,
            bool __result, Snapshot __state)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || !__state.owned || !__result || target.character == null)
                return;
            Character tgt = target.character;
            // Health and shield losses are summed and clamped at zero: health 100 to 70 and shield
            // 20 to 10 gives 40.
            double lost = Math.Max(0,
                __state.hp - tgt.health.currentHealth + __state.shield - tgt.health.shield.amount);

            if (__instance == h.owner)
                h.Gave(tgt, damage, lost);
            // Only a target alive before the hit and dead after counts, so hits on a corpse are
            // not reported as kills.
            if (__state.alive && tgt.health.dead)
                h.Killed(tgt, damage.key);
        }
    }

    [HarmonyPatch(typeof(Health), nameof(Health.TakeDamage),
        new Type[] { typeof(Damage), typeof(double) },
        new ArgumentType[] { ArgumentType.Ref, ArgumentType.Out })]
    internal static class IncomingHooks
    {
        private static void Prefix(Health __instance, ref Damage damage, out double[] __state)
        {
            // Slot 0 holds health plus shield and slot 1 the damage, both read before Incoming can
            // change the damage.
            __state = new double[] { __instance.currentHealth + __instance.shield.amount, damage.amount };
            EffectHost h = EffectHost.Player;
            if (h == null || __instance != h.owner.health)
                return;
            // Incoming runs while wyvernUntil is still in the future, or otherwise only when the
            // player is not invulnerable, evading or in a cinematic.
            if (h.wyvernUntil > h.time || (!h.owner.invulnerable.value && !h.owner.evasion.value && !h.owner.cinematic.value))
                h.Incoming(ref damage);
        }

        private static void Postfix(Health __instance, ref Damage damage, double[] __state, bool __result)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || __instance != h.owner.health)
                return;
            double lost = Math.Max(0, __state[0] - __instance.currentHealth - __instance.shield.amount);
            if (lost > 0)
                h.Took(lost);
            else if (__state[1] > 0 && __result && !damage.@null
                     && !h.owner.invulnerable.value && !h.owner.evasion.value && !h.owner.cinematic.value)
                h.Blocked();
        }
    }

    [HarmonyPatch(typeof(Health), nameof(Health.TakeHealth))]
    internal static class LethalHook
    {
        private static void Prefix(Health __instance, ref double amount, out bool __state)
        {
            __state = false;
            EffectHost h = EffectHost.Player;
            if (h == null || __instance != h.owner.health)
                return;
            // A hit is aimed as lethal when it is at least the remaining health and the player is
            // still alive.
            bool aimed = amount >= __instance.currentHealth && __instance.currentHealth > 0;
            bool swallowed = h.Lethal(ref amount);
            // Set only when Lethal did not swallow the hit, so Revived fires in Postfix only if
            // the player survived by some other means.
            __state = aimed && !swallowed;
        }

        private static void Postfix(Health __instance, bool __state)
        {
            EffectHost h = EffectHost.Player;
            if (__state && h != null && __instance == h.owner.health
                && !__instance.dead && __instance.currentHealth > 0)
                h.Revived();
        }
    }

    [HarmonyPatch(typeof(Health), nameof(Health.Heal), new Type[] { typeof(double), typeof(bool) },
        new ArgumentType[] { ArgumentType.Ref, ArgumentType.Normal })]
    internal static class VampireHook
    {
        private static void Prefix(Health __instance, ref double amount)
        {
            EffectHost h = EffectHost.Player;
            // The Fate change runs first, so the Vampire check sees the amount after it.
            if (h != null && __instance == h.owner.health)
                FateSpecial.Heal(h, ref amount);
            if (h != null && __instance == h.owner.health && h.Has(Gift.Vampire) && amount > 0)
            {
                double final = amount * h.owner.stat.GetFinal(Characters.Stat.Kind.TakingHealAmount);
                // Applies to heals that reach at most 5% of maximum health after the
                // TakingHealAmount stat. The bonus 5 × power is divided by that same stat, clamped
                // to 1e-4 so it never divides by zero; with the stat at 0.5 and power 1, the
                // amount grows by 10.
                if (final <= __instance.maximumHealth * 0.05)
                    amount += 5 * h.Power(Gift.Vampire) / Math.Max(1e-4, h.owner.stat.GetFinal(Characters.Stat.Kind.TakingHealAmount));
            }
        }
    }

    [HarmonyPatch(typeof(CharacterStatus), nameof(CharacterStatus.Apply))]
    internal static class StatusHook
    {
        private static bool Prefix(CharacterStatus __instance, Character attacker,
            CharacterStatus.ApplyInfo applyInfo, ref bool __result)
        {
            EffectHost h = EffectHost.Player;
            if (h != null && __instance == h.owner.status && h.Has(Gift.Panacea)
                && applyInfo.kind == CharacterStatus.Kind.Stun)
            {
                __result = false;
                return false;
            }
            return true;
        }

        private static void Postfix(CharacterStatus __instance, Character attacker,
            CharacterStatus.ApplyInfo applyInfo, bool __result)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || attacker != h.owner || !__result)
                return;
            // The status lives on the enemy's object, so the affected character is read from the
            // same GameObject.
            Character enemy = __instance.GetComponent<Character>();
            if (enemy != null)
                h.Applied(enemy, applyInfo);
        }
    }

    [HarmonyPatch(typeof(Wound), "GiveDamage")]
    internal static class BleedingHook
    {
        private static void Postfix(Wound __instance)
        {
            EffectHost h = EffectHost.Player;
            if (h != null && __instance.attacker == h.owner)
                h.Bleed(__instance.owner);
        }
    }

    [HarmonyPatch(typeof(Freeze), "OnTookDamage")]
    internal static class FreezeHook
    {
        private static bool Prefix(Freeze __instance)
        {
            EffectHost h = EffectHost.Player;
            // When KeepFrozen returns true, the original OnTookDamage is skipped for freezes the
            // player applied.
            if (h != null && __instance.attacker == h.owner && FateSpecial.KeepFrozen(h, __instance.owner))
                return false;
            // With Frostbite, OnTookDamage is always skipped for the player's freezes; other
            // freezes run as normal.
            return h == null || !h.Has(Gift.Frostbite) || __instance.attacker != h.owner;
        }
    }

    [HarmonyPatch(typeof(Burn), "UpdateTime")]
    internal static class FeverHook
    {
        private static void Prefix(Burn __instance, float deltaTime)
        {
            EffectHost h = EffectHost.Player;
            if (h == null || !h.Has(Gift.Fever) || __instance.attacker != h.owner)
                return;
            System.Reflection.FieldInfo f = AccessTools.Field(__instance.GetType(), "_remainTimeToNextTick");
            // Before UpdateTime runs, an extra deltaTime × 9 × power is taken off the tick
            // countdown. With power 1 and a deltaTime of 0.02, that is 0.18 s each frame.
            f.SetValue(__instance, (float)f.GetValue(__instance) - deltaTime * 9f * (float)h.Power(Gift.Fever));
        }
    }
}
