/*
 * Adds mod-defined abilities to the game's upgrade shop, and implements the ability whose name
 * equals Id, which refills lost shield and raises attack while any shield is up. Harmony patches
 * on UpgradeResource and UpgradeObject handle every reference whose name is in Catalog: they
 * register it, build its object, and take over its name, text, level and attach/detach, while
 * references not in Catalog go to the game's own code. A shield Consume patch reports each loss to
 * the Regeneration that owns that shield, and that component refills part of the loss over time in
 * its Update. Hotkeys for self-checks, an on-screen HUD, shop paging and removal of disabled
 * abilities from the upgrade list are also set up here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Gear.Upgrades;
using UI.Upgrades;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Level;
using Scenes;
using UnityEngine;
using UnityEngine.UI;
using Services;
using Singletons;
using Data;

namespace FanDarkAbilities
{
    [BepInPlugin("local.skul.fan-dark-abilities", "Fan Dark Abilities", "0.3.2")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Id = "FanRegeneration";
        internal static ConfigEntry<float> Rate;
        Harmony harmony;
        ConfigEntry<bool> verification;

        void Awake()
        {
            // The refill rate is in shield points per second, and the config clamps it to 0.1–100.
            // Regeneration.Tick reads it on every frame, so a change takes effect at once.
            Rate = Config.Bind("Regeneration", "ShieldPerSecond", 5f, new ConfigDescription("Original post specifies slow recovery without a rate.", new AcceptableValueRange<float>(0.1f, 100f)));
            verification = Config.Bind("Development", "VerificationHotkeys", false, "Development only: F6 purchase/upgrade/save (changes progress); F7 numerical checks; F8 open dark ability shop.");
            harmony = new Harmony("local.skul.fan-dark-abilities");
            // If any patch fails to apply, the patches that did apply are removed and the
            // exception is thrown again, so the game never runs with only part of the mod patched
            // in.
            try { harmony.PatchAll(); }
            catch (Exception e) { harmony.UnpatchAll(harmony.Id); Logger.LogError("Patch registration failed: " + e); throw; }
            Logger.LogInfo("Fan abilities 0.3.2 development build loaded.");
        }

        void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
        }

        void Update()
        {
            // Every hotkey below works only when the development setting is on, and F6 changes
            // real save progress.
            if (!verification.Value) return;
            try
            {
                if (Input.GetKeyDown(KeyCode.F8))
                {
                    // F8 loads the lineup into the shop, opens the shop panel, and then moves UI
                    // focus to the element whose reference name is Id, if that element is present.
                    var panel = Scenes.Scene<Scenes.GameBase>.instance.uiManager.upgradeShop;
                    Singletons.Singleton<Characters.Gear.Upgrades.UpgradeShop>.Instance.LoadCusredLineUp();
                    panel.Open();
                    var element = panel.GetComponentsInChildren<UI.Upgrades.UpgradeElement>().FirstOrDefault(e => e.reference.name == Id);
                    if (element != null) { UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(element.selectable.gameObject); element.selectable.Select(); }
                }
                if (Input.GetKeyDown(KeyCode.F7)) Verify();
                if (Input.GetKeyDown(KeyCode.F9)) ExpansionVerification.Run();
                if (Input.GetKeyDown(KeyCode.F10)) StartCoroutine(IntegrationVerification.Run());
                if (Input.GetKeyDown(KeyCode.F11)) IntegrationVerification.NextMap();
                if (Input.GetKeyDown(KeyCode.F12)) IntegrationVerification.SaveProbe();
                if (Input.GetKeyDown(KeyCode.F6)) VerifySave();
            }
            catch (Exception e) { Logger.LogError("VERIFICATION ERROR: " + e); }
        }
        /// <summary>
        /// Passes when the values differ by at most 0.001 and throws otherwise, which ends the
        /// check that called it at the first mismatch.
        /// </summary>
        void Check(string name, double actual, double expected)
        {
            if (Math.Abs(actual - expected) > .001) throw new Exception(name + ": expected " + expected + ", got " + actual);
            Logger.LogInfo("PASS " + name + " = " + actual);
        }

        void VerifySave()
        {
            var levels = Singleton<Services.Service>.Instance.levelManager;
            var referenceLoaded = UpgradeResource.instance.upgradeReferences.Single(r => r.name == Id);
            var shop = Singleton<UpgradeShop>.Instance;
            var heartQuartz = GameData.Currency.heartQuartz;
            // Tops up the currency balance to at least 4 so that the purchase and the level-up
            // below can be paid for, and leaves a larger balance as it is.
            heartQuartz.balance = Math.Max(heartQuartz.balance, 4);
            if (!levels.player.playerComponents.inventory.upgrade.Has(referenceLoaded))
            {
                if (!shop.TryUpgrade(referenceLoaded)) throw new Exception("Purchase failed");
                Logger.LogInfo("PASS actual shop purchase");
            }
            // The level-up is tried only below level 2, so running this again on a save already at
            // level 2 simply checks the level and saves.
            if (referenceLoaded.GetCurrentLevel() < 2 && !shop.TryLevelUp(referenceLoaded)) throw new Exception("Level-up failed");
            Check("shop level-up", referenceLoaded.GetCurrentLevel(), 2);
            // The level state, the currencies and the platform save file are all written, so the
            // level-2 state can be checked after a restart.
            levels.Save(); GameData.Currency.SaveAll(); PersistentSingleton<Platforms.PlatformManager>.Instance.SaveDataToFile();
            Logger.LogInfo("PASS game save completed at Regeneration level 2; restart to verify restoration");
        }
        void Verify()
        {
            var player = Singleton<Services.Service>.Instance.levelManager.player;
            if (player == null) throw new Exception("No player");
            // An equipped Regeneration would also react to the shield calls below and add its own
            // bonus, so the check refuses to run until it is removed.
            if (player.playerComponents.inventory.upgrade.upgrades.Any(u => u != null && Own(u))) throw new Exception("Remove equipped Regeneration before running isolated numerical checks.");
            var reference = UpgradeResource.instance.upgradeReferences.Single(r => r.name == Id);
            Logger.LogInfo("PASS registered reference: " + reference.displayName);
            var shield = player.health.shield;
            // The player's real shield instances and their amounts are copied first; the list is
            // then cleared so that shield.amount counts only the test shields, and the finally
            // block puts the copies back.
            var list = (List<Shield.Instance>)AccessTools.Field(typeof(Shield), "_shields").GetValue(shield); var saved = list.ToArray();
            var originals = saved.Select(s => s.amount).ToArray();
            var originalRate = Rate.Value;
            var attackBefore = player.stat.GetPercentPoint(Stat.Kind.PhysicalAttackDamage);
            var magicBefore = player.stat.GetPercentPoint(Stat.Kind.MagicAttackDamage);
            UpgradeObject obj = null;
            try
            {
                list.Clear(); obj = reference.Instantiate(); obj.Attach(player);
                Check("max level", obj.maxLevel, 2);
                var r = obj.GetComponent<Regeneration>(); Rate.Value = 5f;
                shield.Add(new object(), 100, null); r.Tick(0); player.stat.Update();
                Check("L1 physical bonus", player.stat.GetPercentPoint(Stat.Kind.PhysicalAttackDamage) - attackBefore, .75);
                Check("L1 magic bonus", player.stat.GetPercentPoint(Stat.Kind.MagicAttackDamage) - magicBefore, .75);
                // At level 1 a loss of 20 is multiplied by 0.5 (Strength is 1 when the host lacks
                // the gift), giving 10 pending; Tick(2) at rate 5 refills min(10, 5×2) = 10, so
                // the shield reads 90.
                shield.Consume(20); r.Tick(2); Check("L1 shield 100 - 20 + 10", shield.amount, 90);
                // SetLevel goes through the patched prefix, which calls RefreshBonus to drop the
                // level-1 bonus; Tick(0) then attaches the 1.5 bonus without refilling anything.
                obj.SetLevel(2); r.Tick(0); player.stat.Update();
                Check("L2 physical bonus", player.stat.GetPercentPoint(Stat.Kind.PhysicalAttackDamage) - attackBefore, 1.5);
                Check("L2 magic bonus", player.stat.GetPercentPoint(Stat.Kind.MagicAttackDamage) - magicBefore, 1.5);
                // At level 2 a loss of 20 times 0.75 gives 15 pending, and Tick(3) refills min(15,
                // 5×3) = 15, so the shield reads 95.
                list.Clear(); shield.Add(new object(), 100, null); shield.Consume(20); r.Tick(3);
                Check("L2 shield 100 - 20 + 15", shield.amount, 95);
                shield.Consume(1000); r.Tick(10); player.stat.Update();
                Check("full depletion cancels recovery", shield.amount, 0);
                Check("no shield no physical bonus", player.stat.GetPercentPoint(Stat.Kind.PhysicalAttackDamage) - attackBefore, 0);
                obj.Detach(); player.stat.Update();
                Check("detach removes bonus", player.stat.GetPercentPoint(Stat.Kind.MagicAttackDamage) - magicBefore, 0);
                Logger.LogInfo("VERIFICATION ALL NUMERICAL CHECKS PASSED");
            }
            finally
            {
                // Detach is called a second time here on purpose: Regeneration.Detach does nothing
                // once owner is null, so this call is harmless after a successful run and still
                // cleans up after a failed one.
                if (obj != null) { obj.Detach(); UnityEngine.Object.Destroy(obj.gameObject); }
                list.Clear(); list.AddRange(saved); for (int i = 0; i < saved.Length; i++) saved[i].amount = originals[i]; Rate.Value = originalRate;
                Logger.LogInfo("VERIFICATION player shields/stat restored; inventory and currency untouched");
            }
        }

        /// <summary>
        /// Tells whether an upgrade object belongs to this mod; the patches below use it to decide
        /// between their own handling and the game's.
        /// </summary>
        internal static bool Own(UpgradeObject obj) => obj.reference != null && Catalog.Find(obj.reference.name) != null;
        internal static Sprite Icon()
        {
            // Draws a 32×32 point-filtered icon: a shape that widens as y grows, with the centre
            // column and a horizontal band in a light colour and the rest in purple. The texture
            // and the sprite are both kept across scene loads.
            var texture=new Texture2D(32,32); texture.filterMode=FilterMode.Point;
            var pixels=new Color[1024];
            for(int y=0;y<32;y++)for(int x=0;x<32;x++)
            {
                bool d=y>4&&y<27&&Math.Abs(x-15)<Math.Min(12,y/2+3);
                if(d)pixels[y*32+x]=Math.Abs(x-15)<=2||(y>=14&&y<=18)?new Color(.85f,.95f,1):new Color(.5f,.1f,.9f);
            }
            texture.SetPixels(pixels); texture.Apply(); UnityEngine.Object.DontDestroyOnLoad(texture);
            var sprite=Sprite.Create(texture,new Rect(0,0,32,32),new Vector2(.5f,.5f),32); UnityEngine.Object.DontDestroyOnLoad(sprite); return sprite;
        }

        /// <summary>
        /// Writes a private field looked up on the object's runtime type. If no field has that
        /// name, the lookup fails and the write is not made.
        /// </summary>
        internal static void Set(object obj, string field, object value) => AccessTools.Field(obj.GetType(), field).SetValue(obj, value);

        internal static UpgradeObject Create(UpgradeResource.Reference reference)
        {
            var go = new GameObject(reference.name);
            var obj = go.AddComponent<UpgradeObject>();
            // The component added here decides the behaviour: Id gets Regeneration, and every
            // other catalog name gets GiftAbility.
            if (reference.name == Id) go.AddComponent<Regeneration>(); else go.AddComponent<GiftAbility>();
            obj.reference = reference;
            // The price, removable, type and per-level values are copied from the reference into
            // the object's private fields, since this object is built without the game's normal
            // Instantiate.
            Set(obj, "_prices", reference.prices);
            Set(obj, "_removable", reference.removable);
            Set(obj, "_type", reference.type);
            Set(obj, "_valuesByLevel", reference.valuesForDescription);
            return obj;
        }
    }

    public class Regeneration : UpgradeAbility
    {
            /// <summary>
            /// This key marks the single shield instance that regeneration refills, so repeated
            /// refills add to one entry and do not create many entries.
            /// </summary>
            readonly object shieldKey = new object();
        Character owner;
        Stat.Values bonus;
        /// <summary>
        /// Shield points owed but not yet refilled. Lost adds to it, and each Tick pays it out no
        /// faster than Rate per second.
        /// </summary>
        double pending;
        /// <summary>
        /// Maps a shield to the component that owns it, so the Consume patch can send losses to the
        /// right instance.
        /// </summary>
        internal static readonly Dictionary<Shield, Regeneration> Owners = new Dictionary<Shield, Regeneration>();

        /// <summary>
        /// Detaching first means that a second Attach never leaves an old bonus or an old Owners
        /// entry behind.
        /// </summary>
        public override void Attach(Character target) { Detach(); owner = target; Owners[target.health.shield] = this; EffectHost.Ensure(target); }
        /// <summary>
        /// The Owners entry is removed only if it still points to this instance, so detaching an
        /// old owner never unregisters a newer one.
        /// </summary>
        public override void Detach() { if (owner != null) { Regeneration o; if (Owners.TryGetValue(owner.health.shield, out o) && o == this) Owners.Remove(owner.health.shield); if (bonus != null) owner.stat.DetachValues(bonus); } bonus = null; owner = null; pending = 0; }
        /// <summary>
        /// A loss that empties the shield clears the pending refill. Otherwise only positive losses
        /// count: with a loss of 40 at level 2 and Strength 1, pending grows by 30.
        /// </summary>
        internal void Lost(double before, double after) { if (after <= 0) pending = 0; else { int level = EffectLevel(); pending += Math.Max(0, before - after) * (level >= 2 ? .75 : .5) * Strength(); } }
        /// <summary>
        /// The effective level is the higher of the upgrade's own level and the host's level for
        /// the Regeneration gift.
        /// </summary>
        int EffectLevel() { var host = EffectHost.Player; return Math.Max(GetComponent<UpgradeObject>().level, host == null ? 0 : host.Level(Gift.Regeneration)); }
        double Strength() { var host = EffectHost.Player; return host != null && host.Has(Gift.Regeneration) ? host.Power(Gift.Regeneration) : 1; }
        internal void RefreshBonus() { if (owner != null && bonus != null) owner.stat.DetachValues(bonus); bonus = null; }
        void Update() { Tick(Time.deltaTime); }
        /// <summary>
        /// Tick is also called directly by Verify, so all the logic lives here rather than in
        /// Update.
        /// </summary>
        internal void Tick(float deltaTime)
        {
            if (owner == null) return;
            var shield = owner.health.shield;
            // An empty shield removes the attack bonus and drops the pending refill, so no shield
            // is refilled from zero.
            if (shield.amount <= 0) { pending = 0; if (bonus != null) { owner.stat.DetachValues(bonus); bonus = null; } return; }
            // The bonus is built only while none is attached. Once RefreshBonus or an empty shield
            // sets it to null, the next Tick rebuilds it from the current level and strength.
            if (bonus == null) { var value = (EffectLevel() >= 2 ? 1.5 : .75) * Strength(); bonus = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, value), new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, value)); owner.stat.AttachValues(bonus); }
            var amount = Math.Min(pending, Plugin.Rate.Value * deltaTime);
            if (amount > 0)
            {
                var list = (List<Shield.Instance>)AccessTools.Field(typeof(Shield), "_shields").GetValue(shield);
                var s = list.FirstOrDefault(d => d.key == shieldKey);
                // If the keyed instance has been removed from the list, for example when the list
                // is cleared, a new one is added with the same key.
                if (s == null) shield.Add(shieldKey, (float)amount, null); else s.amount += amount;
                pending -= amount;
            }
        }
        void OnDestroy() { Detach(); }
    }

    [HarmonyPatch(typeof(UpgradeResource), "Initialize")]
    internal static class Register
    {
        /// <summary>
        /// Each catalog entry is added only if no reference with that id is present yet, so running
        /// Initialize again never creates duplicates.
        /// </summary>
        static void Postfix(UpgradeResource __instance)
        {
            var list = __instance.upgradeReferences;
            if (list == null) return;
            foreach (var d in Catalog.All)
                if (!list.Any(r => r.name == d.id)) list.Add(d.Reference());
        }
    }
    [HarmonyPatch(typeof(UpgradeResource.Reference), "Instantiate")]
    internal static class Instantiate
    {
        /// <summary>
        /// Returning false skips the game's Instantiate and uses the object built by Plugin.Create;
        /// names not in the catalog go through unchanged.
        /// </summary>
        static bool Prefix(UpgradeResource.Reference __instance, ref UpgradeObject __result)
        {
            if (Catalog.Find(__instance.name) == null) return true;
            __result = Plugin.Create(__instance); return false;
        }
    }
    [HarmonyPatch(typeof(Characters.Gear.Upgrades.UpgradeManager), "FindByName")]
    internal static class SavedReference
    {
        /// <summary>
        /// If the game's lookup finds nothing for a catalog name, the reference registered by
        /// Register is used, so saved mod abilities can be found again by name.
        /// </summary>
        static void Postfix(string name, ref UpgradeResource.Reference __result)
        {
            if (Catalog.Find(name) != null && __result == null) __result = UpgradeResource.instance.upgradeReferences.FirstOrDefault(r => r.name == name);
        }
    }
    [HarmonyPatch(typeof(UpgradeResource.Reference), "get_displayName")]
    internal static class Name { static bool Prefix(UpgradeResource.Reference __instance, ref string __result) { if (Catalog.Find(__instance.name) == null) return true; __result = Catalog.Find(__instance.name).title; return false; } }
    [HarmonyPatch(typeof(UpgradeResource.Reference), "get_description")]
    internal static class Description
    {
        static bool Prefix(UpgradeResource.Reference __instance, ref string __result)
        {
            if (Catalog.Find(__instance.name) == null) return true;
            __result = Catalog.Find(__instance.name).description;
            var host = EffectHost.Player;
            // The FanFate entry also gets the host's current FateDesign title and text added to
            // the end of its description.
            if (host != null && __instance.name == "FanFate") { var design = FateDesign.For(host); __result += "\n\n" + design.title + "\n" + design.description; }
            return false;
        }
    }
    [HarmonyPatch(typeof(UpgradeResource.Reference), "get_flavor")]
    internal static class Flavor { static bool Prefix(UpgradeResource.Reference __instance, ref string __result) { if (Catalog.Find(__instance.name) == null) return true; __result = "Nomad_의 검은능력 구상 · 팬 모드"; return false; } }
    [HarmonyPatch(typeof(UpgradeObject), "get_maxLevel")]
    internal static class MaxLevel { static bool Prefix(UpgradeObject __instance, ref int __result) { if (!Plugin.Own(__instance)) return true; __result = Catalog.Find(__instance.reference.name).levels; return false; } }
    /// <summary>
    /// Sets the level field to 1, then hands off to whichever ability component is present; the
    /// game's own Attach is skipped.
    /// </summary>
    [HarmonyPatch(typeof(UpgradeObject), "Attach")]
    internal static class Attach { static bool Prefix(UpgradeObject __instance, Character target) { if (!Plugin.Own(__instance)) return true; Plugin.Set(__instance, "_level", 1); var r = __instance.GetComponent<Regeneration>(); if (r != null) r.Attach(target); else __instance.GetComponent<GiftAbility>().Attach(target); return false; } }
    [HarmonyPatch(typeof(UpgradeObject), "Detach")]
    internal static class Detach { static bool Prefix(UpgradeObject __instance) { if (!Plugin.Own(__instance)) return true; var r = __instance.GetComponent<Regeneration>(); if (r != null) r.Detach(); var g = __instance.GetComponent<GiftAbility>(); if (g != null) g.Detach(); return false; } }
    /// <summary>
    /// The level is clamped between 1 and the catalog's level count, so asking for 5 on a two-level
    /// ability gives 2. The ability is then refreshed so its bonus is rebuilt.
    /// </summary>
    [HarmonyPatch(typeof(UpgradeObject), "SetLevel")]
    internal static class SetLevel { static bool Prefix(UpgradeObject __instance, int level) { if (!Plugin.Own(__instance)) return true; Plugin.Set(__instance, "_level", UnityEngine.Mathf.Clamp(level, 1, Catalog.Find(__instance.reference.name).levels)); var r=__instance.GetComponent<Regeneration>(); if(r!=null)r.RefreshBonus(); var g=__instance.GetComponent<GiftAbility>(); if(g!=null)g.Refresh(); return false; } }
    [HarmonyPatch(typeof(UpgradeObject), "LevelUp")]
    internal static class LevelUp { static bool Prefix(UpgradeObject __instance) { if (!Plugin.Own(__instance)) return true; __instance.SetLevel(__instance.level + 1); return false; } }
    [HarmonyPatch(typeof(UpgradeObject), "GetCurrentAbility")]
    internal static class CurrentAbility { static bool Prefix(UpgradeObject __instance, ref UpgradeAbility __result) { if (!Plugin.Own(__instance)) return true; __result = __instance.GetComponent<UpgradeAbility>(); return false; } }
    [HarmonyPatch(typeof(Shield), "Consume")]
    internal static class ShieldDamage
    {
        /// <summary>
        /// The shield amount before Consume is passed to the postfix through Harmony's __state.
        /// </summary>
        static void Prefix(Shield __instance, out double __state) { __state = __instance.amount; }
        static void Postfix(Shield __instance, double __state)
        {
            Regeneration r;
            if (Regeneration.Owners.TryGetValue(__instance, out r)) r.Lost(__state, __instance.amount);
        }
    }
    public sealed class RunHud : MonoBehaviour
    {
        Font font;
        bool details;
        void Update() { if (Input.GetKeyDown(KeyCode.F5)) details = !details; }
        void OnGUI()
        {
            // Draws nothing unless an EffectHost with a living owner is present on the same
            // object. F5 switches the details panel on and off.
            var host=GetComponent<EffectHost>();
            if(host==null||host.owner==null||host.owner.health.dead)return;
            if(font==null)font=Font.CreateDynamicFontFromOSFont("Malgun Gothic",18);
            // The font size grows with screen height and never goes below 16; on a 1080-pixel
            // screen it is 1080/55, which rounds down to 19.
            var style=new GUIStyle(GUI.skin.label){font=font,fontSize=Math.Max(16,Screen.height/55),wordWrap=true};
            // The boxes start at 35% of the screen width and are 30% of it wide.
            float left=Screen.width*.35f,y=10f,width=Screen.width*.3f;
            if(host.Has(Gift.Fission))
            {
                // The remaining time is divided by the Fission power, with a floor of 0.01 to
                // avoid dividing by zero, and rounded up. For example, 90 at power 1.5 gives 60,
                // which shows as 01:00 in yellow; anything under 60 is shown in red.
                int seconds=(int)Math.Ceiling(host.fissionTime/Math.Max(.01,host.Power(Gift.Fission)));
                style.normal.textColor=seconds<60?Color.red:Color.yellow;
                GUI.Box(new Rect(left,y,width,34),"");
                GUI.Label(new Rect(left+8,y,width-16,34),string.Format("핵분열  {0:00}:{1:00}",seconds/60,seconds%60),style); y+=38;
            }
            if(!details)return;
            string text=host.ActiveSummary(); if(text.Length==0)return;
            // The box height fits the wrapped summary text plus 18 pixels of padding, and the
            // label sits 8 pixels inside the box.
            style.normal.textColor=Color.white; float height=style.CalcHeight(new GUIContent(text),width-16)+18;
            GUI.Box(new Rect(left,y,width,height),""); GUI.Label(new Rect(left+8,y+8,width-16,height-16),text,style);
        }
    }
    /// <summary>
    /// Adds ShopPages to a container at most once, and runs Initialize again each time the
    /// container rebuilds its elements.
    /// </summary>
    [HarmonyPatch(typeof(UpgradableContainer), "CreateElements")]
    internal static class ShopPagingHook { static void Postfix(UpgradableContainer __instance) { var pages = __instance.GetComponent<ShopPages>(); if(pages==null) pages=__instance.gameObject.AddComponent<ShopPages>(); pages.Initialize(__instance); } }
    /// <summary>
    /// When paging is active, the first focus goes to the first element of the current page instead
    /// of the game's default.
    /// </summary>
    [HarmonyPatch(typeof(UpgradableContainer), "GetDefaultFocusTarget")]
    internal static class PageFocusHook { static bool Prefix(UpgradableContainer __instance, ref UpgradeElement __result) { var pages=__instance.GetComponent<ShopPages>(); if(pages==null)return true; __result=pages.First(); return false; } }
    /// <summary>
    /// Gives back a new list with null references and disabled ability names removed, which leaves
    /// the list the game passed in unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Characters.Gear.Upgrades.UpgradeManager), "GetList")]
    internal static class DisabledAbilityListHook { static void Postfix(ref List<Characters.Gear.Upgrades.UpgradeResource.Reference> __result) { if (__result != null) __result = __result.Where(r => r != null && !AbilityAvailability.DisabledId(r.name)).ToList(); } }
}
