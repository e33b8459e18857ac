/*
 * Pages the shop's ability entries 27 at a time and couples the FanWyvern ability to a
 * FanWyvernReserve companion through Harmony patches. ShopPages must get Initialize before its
 * Update and OnGUI do anything; both page controls go through Show, which hides off-page entries
 * and moves focus. The equip patch adds the companion whenever FanWyvern is equipped. The removal
 * patch redirects removal of the companion to FanWyvern and then removes the companion. The
 * purchase patch blocks disabled abilities, and blocks FanWyvern unless two slots are empty.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Characters.Gear.Upgrades;
using Characters.Player;
using Singletons;
using Services;
using UI.Upgrades;

namespace FanDarkAbilities {

    /// <summary>상점 어빌리티 목록을 27개씩 페이지로 나눠 표시</summary>
    public sealed class ShopPages : MonoBehaviour {
        /// <summary>
        /// With the grid fixed at 9 columns, each page holds 3 full rows.
        /// </summary>
        const int size = 27;
        UpgradableContainer container;
        UpgradeElement[] elements;
        /// <summary>
        /// The page index is kept across Initialize calls and is clamped there when the list
        /// shrinks.
        /// </summary>
        int page;
        Font font;
        public void Initialize(UpgradableContainer c) {
            container = c;
            elements = c.GetComponentsInChildren<UpgradeElement>(true)
                        .Where(e => e.reference.type == UpgradeObject.Type.Ability).ToArray();
            if (elements.Length > 0) {
                var grid = elements[0].transform.parent.GetComponent<UnityEngine.UI.GridLayoutGroup>();
                if (grid != null) { grid.constraint = UnityEngine.UI.GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 9; }
            }
            // This clamps the kept page to the last page. For example, page 2 with 50 entries
            // gives (50-1)/27 = 1. An empty list gives 0, and Show then does nothing.
            Show(Math.Min(page, Math.Max(0, (elements.Length - 1) / size)), false);
        }
        public UpgradeElement First() {
            if (elements == null) return null;
            // After Show only the current page is active, so this picks the first interactable
            // entry on the visible page.
            return elements.FirstOrDefault(e => e != null && e.gameObject.activeSelf && e.selectable.interactable);
        }
        void Show(int p, bool focus) {
            page = p;
            // Integer division places entries on pages, so page 1 shows indices 27 to 53.
            for (var i = 0; i < elements.Length; i++) elements[i].gameObject.SetActive(i / size == page);
            if (focus) {
                var first = First();
                if (first != null) {
                    // The focus call goes through the container's private panel, so that selection
                    // lands on an entry that is still visible.
                    var panel = (Panel)AccessTools.Field(typeof(UpgradableContainer), "_panel").GetValue(container);
                    ((UI.Dialogue)panel).Focus(first.selectable);
                }
            }
        }
        void Update() {
            // With 27 entries or fewer there is one page, so no keys or buttons are handled.
            if (elements == null || elements.Length <= size) return;
            // This is ceiling division: 60 entries give 3 pages.
            var pages = (elements.Length + size - 1) / size;
            if (Input.GetKeyDown(KeyCode.PageDown)) Show((page + 1) % pages, true);
            // Adding pages before the modulo keeps the result non-negative. Stepping back from
            // page 0 of 3 gives 2.
            if (Input.GetKeyDown(KeyCode.PageUp)) Show((page + pages - 1) % pages, true);
        }
        void OnGUI() {
            if (elements == null || elements.Length <= size) return;
            var pages = (elements.Length + size - 1) / size;
            if (font == null) font = Font.CreateDynamicFontFromOSFont("Malgun Gothic", 18);
            // The text size scales with screen height, with a floor of 14. A 1080-pixel screen
            // gives 18.
            var style = new GUIStyle(GUI.skin.button) { font = font, fontSize = Mathf.Max(14, Screen.height / 60) };
            var w = Screen.width * 0.17f;
            var x = Screen.width * 0.105f;
            var y = Screen.height * 0.81f;
            var h = Screen.height * 0.040f;
            if (GUI.Button(new Rect(x, y, w * 0.24f, h), "◀", style)) Show((page + pages - 1) % pages, true);
            GUI.Label(new Rect(x + w * 0.27f, y, w * 0.55f, h), (page + 1) + " / " + pages + "  [PgUp / PgDn]", style);
            if (GUI.Button(new Rect(x + w * 0.76f, y, w * 0.24f, h), "▶", style)) Show((page + 1) % pages, true);
        }
    }

    /// <summary>FanWyvern 장착 시 FanWyvernReserve도 함께 장착</summary>
    [HarmonyPatch(typeof(UpgradeInventory), "EquipAt", new[] { typeof(UpgradeResource.Reference), typeof(int) })]
    static class WyvernSlotHook {
        // The companion is equipped only when no copy is already present, so repeated equips never
        // duplicate it. First throws if no reference has that name.
        static void Postfix(UpgradeInventory __instance, UpgradeResource.Reference upgrade, int index) {
            if (upgrade.name != "FanWyvern") return;
            if (__instance.upgrades.Any(u => u != null && u.reference.name == "FanWyvernReserve")) return;
            var reserve = UpgradeResource.instance.upgradeReferences.First(r => r.name == "FanWyvernReserve");
            __instance.TryEquip(reserve);
        }
    }

    /// <summary>FanWyvern 제거 시 FanWyvernReserve도 함께 제거</summary>
    [HarmonyPatch(typeof(UpgradeShop), "TryRemoveUpgradeObjet")]
    static class WyvernRemoveHook {
        /// <summary>
        /// Returning false skips the original method and reports failure. Changing the reference by
        /// ref makes the original remove FanWyvern when the companion was chosen.
        /// </summary>
        static bool Prefix(ref UpgradeResource.Reference reference, ref bool __result) {
            // 제거 불가로 정의된 항목은 제거하지 않음
            var def = Catalog.Find(reference.name);
            if (def != null && !def.removable) { __result = false; return false; }
            // FanWyvernReserve 제거 시도 시 FanWyvern을 대신 제거
            if (reference.name == "FanWyvernReserve")
                reference = UpgradeResource.instance.upgradeReferences.First(r => r.name == "FanWyvern");
            return true;
        }
        static void Postfix(UpgradeResource.Reference reference, bool __result) {
            // This runs only after a successful FanWyvern removal, including one redirected by the
            // Prefix.
            if (!__result || reference.name != "FanWyvern") return;
            var inventory = Service.Instance.levelManager.player.playerComponents.inventory.upgrade;
            var i = inventory.upgrades.FindIndex(u => u != null && u.reference.name == "FanWyvernReserve");
            if (i >= 0) inventory.Remove(i);
            inventory.Trim();
        }
    }

    /// <summary>빈 슬롯이 2개 미만이면 FanWyvern을 구매 불가로 표시</summary>
    [HarmonyPatch(typeof(UpgradeShop), "CheckPurchasable")]
    static class WyvernPurchaseHook {
        /// <summary>
        /// The disabled check overrides any result, even one the original allowed.
        /// </summary>
        static void Postfix(UpgradeResource.Reference reference, ref bool __result) {
            // 비활성화된 어빌리티는 구매 불가
            if (AbilityAvailability.DisabledId(reference.name)) { __result = false; return; }
            if (reference.name != "FanWyvern" || !__result) return;
            var player = Service.Instance.levelManager.player;
            // FanWyvern needs two empty slots, one for itself and one for the companion its equip
            // hook adds. One empty slot gives false.
            if (player.playerComponents.inventory.upgrade.upgrades.Count(u => u == null) < 2) __result = false;
        }
    }

}
