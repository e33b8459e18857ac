/*
 * Scales currency earnings and turns item discards into bans when Void is held. The discard prefix
 * raises the suppressGold flag, so gold earned during the discard is zeroed. The finalizer and
 * postfix both lower it again, and a successful discard records the item's name in
 * WorldRules.Banned.
 */
using HarmonyLib;
using System;
using Data;
using Data.GameData;
using Characters.Player;

namespace FanDarkAbilities
{
    [HarmonyPatch(typeof(Currency), nameof(Currency.Earn), new Type[] { typeof(double) })]
    internal static class CurrencyHook
    {
        // A static flag shared by both hooks and set only by the discard prefix; while it is
        // raised, every gold gain becomes zero.
        internal static bool suppressGold;

        private static void Prefix(Currency __instance, ref double amount)
        {
            EffectHost h = EffectHost.Player;
            if (h == null)
                return;
            if (suppressGold && __instance == Currency.gold)
            {
                amount = 0;
                return;
            }
            if (h.Has(Gift.Fate) && __instance == Currency.gold)
                amount *= 1 + FateDesign.For(h)["gold"] * h.Power(Gift.Fate);
            if (!h.Has(Gift.Secular))
                return;
            if (__instance == Currency.gold || __instance == Currency.darkQuartz)
                amount *= 1 + h.Power(Gift.Secular);
            if (__instance == Currency.bone)
                amount *= Math.Max(0, 1 - 0.5 * h.Power(Gift.Secular));
        }
    }

    [HarmonyPatch(typeof(ItemInventory), nameof(ItemInventory.Discard), new Type[] { typeof(int) })]
    internal static class VoidDiscardHook
    {
        private static void Prefix(ItemInventory __instance, int index, out string __state)
        {
            __state = null;
            EffectHost h = EffectHost.Player;
            if (h != null && h.Has(Gift.Void) && __instance == h.owner.playerComponents.inventory.item)
            {
                // A name is captured only for a valid index holding an item, so only real discards
                // raise the flag.
                if (index >= 0 && index < __instance.items.Count && __instance.items[index] != null)
                {
                    __state = __instance.items[index].name;
                    CurrencyHook.suppressGold = true;
                }
            }
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            CurrencyHook.suppressGold = false;
            return __exception;
        }

        private static void Postfix(bool __result, string __state)
        {
            CurrencyHook.suppressGold = false;
            EffectHost h = EffectHost.Player;
            if (h != null)
            {
                if (__result && __state != null)
                {
                    h.destroyed++;
                    // "(Clone)" is stripped so the name matches the item's base name.
                    WorldRules.Banned.Add(__state.Replace("(Clone)", "").Trim());
                    h.Refresh();
                }
            }
        }
    }
}
