/*
 * Checks the plug-in's gifts against the one shared game world. Each test first records what it
 * will change, such as currency balances, weapon rarity, bans or save fields. It then equips gifts
 * with World.Hold, advances time with Host.Program.Run and asserts on stats, inventory, chests and
 * saves. Its finally block puts the recorded state back and calls World.Hold() with no gifts to
 * strip them. The helpers make enemies, look up upgrade references, and register or unregister
 * item references, so every test can reuse the same player and singletons. The tests must
 * therefore not run in parallel.
 */
using System;
using System.Linq;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Weapons;
using Data.GameData;
using GameResources;
using UnityEngine;
using Xunit;

namespace FanDarkAbilities.Tests
{
    // Jobs 19 to 25 (currency, omen chests, sacrifices, Humility, world rules, run state, HUD) and the rules they rest on.
    public class Jobs19to25Tests
    {
        /// <summary>
        /// Reading Player goes through World.Player, which starts the host the first time it is
        /// read, so any helper here may trigger that start.
        /// </summary>
        static Character Player => World.Player;
        static Characters.Player.PlayerInventory Inventory => Player.playerComponents.inventory;
        /// <summary>
        /// This is the final computed physical attack. Most tests compare it before and after a
        /// gift rather than against a fixed value.
        /// </summary>
        static double Attack => Player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage);

        /// <summary>
        /// The enemy starts at 100 health, which Job22's damage sum relies on. With dark set it
        /// carries a DarkEnemy component, whose enabled flag Job23 inspects.
        /// </summary>
        static Character Enemy(string name, bool dark = false)
        {
            var enemy = Character.Create(name, Character.Type.Enemy, 100, new Vector3(2, 0, 0));
            if (dark) enemy.gameObject.AddComponent<Characters.Abilities.Darks.DarkEnemy>();
            return enemy;
        }

        /// <summary>
        /// Single throws when no reference, or more than one, has the name, so a misspelled upgrade
        /// id fails the test at once.
        /// </summary>
        static Characters.Gear.Upgrades.UpgradeResource.Reference Upgrade(string name) =>
            Characters.Gear.Upgrades.UpgradeResource.instance.upgradeReferences.Single(r => r.name == name);

        /// <summary>
        /// The reference is Rare and is added to GearResource so that item draws and ban checks can
        /// see it. Pass it to Clean afterwards or it stays registered for later tests.
        /// </summary>
        static ItemReference Reference(string name, GearReference.Tag tag = GearReference.Tag.None)
        {
            var reference = new ItemReference { name = name, rarity = Rarity.Rare, gearTag = tag };
            GearResource.instance.items.Add(reference);
            return reference;
        }

        // Destroys what a test made and takes its references out of the game's resources.
        static void Clean(params object[] made)
        {
            // A reference is taken out of the item list and its name out of the bans. A component
            // has its whole GameObject destroyed. Any other object is ignored.
            foreach (var o in made)
                if (o is GearReference r) { GearResource.instance.items.Remove(r as ItemReference); WorldRules.Banned.Remove(r.name); }
                else if (o is Component c && c != null) UnityEngine.Object.Destroy(c.gameObject);
            // Unity's Object.Destroy takes effect later, so the flush runs here to have the
            // objects gone before the caller's next assertion.
            Engine.FlushDestroyed();
        }

        // Puts the item in a free item slot, as a chest does, and gives back its slot.
        static int Equip(Item item)
        {
            // Asserting the equip makes a full item inventory fail the test here. Without it,
            // IndexOf would quietly return -1 and the slot passed on would be wrong.
            Assert.True(Inventory.item.TryEquip(item));
            return Inventory.item.items.IndexOf(item);
        }

        /// <summary>
        /// The tuple order is gold, dark quartz, heart quartz, bone, matching the names Restore
        /// destructures.
        /// </summary>
        static (int, int, int, int) Balances() => (Currency.gold.balance, Currency.darkQuartz.balance, Currency.heartQuartz.balance, Currency.bone.balance);
        static void Restore((int gold, int dark, int heart, int bone) b)
        {
            // Restore assigns balances directly, so it undoes both earnings and spending without
            // going through Earn.
            Currency.gold.balance = b.gold; Currency.darkQuartz.balance = b.dark; Currency.heartQuartz.balance = b.heart; Currency.bone.balance = b.bone;
        }

        // Job 19: Secular scales what the game earns; Void discards pay nothing, ban the item and raise attack; Spider
        // raises the bone price of awakening and counts each awakening.
        [Fact]
        public void Job19_CurrencyEarnDiscardAndAwakening()
        {
            var balances = Balances();
            var ring = Reference("Ring");
            // The weapon and its rarity are kept because the awakening below changes the rarity,
            // which the finally block resets.
            var weapon = Inventory.weapon.current;
            var rarity = weapon.rarity;
            var reward = new GameObject("Gold reward").AddComponent<MapReward>();
            try
            {
                // Under Secular, a 100-gold reward lands as +200, 10 dark quartz as +20 and 10
                // bone as +5. That is gold and dark quartz doubled and bone halved.
                World.Hold(Gift.Secular);
                reward.gold = 100;
                // The baselines are read after Hold, since Hold itself runs a frame.
                int gold = Currency.gold.balance, dark = Currency.darkQuartz.balance, bone = Currency.bone.balance;
                Assert.True(reward.Activate());
                Currency.darkQuartz.Earn(10); Currency.bone.Earn(10);
                Assert.Equal((gold + 200, dark + 20, bone + 5), (Currency.gold.balance, Currency.darkQuartz.balance, Currency.bone.balance));

                // h is the shared effect host. Its counters are reset to zero before the test ends
                // so later tests start clean.
                var h = World.Hold(Gift.Void);
                double attack = Attack;
                gold = Currency.gold.balance;
                // The item is equipped and then discarded from the slot it landed in. Under Void,
                // gold must not change, the base name is banned and attack rises by 0.1.
                Assert.True(Inventory.item.Discard(Equip(Item.Create("Ring"))));
                // One frame lets the plug-in apply the discard's effects before the checks.
                Host.Program.Run(.1f);
                Assert.Equal(gold, Currency.gold.balance);
                Assert.False(ring.available);
                Assert.Equal(attack + .1, Attack, 6);
                h.destroyed = 0;

                h = World.Hold(Gift.Spider);
                attack = Attack;
                // Under Spider, awakening a weapon of this rarity costs 18 bones. The balance is
                // set to exactly 18 so a successful upgrade leaves 0.
                Assert.Equal(18, Settings.instance.bonesToUpgrade[rarity]);
                Currency.bone.balance = 18;
                Assert.True(Inventory.weapon.UpgradeCurrentWeapon());
                Host.Program.Run(.1f);
                Assert.Equal(0, Currency.bone.balance);
                Assert.Equal(1, h.awakenings);
                // One awakening raises attack by 0.8 and bumps h.awakenings to 1.
                Assert.Equal(attack + .8, Attack, 6);
                h.awakenings = 0;
            }
            finally { weapon.rarity = rarity; Restore(balances); Clean(ring, reward); World.Hold(); }
        }

        // Void's ban rule: an instantiated item's "(Clone)" is dropped from the banned name; a discard of an empty slot bans
        // nothing and leaves gold flowing; banned items are hidden only while Void is held.
        [Fact]
        public void VoidBansBaseNamesOfRealDiscardsOnly()
        {
            var balances = Balances();
            var ring = Reference("Ring");
            // The prefab is made once; Instantiate below gives the copy the "(Clone)" suffix Unity
            // adds to instantiated names.
            var prefab = Item.Create("Ring");
            try
            {
                var h = World.Hold(Gift.Void);
                // IndexOf(null) picks the first empty item slot. The ban count is recorded to
                // prove the empty discard adds nothing.
                int empty = Inventory.item.items.IndexOf(null), bans = WorldRules.Banned.Count;
                // Discarding an empty slot reports false.
                Assert.False(Inventory.item.Discard(empty));
                int gold = Currency.gold.balance;
                // Void withholds pay only from discards, so ordinary earning still credits the
                // full 5 gold.
                Currency.gold.Earn(5);
                Assert.Equal(gold + 5, Currency.gold.balance);
                Assert.Equal(bans, WorldRules.Banned.Count);

                // The discarded copy is named "Ring(Clone)". Only "Ring" must end up banned, so
                // the plain reference is the one hidden.
                Assert.True(Inventory.item.Discard(Equip(UnityEngine.Object.Instantiate(prefab))));
                Assert.Contains("Ring", WorldRules.Banned);
                Assert.DoesNotContain("Ring(Clone)", WorldRules.Banned);
                Assert.False(ring.available);
                // Dropping every gift makes the reference available again while its name is still
                // in the ban set, because bans only act while Void is held.
                World.Hold();
                Assert.True(ring.available);
                h.destroyed = 0;
            }
            finally { WorldRules.Banned.Remove("Ring(Clone)"); Restore(balances); Clean(ring, prefab); World.Hold(); }
        }

        // Job 20: with DeadChest, reward chests count as hardmode and about two in three open empty; chest loads draw
        // omen items (never a banned one) and take the omen art of their rarity; a hardmode chest always turns omen.
        [Fact]
        public void Job20_OmenChests()
        {
            var plain = Reference("Plain");
            // This omen-tagged reference is banned at once, leaving the other omen reference as
            // the only one a chest may draw. That is why the draws below must be the very same
            // object.
            var banned = Reference("Banned omen", GearReference.Tag.Omen);
            var omen = Reference("Omen", GearReference.Tag.Omen);
            WorldRules.Banned.Add(banned.name);
            try
            {
                World.Hold(Gift.DeadChest);
                // A fixed seed makes the 60-chest empty count repeatable. Two in three of 60 is
                // 40, and the test accepts 30 to 50.
                UnityEngine.Random.InitState(20);
                int empty = 0;
                for (int i = 0; i < 60; i++)
                {
                    var reward = new GameObject("Chest reward").AddComponent<MapReward>();
                    reward.type = MapReward.Type.Chest;
                    // Under DeadChest every reward chest counts as hardmode.
                    Assert.True(reward.isHardmodeItem);
                    // A false result means the chest opened empty, yet the reward still ends up
                    // activated.
                    if (!reward.Activate()) empty++;
                    Assert.True(reward.activated);
                    Clean(reward);
                }
                Assert.InRange(empty, 30, 50);

                for (int i = 0; i < 10; i++)
                {
                    var chest = new GameObject("Chest").AddComponent<Level.Chest>();
                    // A Rare chest loads the omen reference and swaps in the omen animator named
                    // for its rarity.
                    chest.Initialize(Rarity.Rare);
                    Assert.Same(omen, chest.item);
                    Assert.Equal("RareOmenChest", chest.animator.runtimeAnimatorController.name);
                    Clean(chest);
                }
                var hard = new GameObject("Hardmode chest").AddComponent<Level.HardmodeChest>();
                // With omenChance at zero the chest still turns omen, showing hardmode chests do
                // so regardless of the chance.
                hard.omenChance = 0;
                hard.Initialize(Rarity.Legendary);
                Assert.True(hard.isOmenChest);
                Assert.Same(omen, hard.item);
                Assert.Equal("LegendaryOmenChest", hard.animator.runtimeAnimatorController.name);
                Clean(hard);
                // A direct draw from the gear manager is not forced to omen. With this seed it
                // returns the untagged reference.
                Assert.Same(plain, Services.Service.Instance.gearManager.GetItemToTake(new System.Random(1), Rarity.Rare));
            }
            finally { Clean(plain, banned, omen); World.Hold(); }
        }

        // Job 21: with RedCrown, a rescue or a broken cage sacrifices the captive instead of freeing it, at most 6 times.
        [Fact]
        public void Job21_SacrificesCappedAtSix()
        {
            var h = World.Hold(Gift.RedCrown);
            double attack = Attack;
            // The engine's exception count is recorded so sacrifices are shown not to throw, even
            // past the cap.
            int errors = Engine.Exceptions.Count;
            try
            {
                void Rescue()
                {
                    // A rescue under RedCrown destroys the prisoner within a frame and never marks
                    // it rescued.
                    var npc = new GameObject("Prisoner").AddComponent<Level.Npc.RescuableNpc>();
                    npc.Rescue();
                    Host.Program.Run(.1f);
                    Assert.True(npc == null);
                    Assert.False(npc.rescued);
                }
                void BreakCage()
                {
                    // A field captive is locked in a destructible cage. A Target wraps the cage so
                    // that a 10-damage physical melee hit from the player can break it.
                    var captive = new GameObject("Captive").AddComponent<Level.Npc.FieldNpcs.FieldNpc>();
                    var cage = new GameObject("Cage").AddComponent<Level.DestructibleObject>();
                    captive.Lock(cage);
                    var target = cage.gameObject.AddComponent<Target>();
                    target.damageable = cage;
                    var hit = Player.stat.GetDamage(10, cage.transform.position, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic, "test");
                    Assert.True(Player.Attack(target, ref hit));
                    Host.Program.Run(.1f);
                    Assert.True(captive == null);
                    Assert.False(captive.freed);
                }
                Rescue();
                Assert.Equal(1, h.sacrifices);
                BreakCage();
                Assert.Equal(2, h.sacrifices);
                // Five more rescues would take the count from 2 to 7, but it stops at 6. The cage
                // break after that also leaves it at 6.
                for (int i = 0; i < 5; i++) Rescue();
                Assert.Equal(6, h.sacrifices);
                BreakCage();
                Assert.Equal(6, h.sacrifices);
                // Each of the six sacrifices adds 0.66 attack, 3.96 in all.
                Assert.Equal(attack + 6 * .66, Attack, 6);
                Assert.Equal(errors, Engine.Exceptions.Count);
            }
            finally { h.sacrifices = 0; World.Hold(); }
        }

        // Job 22: with Humility, item stats shrink by 30% and inscription stats double for each stat update, the stored
        // values coming back afterwards; an inscription's hit is doubled before the item damage cut.
        [Fact]
        public void Job22_HumilityItemsShrinkInscriptionsGrow()
        {
            var balances = Balances();
            // The item and the inscription each grant one percent point, physical and magic
            // respectively.
            var item = Item.Create("Charm", new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, 1));
            var inscription = Inventory.synergy.Add("Arms", new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, 1));
            var enemy = Enemy("Dummy");
            try
            {
                Assert.True(Inventory.item.TryEquip(item));
                World.Hold(Gift.Humility);
                Assert.Equal(1.7, Attack, 6);
                Assert.Equal(3.0, Player.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
                Assert.True(inscription.Strike(enemy, 10));
                // The 10-damage strike scales by magic 3.0, is doubled to 60, then cut by 30% to
                // 42, so the 100-health enemy is left with 58.
                Assert.Equal(100 - 10 * 3.0 * 2 * .7, enemy.health.currentHealth, 6);

                World.Hold();
                // Once Humility is gone the stored values come back, so both stats return to 1 + 1
                // = 2.0.
                Assert.Equal(2.0, Attack, 6);
                Assert.Equal(2.0, Player.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
            }
            finally { Inventory.item.Discard(Inventory.item.items.IndexOf(item)); Restore(balances); Clean(inscription, enemy); Player.stat.Update(); }
        }

        // Job 23: TimeExchange slows enemies until it is lost; BlackHeart makes one dark enemy a room through the level's
        // selector; WyvernHead and WyvernTail, bought after two shop removals, fuse into Wyvern and one reserve.
        [Fact]
        public void Job23_WorldRules()
        {
            var first = Enemy("Ghoul", true);
            var second = Enemy("Imp", true);
            // The level manager is kept to load a new map, which checks that the dark pick repeats
            // per room.
            var levels = Services.Service.Instance.levelManager;
            var balances = Balances();
            try
            {
                World.Hold(Gift.TimeExchange, Gift.BlackHeart);
                Host.Program.Run(.6f);
                // TimeExchange sets each enemy's master time scale to 0.6.
                Assert.Equal(.6f, first.chronometer.master.timeScale, 4);
                // BlackHeart leaves exactly one of the two dark enemies active.
                Assert.Single(new[] { first, second }, e => e.GetComponent<Characters.Abilities.Darks.DarkEnemy>().enabled);
                Host.Program.Run(.6f);
                // A second run keeps exactly one active, so the pick is not redone every frame.
                Assert.Single(new[] { first, second }, e => e.GetComponent<Characters.Abilities.Darks.DarkEnemy>().enabled);
                Clean(first, second);
                // A new map with fresh enemies must again get exactly one dark enemy.
                levels.LoadMap();
                (first, second) = (Enemy("Ghoul", true), Enemy("Imp", true));
                Host.Program.Run(.6f);
                Assert.Single(new[] { first, second }, e => e.GetComponent<Characters.Abilities.Darks.DarkEnemy>().enabled);

                World.Hold();
                // Heart quartz is topped up so the four purchases below can be paid for.
                Currency.heartQuartz.balance = 100;
                var shop = Singletons.Singleton<Characters.Gear.Upgrades.UpgradeShop>.Instance;
                // Fury and Vitality are bought only so they can be removed. Those two removals
                // precede the tail purchase.
                Assert.True(shop.TryUpgrade(Upgrade("Fury")) && shop.TryUpgrade(Upgrade("Vitality")) && shop.TryUpgrade(Upgrade("FanWyvernHead")));
                Assert.True(shop.TryRemoveUpgradeObjet(Upgrade("Fury")) && shop.TryRemoveUpgradeObjet(Upgrade("Vitality")));
                Assert.True(shop.TryUpgrade(Upgrade("FanWyvernTail")));
                Host.Program.Run(.6f);
                // TimeExchange was lost at the Hold() above, so enemy time runs at 1 again.
                Assert.Equal(1f, first.chronometer.master.timeScale);
                // Names are sorted and empty slots skipped, so the comparison ignores slot order.
                var names = Inventory.upgrade.upgrades.Where(u => u != null).Select(u => u.reference.name).OrderBy(n => n).ToArray();
                Assert.Equal(new[] { Catalog.All[(int)Gift.Wyvern].id, "FanWyvernReserve" }, names);
                // Removing the fused Wyvern also clears the reserve, leaving every slot empty.
                Assert.True(shop.TryRemoveUpgradeObjet(Upgrade("FanWyvern")));
                Assert.All(Inventory.upgrade.upgrades, Assert.Null);
            }
            finally { Restore(balances); Clean(first, second); World.Hold(); }
        }

        // Doppelganger puts a copy of the held weapon in the other slot, keeping the weapon there aside, and puts that
        // very weapon back when the gift is lost.
        [Fact]
        public void DoppelgangerCopiesHeldWeaponAndRestoresTheOther()
        {
            var weapons = Inventory.weapon;
            var held = weapons.current;
            var other = weapons.next;
            try
            {
                World.Hold(Gift.Doppelganger);
                Host.Program.Run(.6f);
                Assert.Same(held, weapons.current);
                // The other slot now holds a new weapon named like the held one. The original is
                // kept but deactivated.
                Assert.NotSame(other, weapons.next);
                Assert.Equal(held.name, weapons.next.name);
                Assert.False(other.gameObject.activeSelf);

                World.Hold();
                Host.Program.Run(.6f);
                Assert.Same(held, weapons.current);
                Assert.Same(other, weapons.next);
                // Counting inactive children too, only two weapons remain, so the copy was
                // destroyed rather than left hidden.
                Assert.Equal(2, Player.GetComponentsInChildren<Weapon>(true).Length);
            }
            finally { World.Hold(); }
        }

        // Genetic copies each weapon's first skill into its second slot, and losing it puts the weapon's own second skill
        // back (among the owner's actions too) and destroys the copy.
        [Fact]
        public void GeneticCopiesFirstSkillAndReverts()
        {
            var weapon = Inventory.weapon.current;
            // ToArray snapshots the skills so the later comparison is against the originals, not
            // the live list.
            var own = weapon.currentSkills.ToArray();
            try
            {
                World.Hold(Gift.Genetic);
                Host.Program.Run(.6f);
                Assert.Equal("FanGeneticSkill", weapon.currentSkills[1].name);
                // The copy in the second slot takes the first skill's key.
                Assert.Equal(own[0].key, weapon.currentSkills[1].key);
                // The copy's action must be registered among the player's actions for it to be
                // usable.
                Assert.Contains(weapon.currentSkills[1].action, Player.actions);

                World.Hold();
                Host.Program.Run(.6f);
                // Assert.Equal compares the arrays element by element, so both the skills and
                // their order must be back.
                Assert.Equal(own, weapon.currentSkills);
                Assert.Contains(own[1].action, Player.actions);
                Assert.DoesNotContain(weapon.GetComponentsInChildren<SkillInfo>(true), s => s.name == "FanGeneticSkill");
            }
            finally { World.Hold(); }
        }

        // Enchant shortens the cooldowns of held items; the earlier edits are undone before each tuning, so scans never
        // compound, and losing Enchant restores the item.
        [Fact]
        public void EnchantTunesItemsWithoutCompounding()
        {
            var balances = Balances();
            var item = Item.Create("Hourglass");
            // The trigger's cooldown is a private field, read through HarmonyLib reflection.
            var trigger = item.gameObject.AddComponent<Characters.Abilities.Triggers.TriggerComponent>();
            var cooldown = HarmonyLib.AccessTools.Field(trigger.GetType(), "_cooldownTime");
            try
            {
                Assert.True(Inventory.item.TryEquip(item));
                World.Hold(Gift.Enchant);
                Host.Program.Run(.6f);
                // Enchant halves the 1-second cooldown to 0.5.
                Assert.Equal(.5f, (float)cooldown.GetValue(trigger));
                Host.Program.Run(1.5f);
                // After more scans it is still 0.5, not 0.25, because earlier edits are undone
                // before each tuning.
                Assert.Equal(.5f, (float)cooldown.GetValue(trigger));
                World.Hold();
                Host.Program.Run(.6f);
                Assert.Equal(1f, (float)cooldown.GetValue(trigger));
            }
            finally { Inventory.item.Discard(Inventory.item.items.IndexOf(item)); Restore(balances); World.Hold(); }
        }

        // Job 24: what the run earned (counters, bans) is saved with each level save and comes back on a start of the
        // same run; a new run (ResetAll) clears it.
        [Fact]
        public void Job24_RunStateSavedAndReset()
        {
            var save = Save.instance;
            // The save fields are kept because the level save and ResetAll below overwrite them.
            var kept = (save.randomSeed, save.chapter, save.stage, save.path, save.upgradeNames, save.upgradeLevels);
            var balances = Balances();
            var bans = WorldRules.Banned.ToArray();
            var h = World.Hold(Gift.Void);
            try
            {
                // Bans are cleared so the one discard's "Ring" is the only ban saved.
                WorldRules.Banned.Clear();
                Assert.True(Inventory.item.Discard(Equip(Item.Create("Ring"))));
                (h.revivals, h.awakenings, h.sacrifices, h.darkKills, h.fissionTime) = (1, 2, 3, 5, 123.5f);
                Services.Service.Instance.levelManager.Save();
                (h.revivals, h.awakenings, h.sacrifices, h.destroyed, h.darkKills, h.fissionTime) = (0, 0, 0, 0, 0, 600);
                WorldRules.Banned.Clear();
                // The counters were scrambled, so Load must bring back exactly the saved values.
                RunState.Load(h);
                Assert.Equal((1, 2, 3, 1, 5, 123.5f), (h.revivals, h.awakenings, h.sacrifices, h.destroyed, h.darkKills, h.fissionTime));
                Assert.Equal(new[] { "Ring" }, WorldRules.Banned.ToArray());

                // ResetAll starts a new run. Bans clear at once, and the saved state no longer
                // loads, so destroyed stays 0.
                save.ResetAll();
                Assert.Empty(WorldRules.Banned);
                h.destroyed = 0;
                RunState.Load(h);
                Assert.Equal(0, h.destroyed);
            }
            finally
            {
                (save.randomSeed, save.chapter, save.stage, save.path, save.upgradeNames, save.upgradeLevels) = kept;
                // SaveAll writes back the restored fields, and RunState.Reset drops the test's
                // saved run.
                save.SaveAll(); RunState.Reset(); WorldRules.Banned.UnionWith(bans); Restore(balances); World.Hold();
                (h.revivals, h.awakenings, h.sacrifices, h.destroyed, h.darkKills, h.fissionTime) = (0, 0, 0, 0, 0, 600);
            }
        }

        // Load leaves the counters and bans alone when the run's seed is not the one saved.
        [Fact]
        public void RunStateOfAnotherSeedIsNotLoaded()
        {
            var save = Save.instance;
            int seed = save.randomSeed;
            var bans = WorldRules.Banned.ToArray();
            var h = World.Hold();
            try
            {
                WorldRules.Banned.Clear();
                (h.revivals, h.awakenings, h.sacrifices, h.destroyed, h.darkKills, h.fissionTime) = (1, 2, 3, 4, 5, 123.5f);
                WorldRules.Banned.Add("Ring");
                // RunState.Save is called directly, tying the saved state to the current seed.
                RunState.Save();
                (h.revivals, h.awakenings, h.sacrifices, h.destroyed, h.darkKills, h.fissionTime) = (0, 0, 0, 0, 0, 600);
                WorldRules.Banned.Clear();
                // With the seed changed, Load must leave the cleared counters and empty bans
                // untouched.
                save.randomSeed = seed + 1;
                RunState.Load(h);
                Assert.Equal((0, 0, 0, 0, 0, 600f), (h.revivals, h.awakenings, h.sacrifices, h.destroyed, h.darkKills, h.fissionTime));
                Assert.Empty(WorldRules.Banned);
            }
            finally
            {
                save.randomSeed = seed;
                (h.revivals, h.awakenings, h.sacrifices, h.destroyed, h.darkKills, h.fissionTime) = (0, 0, 0, 0, 0, 600);
                RunState.Reset(); WorldRules.Banned.UnionWith(bans);
            }
        }

        // Job 25: the Fission countdown box shows the time left, red under a minute; F5 toggles the details panel.
        [Fact]
        public void Job25_HudCountdownAndDetails()
        {
            // Fission supplies the countdown. Holding Chaos as well shows the box still appears
            // with another gift held.
            var h = World.Hold(Gift.Fission, Gift.Chaos);
            float left = h.fissionTime;
            try
            {
                h.fissionTime = 60;
                // With 60 seconds left the box reads "01:00" in yellow. At 59 it turns red.
                Host.Program.Run(1f / 60);
                var box = Engine.LastGui.Single(i => i.Kind == "Label" && i.Text.Contains("01:00"));
                Assert.Equal(Color.yellow, box.Color);
                h.fissionTime = 59;
                Host.Program.Run(1f / 60);
                box = Engine.LastGui.Single(i => i.Kind == "Label" && i.Text.Contains("00:59"));
                Assert.Equal(Color.red, box.Color);
                // With details closed the countdown is the only label drawn.
                Assert.Single(Engine.LastLabels);

                // F5 adds a second label whose text is the host's active summary. Pressing it
                // again removes that label.
                World.Press(KeyCode.F5, 1f / 60);
                Assert.Equal(2, Engine.LastLabels.Count);
                Assert.Contains(h.ActiveSummary(), Engine.LastLabels);
                World.Press(KeyCode.F5, 1f / 60);
                Assert.Single(Engine.LastLabels);
            }
            finally { h.fissionTime = left; World.Hold(); }
        }
    }
}
