/*
 * Checks that the plug-in's catalogue abilities live inside the game's own systems: the upgrade
 * resource's references, the player's inventory slots, the shop singleton and its panel, and the
 * save. The helpers at the top read these from the game. Slots keeps empty slots as empty strings
 * so positions can be compared, while Held drops them. The tests share one player, so each sets
 * the slots first with World.Hold or EmptyWithMoney, and most end with World.Hold(). Tests that
 * add references or save data take them out again.
 */
using System.Collections.Generic;
using System.Linq;
using Characters.Gear.Upgrades;
using Characters.Player;
using Data.GameData;
using UnityEngine;
using Xunit;

namespace FanDarkAbilities.Tests
{
    // Jobs 2 to 8: the catalogue in the game's resources, its texts, its upgrade objects, saved abilities, the shop's
    // list, paging and the wyvern slots, met through the game's own resources, inventory, shop and save.
    public class Jobs02to08Tests
    {
        /// <summary>
        /// Single also fails when a name is missing or registered twice, so every lookup doubles as
        /// a uniqueness check.
        /// </summary>
        static UpgradeResource.Reference Ref(string name) => UpgradeResource.instance.upgradeReferences.Single(r => r.name == name);
        static UpgradeInventory Inventory => World.Player.playerComponents.inventory.upgrade;
        static UpgradeShop Shop => Singletons.Singleton<UpgradeShop>.Instance;
        static string[] Slots() => Inventory.upgrades.Select(u => u == null ? "" : u.reference.name).ToArray();
        static string[] Held() => Slots().Where(n => n.Length > 0).ToArray();

        // Empties the slots and gives the player enough heart quartz for a few purchases.
        static void EmptyWithMoney() { World.Hold(); Currency.heartQuartz.balance = 100; }

        // Job 2 and the twice-run Initialize.
        [Fact]
        public void CatalogueRegistersAllReferencesOnceWithIcons()
        {
            var _ = World.Player;
            var references = UpgradeResource.instance.upgradeReferences;
            var count = references.Count;
            // A second Initialize must not add the references again, so the count stays as before.
            UpgradeResource.instance.Initialize();
            Assert.Equal(count, references.Count);
            var own = references.Where(r => Catalog.Find(r.name) != null).ToList();
            Assert.Equal(57, own.Count);
            Assert.Equal(57, own.Select(r => r.name).Distinct().Count());
            foreach (var r in own)
            {
                var gift = (int)Catalog.Find(r.name).gift;
                Assert.Equal(32, r.icon.texture.width); Assert.Equal(32, r.icon.texture.height);
                // Gift numbers from 27 up are Darkness upgrades and lower ones are Generic. The
                // shop order is the gift number minus 100, so gift 0 gets -100 and gift 27 gets
                // -73.
                Assert.Equal(gift >= 27 ? UpgradeObject.Type.Darkness : UpgradeObject.Type.Generic, r.type);
                Assert.Equal(-100 + gift, r.orderInShop);
                Assert.Equal(r.name == "FanWyvernReserve", r.needUnlock);
            }
            // FanBigBang's three prices match its three levels in the level test, and
            // FanRegeneration's two prices match its maxLevel of 2.
            Assert.Equal(new[] { 1, 1, 1 }, Ref("FanBigBang").prices);
            Assert.Equal(new[] { 2, 2 }, Ref("FanRegeneration").prices);
            Assert.Equal(new[] { 3 }, Ref("FanVampire").prices);
            Assert.False(Ref("FanFission").removable);
        }

        // Job 3: catalogue texts on catalogue references, the game's texts on its own.
        [Fact]
        public void TextsComeFromCatalogueAndGameKeepsItsOwn()
        {
            var host = World.Hold();
            var vampire = Ref("FanVampire");
            Assert.Equal(Catalog.Find("FanVampire").title, vampire.displayName);
            Assert.Equal(Catalog.Find("FanVampire").description, vampire.description);
            Assert.NotEqual("", vampire.flavor);
            var design = FateDesign.For(host);
            // Fate's description is the catalogue text, a blank line, then the title and text of
            // the design that FateDesign picks for the host returned by World.Hold.
            Assert.Equal(Catalog.Find("FanFate").description + "\n\n" + design.title + "\n" + design.description, Ref("FanFate").description);
            var fury = Ref("Fury");
            // The game's own Fury keeps its own texts and gets an empty flavour.
            Assert.Equal("Fury", fury.displayName);
            Assert.Equal("AttackDamage +10%p per level", fury.description);
            Assert.Equal("", fury.flavor);
        }

        // Job 4: bought in the shop, a catalogue reference builds its own object; the game's reference its own.
        [Fact]
        public void ShopBuildsLevelsAndRemovesUpgradeObjects()
        {
            EmptyWithMoney();
            var regeneration = Ref("FanRegeneration");
            Assert.True(Shop.TryUpgrade(regeneration));
            var obj = Inventory.Find(regeneration);
            Assert.IsType<Regeneration>(obj.GetCurrentAbility());
            Assert.Equal((1, 2, true), (obj.level, obj.maxLevel, obj.removable));
            // The private _prices field is read through Harmony's Traverse to show the object was
            // built with the reference's prices.
            Assert.Equal(regeneration.prices, HarmonyLib.Traverse.Create(obj).Field("_prices").GetValue<int[]>());
            Assert.True(Shop.TryLevelUp(regeneration));
            Assert.Equal(2, regeneration.GetCurrentLevel());
            Assert.False(Shop.TryLevelUp(regeneration));
            // Two purchases at price 2 each: 100 - 2 - 2 = 96. The refused third level costs
            // nothing.
            Assert.Equal(100 - 4, Currency.heartQuartz.balance);

            Assert.True(Shop.TryUpgrade(Ref("FanHarmony")));
            var harmony = Inventory.Find(Ref("FanHarmony"));
            Assert.IsType<GiftAbility>(harmony.GetCurrentAbility());
            Assert.Equal(UpgradeObject.Type.Generic, HarmonyLib.Traverse.Create(harmony).Field("_type").GetValue<UpgradeObject.Type>());
            // The gift's effect level follows the shop level: 1 after buying and 2 after the
            // level-up. Removal clears it.
            Assert.Equal(1, World.Effects.Level(Gift.Harmony));
            Assert.True(Shop.TryLevelUp(Ref("FanHarmony")));
            Assert.Equal(2, World.Effects.Level(Gift.Harmony));
            Assert.True(Shop.TryRemoveUpgradeObjet(Ref("FanHarmony")));
            Assert.False(World.Effects.Has(Gift.Harmony));

            var attack = World.Player.stat.GetPercentPoint(Characters.Stat.Kind.AttackDamage);
            Assert.True(Shop.TryUpgrade(Ref("Fury")));
            // Stats are recomputed before reading. The game's Fury at level 1 adds 0.1 percent
            // points of attack damage, compared to six decimal places.
            World.Player.stat.Update();
            Assert.Equal((3, "StatUpgradeAbility"), (Inventory.Find(Ref("Fury")).maxLevel, Inventory.Find(Ref("Fury")).GetCurrentAbility().GetType().Name));
            Assert.Equal(.1, World.Player.stat.GetPercentPoint(Characters.Stat.Kind.AttackDamage) - attack, 6);
            // Empties the slots so the next test starts clean.
            World.Hold();
        }

        // The level rules of catalogue objects: Attach starts at 1, SetLevel clamps into 1..levels, LevelUp stops there.
        [Fact]
        public void CatalogueLevelsClampIntoCatalogueRange()
        {
            World.Hold();
            var obj = Ref("FanBigBang").Instantiate();
            // The level set before Attach does not survive it, because Attach starts the object at
            // 1.
            obj.SetLevel(3);
            obj.Attach(World.Player);
            Assert.Equal(1, obj.level);
            // FanBigBang has three levels: 9 clamps to 3, a LevelUp at the top stays at 3, 0
            // clamps to 1, and a LevelUp from there gives 2.
            obj.SetLevel(9); Assert.Equal(3, obj.level);
            obj.LevelUp(); Assert.Equal(3, obj.level);
            obj.SetLevel(0); Assert.Equal(1, obj.level);
            obj.LevelUp(); Assert.Equal(2, obj.level);
            var single = Ref("FanDeadweight").Instantiate();
            // A single-level ability stays at 1 whatever level is asked.
            single.SetLevel(4); Assert.Equal(1, single.level);
            obj.Detach();
            // The stub's Object.Destroy only queues objects for the end of a frame, hence the
            // FlushDestroyed call right after.
            Object.Destroy(obj.gameObject); Object.Destroy(single.gameObject); Engine.FlushDestroyed();
        }

        // Job 5: the game's restore finds saved catalogue abilities by name and puts them back at their levels.
        [Fact]
        public void SavedAbilitiesComeBackAtTheirLevels()
        {
            World.HoldAt((Gift.Regeneration, 2), (Gift.Harmony, 3), (Gift.Deadweight, 1));
            var levels = Services.Service.Instance.levelManager;
            // Saves three abilities at levels 2, 3 and 1. The slots are then emptied and the save
            // file reloaded before the level manager loads it, so the abilities can only come back
            // from the save.
            levels.Save();
            World.Hold();
            Data.SaveFile.Reload();
            levels.Load();
            Assert.Equal(new[] { "FanRegeneration", "FanHarmony", "FanDeadweight" }, Held());
            Assert.Equal(new[] { 2, 3, 1 }, Inventory.upgrades.Where(u => u != null).Select(u => u.level));
            // The effect level is checked only after one frame at 1/60 s has run.
            Host.Program.Run(1f / 60);
            Assert.Equal(3, World.Effects.Level(Gift.Harmony));
            // Empties the slots and saves again, so later loads do not bring these abilities back.
            World.Hold(); levels.Save();
        }

        // Job 6: the switched-off abilities are not in the shop's list and cannot be bought.
        [Fact]
        public void SwitchedOffAbilitiesAreNotListedOrSold()
        {
            EmptyWithMoney();
            Shop.LoadCusredLineUp();
            var names = Shop.lineUp.Select(r => r.name).ToList();
            Assert.Contains("FanVampire", names);
            Assert.DoesNotContain("FanFate", names);
            Assert.DoesNotContain("FanDestiny", names);
            Assert.False(Shop.TryUpgrade(Ref("FanFate")));
            Assert.False(Shop.CheckPurchasable(Ref("FanDestiny")));
            // Neither refusal fills a slot or spends anything, so the balance stays at 100.
            Assert.Empty(Held());
            Assert.Equal(100, Currency.heartQuartz.balance);
        }

        /// <summary>
        /// Only ability elements whose GameObject is active, which is the page on show.
        /// </summary>
        static UI.Upgrades.UpgradeElement[] Shown(UI.Upgrades.Panel panel) =>
            panel.container.currentElements.Where(e => e.reference.type == UpgradeObject.Type.Ability && e.gameObject.activeSelf).ToArray();

        // Job 7: with the game's own abilities beside the catalogue's, the shop shows them 27 at a time.
        [Fact]
        public void ShopPagesAbilitiesWithKeysAndButtons()
        {
            World.Hold();
            var references = UpgradeResource.instance.upgradeReferences;
            // Adds 52 extra abilities with shop orders from 10 up. With the other ability
            // references there are 56 elements, giving pages of 27, 27 and 2, hence the 1 / 3
            // label.
            var extra = Enumerable.Range(0, 52).Select(i => new UpgradeResource.Reference
            { name = "Extra" + i, prices = new[] { 1 }, type = UpgradeObject.Type.Ability, orderInShop = 10 + i }).ToList();
            references.AddRange(extra);
            var panel = Scenes.Scene<Scenes.GameBase>.instance.uiManager.upgradeShop;
            var errors = Engine.Exceptions.Count;
            try
            {
                Shop.LoadCusredLineUp();
                panel.Open();
                var abilities = panel.container.currentElements.Where(e => e.reference.type == UpgradeObject.Type.Ability).ToArray();
                Assert.Equal(56, abilities.Length);
                Assert.Equal(abilities.Take(27), Shown(panel));
                // Nine columns, so a page of 27 is three full rows.
                Assert.Equal(9, panel.container.GetComponent<UnityEngine.UI.GridLayoutGroup>().constraintCount);
                Assert.Same(abilities[0].selectable, panel.focused);
                // FanVampire is not an Ability-type reference, so paging never hides it.
                Assert.Contains(panel.container.currentElements, e => e.reference.name == "FanVampire" && e.gameObject.activeSelf);
                Host.Program.Run(1f / 60);
                Assert.Contains("1 / 3  [PgUp / PgDn]", Engine.LastLabels);

                // PageUp on the first page wraps to the last page, which holds elements 54 and 55,
                // and focus moves to the first of them. PageDown wraps back to the first page.
                World.Press(KeyCode.PageUp, 1f / 60);
                Assert.Equal(abilities.Skip(54), Shown(panel));
                Assert.Same(abilities[54].selectable, panel.focused);
                World.Press(KeyCode.PageDown, 1f / 60);
                Assert.Equal(abilities.Take(27), Shown(panel));
                // The ▶ and ◀ buttons each step one page, and one frame runs after each click
                // before the page is read.
                Engine.ClickButton("▶"); Host.Program.Run(1f / 60);
                Assert.Equal(abilities.Skip(27).Take(27), Shown(panel));
                Assert.Same(abilities[27].selectable, panel.focused);
                Engine.ClickButton("◀"); Host.Program.Run(1f / 60);
                Assert.Equal(abilities.Take(27), Shown(panel));
                // No exception may have been reported while paging.
                Assert.Equal(errors, Engine.Exceptions.Count);
            }
            finally
            {
                panel.Close();
                // The extras are taken out and the line-up reloaded even when an assertion fails,
                // so other tests see the shop without them.
                foreach (var r in extra) references.Remove(r);
                Shop.LoadCusredLineUp();
            }
        }

        // Job 8: buying the wyvern fills two slots; removing its second slot removes both and closes the gap.
        [Fact]
        public void WyvernTakesTwoSlotsAndLeavesTogether()
        {
            EmptyWithMoney();
            Assert.True(Shop.TryUpgrade(Ref("FanVampire")));
            Assert.True(Shop.TryUpgrade(Ref("FanWyvern")));
            Assert.True(Shop.TryUpgrade(Ref("FanHarmony")));
            // The wyvern fills two neighbouring slots, itself and FanWyvernReserve, at the point
            // where it was bought.
            Assert.Equal(new[] { "FanVampire", "FanWyvern", "FanWyvernReserve", "FanHarmony" }, Held());
            Assert.True(Shop.TryRemoveUpgradeObjet(Ref("FanWyvernReserve")));
            Engine.FlushDestroyed();
            // Removing the reserve takes the wyvern too, and the later abilities move up:
            // FanHarmony goes from the fourth slot to the second.
            Assert.Equal(new[] { "FanVampire", "FanHarmony", "", "" }, Slots().Take(4));
            Assert.False(World.Effects.Has(Gift.Wyvern));
            World.Hold();
        }

        // The refusals around the wyvern: one empty slot is not enough, removing the wyvern itself takes its second
        // slot along, and abilities that must stay refuse removal.
        [Fact]
        public void WyvernAndFixedAbilitiesRefuseWhereTheyMust()
        {
            // Eight abilities held leave one empty slot, which is enough for FanBigBang but not
            // for the two-slot wyvern.
            World.Hold(Gift.Vampire, Gift.Harmony, Gift.Defense, Gift.Panacea, Gift.Enchant, Gift.Scarecrow, Gift.Brawler, Gift.Judgment);
            Currency.heartQuartz.balance = 100;
            Assert.True(Shop.CheckPurchasable(Ref("FanBigBang")));
            Assert.False(Shop.TryUpgrade(Ref("FanWyvern")));
            Assert.DoesNotContain("FanWyvern", Held());

            EmptyWithMoney();
            Assert.True(Shop.TryUpgrade(Ref("FanWyvern")));
            // Removing the wyvern itself also removes its reserve, leaving no slot filled.
            Assert.True(Shop.TryRemoveUpgradeObjet(Ref("FanWyvern")));
            Assert.Empty(Held());

            World.Hold(Gift.Fission, Gift.Genetic);
            // FanFission and FanGenetic refuse removal and stay in their slots.
            Assert.False(Shop.TryRemoveUpgradeObjet(Ref("FanFission")));
            Assert.False(Shop.TryRemoveUpgradeObjet(Ref("FanGenetic")));
            Assert.Equal(new[] { "FanFission", "FanGenetic" }, Held());
            World.Hold();
        }
    }
}
