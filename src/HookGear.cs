/*
 * With Guillotine, the weapon swap cooldown of the player's inventory is reset both before and
 * after NextWeapon; with Spider, each weapon upgrade adds to the host's awakening count and
 * refreshes it.
 */
using HarmonyLib;
using Characters.Gear.Weapons;
using Characters.Player;

namespace FanDarkAbilities
{
    [HarmonyPatch(typeof(WeaponInventory), "NextWeapon")]
    internal static class GuillotineHook
    {
        private static void Prefix(WeaponInventory __instance)
        {
            EffectHost h = EffectHost.Player;
            if (h != null && h.Has(Gift.Guillotine) && __instance == h.owner.playerComponents.inventory.weapon)
                __instance.ResetSwapCooldown();
        }

        private static void Postfix(WeaponInventory __instance)
        {
            EffectHost h = EffectHost.Player;
            if (h != null && h.Has(Gift.Guillotine) && __instance == h.owner.playerComponents.inventory.weapon)
                __instance.ResetSwapCooldown();
        }
    }

    [HarmonyPatch(typeof(WeaponInventory), "UpgradeCurrentWeapon")]
    internal static class AwakeningHook
    {
        private static void Postfix()
        {
            EffectHost h = EffectHost.Player;
            if (h != null && h.Has(Gift.Spider))
            {
                h.awakenings++;
                h.Refresh();
            }
        }
    }
}
