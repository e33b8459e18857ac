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
        static Character Player => World.Player;
        static Characters.Player.PlayerInventory Inventory => Player.playerComponents.inventory;
        static double Attack => Player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage);

        static Character Enemy(string name, bool dark = false)
        {
            var enemy = Character.Create(name, Character.Type.Enemy, 100, new Vector3(2, 0, 0));
            if (dark) enemy.gameObject.AddComponent<Characters.Abilities.Darks.DarkEnemy>();
            return enemy;
        }

        static ItemReference Reference(string name, GearReference.Tag tag = GearReference.Tag.None)
        {
            var reference = new ItemReference { name = name, rarity = Rarity.Rare, gearTag = tag };
            GearResource.instance.items.Add(reference);
            return reference;
        }

        // Destroys what a test made and takes its references out of the game's resources.
        static void Clean(params object[] made)
        {
            foreach (var o in made)
                if (o is GearReference r) { GearResource.instance.items.Remove(r as ItemReference); GearResource.instance.weapons.Remove(r as WeaponReference); WorldRules.Banned.Remove(r.name); }
                else if (o is Component c && c != null) UnityEngine.Object.Destroy(c.gameObject);
            Engine.FlushDestroyed();
        }

        static int Discard(Item item)
        {
            Assert.True(Inventory.item.TryEquip(item));
            return Inventory.item.items.IndexOf(item);
        }

        static (int, int, int, int) Balances() => (Currency.gold.balance, Currency.darkQuartz.balance, Currency.heartQuartz.balance, Currency.bone.balance);
        static void Restore((int gold, int dark, int heart, int bone) b)
        {
            Currency.gold.balance = b.gold; Currency.darkQuartz.balance = b.dark; Currency.heartQuartz.balance = b.heart; Currency.bone.balance = b.bone;
        }

        // Job 19: Secular scales what the game earns; Void discards pay nothing, ban the item and raise attack; Spider
        // raises the bone price of awakening and counts each awakening.
        [Fact]
        public void Job19_CurrencyEarnDiscardAndAwakening()
        {
            var balances = Balances();
            var ring = Reference("Ring");
            var weapon = Inventory.weapon.current;
            var rarity = weapon.rarity;
            var reward = new GameObject("Gold reward").AddComponent<MapReward>();
            try
            {
                World.Hold(Gift.Secular);
                reward.gold = 100;
                int gold = Currency.gold.balance, dark = Currency.darkQuartz.balance, bone = Currency.bone.balance;
                Assert.True(reward.Activate());
                Currency.darkQuartz.Earn(10); Currency.bone.Earn(10);
                Assert.Equal((gold + 200, dark + 20, bone + 5), (Currency.gold.balance, Currency.darkQuartz.balance, Currency.bone.balance));

                var h = World.Hold(Gift.Void);
                double attack = Attack;
                gold = Currency.gold.balance;
                Assert.True(Inventory.item.Discard(Discard(Item.Create("Ring"))));
                Host.Program.Run(.1f);
                Assert.Equal(gold, Currency.gold.balance);
                Assert.False(ring.available);
                Assert.Equal(attack + .1, Attack, 6);
                h.destroyed = 0;

                h = World.Hold(Gift.Spider);
                attack = Attack;
                Assert.Equal(18, Settings.instance.bonesToUpgrade[rarity]);
                Currency.bone.balance = 18;
                Assert.True(Inventory.weapon.UpgradeCurrentWeapon());
                Host.Program.Run(.1f);
                Assert.Equal(0, Currency.bone.balance);
                Assert.Equal(1, h.awakenings);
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
            var prefab = Item.Create("Ring");
            try
            {
                var h = World.Hold(Gift.Void);
                int empty = Inventory.item.items.IndexOf(null);
                Assert.False(Inventory.item.Discard(empty));
                int gold = Currency.gold.balance;
                Currency.gold.Earn(5);
                Assert.Equal(gold + 5, Currency.gold.balance);
                Assert.Empty(WorldRules.Banned);

                Assert.True(Inventory.item.Discard(Discard(UnityEngine.Object.Instantiate(prefab))));
                Assert.Equal(new[] { "Ring" }, WorldRules.Banned.ToArray());
                Assert.False(ring.available);
                World.Hold();
                Assert.True(ring.available);
                h.destroyed = 0;
            }
            finally { Restore(balances); Clean(ring, prefab); World.Hold(); }
        }

        // Job 20: with DeadChest, reward chests count as hardmode and about two in three open empty; chest loads draw
        // omen items (never a banned one) and take the omen art of their rarity; a hardmode chest always turns omen.
        [Fact]
        public void Job20_OmenChests()
        {
            var plain = Reference("Plain");
            var banned = Reference("Banned omen", GearReference.Tag.Omen);
            var omen = Reference("Omen", GearReference.Tag.Omen);
            WorldRules.Banned.Add(banned.name);
            try
            {
                World.Hold(Gift.DeadChest);
                UnityEngine.Random.InitState(20);
                int empty = 0;
                for (int i = 0; i < 60; i++)
                {
                    var reward = new GameObject("Chest reward").AddComponent<MapReward>();
                    reward.type = MapReward.Type.Chest;
                    Assert.True(reward.isHardmodeItem);
                    if (!reward.Activate()) empty++;
                    Assert.True(reward.activated);
                    Clean(reward);
                }
                Assert.InRange(empty, 30, 50);

                for (int i = 0; i < 10; i++)
                {
                    var chest = new GameObject("Chest").AddComponent<Level.Chest>();
                    chest.Initialize(Rarity.Rare);
                    Assert.Same(omen, chest.item);
                    Assert.Equal("RareOmenChest", chest.animator.runtimeAnimatorController.name);
                    Clean(chest);
                }
                var hard = new GameObject("Hardmode chest").AddComponent<Level.HardmodeChest>();
                hard.omenChance = 0;
                hard.Initialize(Rarity.Legendary);
                Assert.True(hard.isOmenChest);
                Assert.Same(omen, hard.item);
                Assert.Equal("LegendaryOmenChest", hard.animator.runtimeAnimatorController.name);
                Clean(hard);
            }
            finally { Clean(plain, banned, omen); World.Hold(); }
        }

        // Job 21: with RedCrown, a rescue or a broken cage sacrifices the captive instead of freeing it, at most 6 times.
        [Fact]
        public void Job21_SacrificesCappedAtSix()
        {
            var h = World.Hold(Gift.RedCrown);
            double attack = Attack;
            int errors = Engine.Exceptions.Count;
            try
            {
                var captive = new GameObject("Captive").AddComponent<Level.Npc.FieldNpcs.FieldNpc>();
                var cage = new GameObject("Cage").AddComponent<Level.DestructibleObject>();
                captive.Lock(cage);
                var target = cage.gameObject.AddComponent<Target>();
                target.damageable = cage;
                var hit = Player.stat.GetDamage(10, cage.transform.position, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic, "test");
                Assert.True(Player.Attack(target, ref hit));
                Host.Program.Run(.1f);
                Assert.True(captive == null);
                Assert.Equal(1, h.sacrifices);

                for (int i = 0; i < 6; i++)
                {
                    var npc = new GameObject("Prisoner").AddComponent<Level.Npc.RescuableNpc>();
                    npc.Rescue();
                    Host.Program.Run(.1f);
                    Assert.True(npc == null);
                }
                Assert.Equal(6, h.sacrifices);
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
                Assert.Equal(100 - 10 * 3.0 * 2 * .7, enemy.health.currentHealth, 6);

                World.Hold();
                Assert.Equal(2.0, Attack, 6);
                Assert.Equal(2.0, Player.stat.GetFinal(Stat.Kind.MagicAttackDamage), 6);
            }
            finally { Inventory.item.Discard(Inventory.item.items.IndexOf(item)); Restore(balances); Clean(inscription, enemy); Player.stat.Update(); }
        }
    }
}
