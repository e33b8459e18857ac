/*
 * Drives heal, status, kill, action, timed and room gifts through the player and enemies the tests
 * create, reading health lost, attack finals and counts of spawned FanEffect objects by key. Enemy
 * records each created enemy in made, and Room loads a map and then runs one frame before a test
 * goes on. Dispose drops all gifts, empties the first quintessence slot, brings the weapon back to
 * index 0 with no swap cooldown, destroys made objects and every FanEffect and FanDummy, then
 * restores position, stun and health and fails on any new engine exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Gear.Upgrades;
using UnityEngine;
using Xunit;
using Kind = Characters.CharacterStatus.Kind;
using ActionType = Characters.Actions.Action.Type;

namespace FanDarkAbilities.Tests
{
    // Jobs 14 to 18 (heals, statuses, kills, actions, timed effects and rooms) as the player meets them, and the room reset.
    public class Jobs14to18Tests : IDisposable
    {
        readonly List<GameObject> made = new List<GameObject>();
        readonly int exceptions;
        static Character P => World.Player;
        static double Attack => P.stat.GetFinal(Stat.Kind.PhysicalAttackDamage);
        static Level.LevelManager Levels => Services.Service.Instance.levelManager;

        // A new room (the game loads a map), with a frame for the plug-in to see it.
        static void Room() { var _ = P; Levels.LoadMap(); Host.Program.Run(1f / 60); }
        /// <summary>
        /// Default health is 1000; x is the only coordinate set, so enemies stand in a row with the
        /// player at the origin.
        /// </summary>
        Character Enemy(float x, double health = 1000) { var e = Character.Create("Enemy", Character.Type.Enemy, health, new Vector3(x, 0, 0)); made.Add(e.gameObject); return e; }
        /// <summary>
        /// Measured from maximum health, so this assumes the enemy started full and ignores any
        /// shield.
        /// </summary>
        static double Lost(Character c) => c.health.maximumHealth - c.health.currentHealth;
        /// <summary>
        /// Counts across the whole scene, so effects from earlier steps of the same test still
        /// count until they are destroyed.
        /// </summary>
        static int Count(string key) => UnityEngine.Object.FindObjectsOfType<FanEffect>().Count(e => e.key == key);
        static Characters.Actions.Action Act(ActionType type) => P.actions.First(a => a.type == type);
        /// <summary>
        /// Returns whether the status took hold.
        /// </summary>
        static bool Give(Character from, Character to, Kind kind) => from.GiveStatus(to, new CharacterStatus.ApplyInfo(kind));

        /// <summary>
        /// The player is touched before counting, so exceptions raised while it is first set up are
        /// not charged to the test.
        /// </summary>
        public Jobs14to18Tests() { var _ = World.Player; exceptions = Engine.Exceptions.Count; }

        public void Dispose()
        {
            World.Hold();
            var inventory = P.playerComponents.inventory;
            inventory.quintessence.items[0] = null;
            // Swaps back only from the other weapon; the cooldown is cleared before, so the swap
            // is not refused, and again after, so the next test starts with none pending.
            if (inventory.weapon.currentIndex != 0) { inventory.weapon.ResetSwapCooldown(); inventory.weapon.NextWeapon(); }
            inventory.weapon.ResetSwapCooldown();
            foreach (var o in made) if (o != null) UnityEngine.Object.Destroy(o);
            // Spawned effects and decoys are not in made, so they are found and destroyed by type.
            foreach (var e in UnityEngine.Object.FindObjectsOfType<FanEffect>()) UnityEngine.Object.Destroy(e.gameObject);
            foreach (var d in UnityEngine.Object.FindObjectsOfType<FanDummy>()) UnityEngine.Object.Destroy(d.gameObject);
            Engine.FlushDestroyed();
            P.transform.position = Vector3.zero;
            P.status.RemoveStun();
            P.health.SetCurrentHealth(P.health.maximumHealth);
            Assert.Equal(exceptions, Engine.Exceptions.Count);
        }

        [Fact]
        public void Job14VampireAddsFiveToSmallHealsOnly()
        {
            World.Hold(Gift.Vampire);
            P.health.SetCurrentHealth(50);
            // A heal of 2 gains 5: 50 + 7 = 57.
            P.health.Heal(2);
            Assert.Equal(57, P.health.currentHealth, 6);
            // A heal of 10 gains nothing: 57 + 10 = 67.
            P.health.Heal(10);
            Assert.Equal(67, P.health.currentHealth, 6);
            // Secular halves heals: the small heal still gains 5 in the end.
            World.Hold(Gift.Vampire, Gift.Secular);
            // Secular halves 2 to 1, and Vampire adds 5: 67 + 6 = 73.
            P.health.Heal(2);
            Assert.Equal(73, P.health.currentHealth, 6);
        }

        [Fact]
        public void Job15StatusEffects()
        {
            Room();
            World.Hold(Gift.Panacea, Gift.Coma, Gift.Swamp, Gift.Disaster, Gift.Cold, Gift.Fever, Gift.InternalBleeding);
            var stunner = Enemy(30);
            // With these gifts held, the enemy's stun on the player is refused.
            Assert.False(Give(stunner, P, Kind.Stun));
            Assert.False(P.status.stuned);
            UnityEngine.Random.InitState(4); // Coma's 50% early release does not fire
            Assert.True(Give(P, stunner, Kind.Stun));
            Assert.Equal(4, stunner.status.stun.remainTime, 3); // 2 s doubled
            var poisoned = Enemy(50);
            for (int i = 0; i < 4; i++) Give(P, poisoned, Kind.Poison);
            // Four poisons leave three stacks, so the stacks stop at three.
            Assert.Equal(3, poisoned.GetComponent<EnemyMark>().poisonStacks);
            Assert.Equal(1, Count("Swamp"));
            var burning = Enemy(10);
            Give(P, burning, Kind.Burn);
            // One burn spawns three Fireball effects.
            Assert.Equal(3, Count("Fireball"));
            var frozen = Enemy(40);
            var swing = Characters.Actions.Action.Create("Swing", ActionType.BasicAttack, 0, 1, null);
            frozen.AddAction(swing);
            Assert.True(swing.TryStart());
            Give(P, frozen, Kind.Freeze);
            Assert.Null(frozen.runningMotion); // Cold cancelled the enemy's swing
            Host.Program.Run(.5f);
            Assert.True(Lost(burning) >= 16, "Fever ticks burns about ten times as often: " + Lost(burning));
            var dying = Enemy(20, 3); var near = Enemy(21);
            Give(P, dying, Kind.Burn);
            Host.Program.Run(.6f);
            // The enemy with 3 health dies of its burn and spawns three Flame effects, and the
            // burn spreads to its neighbour at x = 21.
            Assert.Equal(3, Count("Flame"));
            Assert.True(dying.health.dead);
            Assert.True(near.status.burning);
            Assert.True(Lost(near) >= 12);
            Assert.Equal(3 * 1.75, Lost(poisoned), 3); // one poison tick inside the swamp
            Host.Program.Run(2.1f);
            Assert.False(frozen.status.freezed);
            Assert.Equal(24, Lost(frozen), 3); // Cold's thaw burst, 8 x level 3
            var bleeding = Enemy(60);
            var health = P.health.currentHealth;
            UnityEngine.Random.InitState(5); // InternalBleeding's 33% health cost fires
            Give(P, bleeding, Kind.Wound); Give(P, bleeding, Kind.Wound);
            // Two wounds start the bleed, and with this seed the player pays 1 health.
            Assert.Equal(health - 1, P.health.currentHealth, 6);
        }

        [Fact]
        public void Job16Kills()
        {
            Room();
            World.Hold(Gift.Necromancy, Gift.BlackHeart, Gift.InternalBleeding);
            var attack = Attack;
            var dark = Enemy(1, 5);
            dark.gameObject.AddComponent<Characters.Abilities.Darks.DarkEnemy>().enabled = true;
            Host.Program.Run(.6f);
            P.health.SetCurrentHealth(50);
            var maximum = P.health.maximumHealth;
            Assert.True(Act(ActionType.BasicAttack).TryStart());
            Assert.True(dark.health.dead);
            // A kill raises attack by 0.2.
            Assert.Equal(attack + .2, Attack, 6);
            Assert.Equal(3, Count("Ghost"));
            // The same kill raises maximum health by 10 and current health from 50 to 80.
            Assert.Equal(maximum + 10, P.health.maximumHealth, 6);
            Assert.Equal(80, P.health.currentHealth, 6);
            var bled = Enemy(30, 20);
            UnityEngine.Random.InitState(4); // the bleed's 33% health cost does not fire
            Give(P, bled, Kind.Wound); Give(P, bled, Kind.Wound);
            Assert.True(bled.health.dead);
            Assert.Equal(81, P.health.currentHealth, 6); // a bleed kill heals 1
            Host.Program.Run(.25f);
            // After the second kill and a quarter second, the total gain is 0.4.
            Assert.Equal(attack + .4, Attack, 6);
        }

        [Fact]
        public void Job17Actions()
        {
            Room();
            World.Hold(Gift.Wind, Gift.Raid);
            var foe = Enemy(5);
            Assert.True(Act(ActionType.BasicAttack).TryStart());
            Assert.True(Act(ActionType.JumpAttack).TryStart());
            // Both attacks start at once, yet only one gust spawns.
            Assert.Equal(1, Count("Wind")); // at most one gust per 0.12 s
            Host.Program.Run(.2f);
            Assert.True(Act(ActionType.JumpAttack).TryStart());
            Host.Program.Run(.6f);
            // After the second jump attack, 0.2 s later, the two gusts have dealt 10 each.
            Assert.Equal(20, Lost(foe), 3); // two gusts of 10
            var dash = Act(ActionType.Dash);
            Assert.Equal(3, dash.cooldown.maxStack);
            UnityEngine.Random.InitState(2); // Raid's 50% refill fires
            Assert.True(dash.TryStart());
            // The dash takes a stack, but with this seed Raid's refill puts it back to three.
            Assert.Equal(3, dash.cooldown.stacks);

            World.Hold(Gift.Brawler, Gift.Abyss);
            // With Raid dropped and Brawler and Abyss held, the dash has two stacks.
            Assert.Equal(2, dash.cooldown.maxStack);
            var weapon = P.playerComponents.inventory.weapon.current;
            weapon.category = Characters.Gear.Weapons.Weapon.Category.Speed;
            P.movement.isGrounded = false;
            // Category and grounding are changed for the jump attack and restored in finally even
            // if an assert fails.
            try
            {
                Assert.True(Act(ActionType.JumpAttack).TryStart());
                Host.Program.Run(.1f);
                Assert.Equal(20, Lost(foe), 3);
                P.movement.isGrounded = true;
                Host.Program.Run(1f / 60);
            }
            finally { weapon.category = Characters.Gear.Weapons.Weapon.Category.Balance; P.movement.isGrounded = true; }
            Assert.True(foe.status.stuned); // the landing shock, 18
            // The earlier 20 plus the 18 landing shock.
            Assert.Equal(20 + 18, Lost(foe), 3);
            var skill = Act(ActionType.Skill);
            // Ten skill uses with a stack set before each; only one Abyss effect remains.
            for (int i = 0; i < 10; i++) { skill.cooldown.stacks = 1; Assert.True(skill.TryStart()); }
            Assert.Equal(1, Count("Abyss"));
            Assert.Equal(10, foe.status.unmoving.remainTime, 3);

            World.Hold(Gift.Conductor, Gift.Tortoise);
            var target = Enemy(1);
            Assert.True(Act(ActionType.BasicAttack).TryStart());
            Assert.Equal(10, Lost(target), 3);
            skill.cooldown.stacks = 1;
            Assert.True(skill.StartCharging());
            Host.Program.Run(2.5f);
            Assert.True(Act(ActionType.BasicAttack).TryStart());
            // 10 from the first swing plus 10 × 1.5 after the charge is 25.
            Assert.InRange(Lost(target), 24.9, 25.1); // 2.5 s of charge: +50%
            Assert.True(skill.StopCharging());
            Assert.Equal(1, Count("Conductor"));

            var weapons = P.playerComponents.inventory.weapon;
            World.Hold();
            weapons.NextWeapon();
            Assert.True(weapons.remainSwapCooldown > 0);
            World.Hold(Gift.Storm, Gift.Guillotine); // the running swap cooldown no longer stops a swap; each costs 7
            var health = P.health.currentHealth;
            weapons.NextWeapon(); weapons.NextWeapon();
            // Two swaps from index 1 land on index 1 again, with no cooldown left.
            Assert.Equal(1, weapons.currentIndex);
            Assert.Equal(0, weapons.remainSwapCooldown);
            // Two swaps at 7 health each: 14.
            Assert.Equal(health - 14, P.health.currentHealth, 6);
            Assert.Equal(2, Count("Storm"));
        }

        [Fact]
        public void Job18TimedEffects()
        {
            Room();
            World.Hold(Gift.Judgment);
            var foe = Enemy(3);
            Host.Program.Run(1.2f);
            // 12 taken from the one lightning that fell by 1.2 s.
            Assert.Equal(12, Lost(foe), 3); // the first lightning, 1 s into the room

            World.Hold(Gift.Scarecrow);
            var attack = Attack;
            Host.Program.Run(2);
            // Single fails unless exactly one decoy exists after 2 s of Scarecrow.
            var decoy = UnityEngine.Object.FindObjectsOfType<FanDummy>().Single();
            P.transform.position = decoy.transform.position;
            Assert.True(Act(ActionType.BasicAttack).TryStart());
            Host.Program.Run(.25f);
            // Hitting the decoy counts like a kill for attack: +0.2.
            Assert.Equal(attack + .2, Attack, 6);
            P.transform.position = Vector3.zero;

            World.Hold(Gift.MilkyWay);
            attack = Attack;
            var essence = Characters.Gear.Quintessences.Quintessence.Create("Essence", 2, 100);
            made.Add(essence.gameObject);
            Assert.True(P.playerComponents.inventory.quintessence.TryEquip(essence));
            Assert.True(essence.Use());
            Host.Program.Run(1.45f);
            // 2 / 1.75 is about 1.14 s, so by 1.45 s the gain has ended.
            Assert.Equal(attack, Attack, 6); // the gain from the essence's damage ends when the essence is ready (2 s / 1.75)

            // Abyss drains the player 10 s into a room; Fission is held by a second player, whose countdown kills it.
            Room();
            World.Hold(Gift.Abyss);
            var other = Characters.Character.CreatePlayer("Other", 100, null, null);
            made.Add(other.gameObject);
            try
            {
                // The second player holds the Fission upgrade in slot 0 of its own inventory.
                other.playerComponents.inventory.upgrade.EquipAt(UpgradeResource.instance.upgradeReferences.Single(r => r.name == "FanFission"), 0);
                other.GetComponent<EffectHost>().fissionTime = 2;
                var health = P.health.currentHealth;
                Host.Program.Run(1.9f);
                Assert.False(other.health.dead);
                Host.Program.Run(8.2f);
                Assert.True(other.health.dead);
                // By the end the player has lost 10 to Abyss.
                Assert.Equal(health - 10, P.health.currentHealth, 6);
            }
            finally { UnityEngine.Object.Destroy(other.gameObject); Engine.FlushDestroyed(); EffectHost.Player = World.Effects; }
        }

        [Fact]
        public void NewRoomResetsCountersAndRerollsChaos()
        {
            Room();
            var host = World.Hold(Gift.Necromancy);
            var attack = Attack;
            var foe = Enemy(1, 5);
            Assert.True(Act(ActionType.BasicAttack).TryStart());
            Host.Program.Run(.25f);
            Assert.Equal(attack + .2, Attack, 6);
            Room();
            Host.Program.Run(.25f);
            // A new room clears the kill gain: attack is back to its value before the kill.
            Assert.Equal(attack, Attack, 6);

            World.Hold(Gift.Chaos, Gift.TrueChaos);
            var picks = host.ActiveSummary();
            Room();
            // Loading a map alone keeps the Chaos picks.
            Assert.Equal(picks, host.ActiveSummary());
            Levels.EnterGate(Level.Map.Instance.GetComponentsInChildren<Level.Gate>().First());
            Host.Program.Run(1f / 60);
            // Entering a gate and running one frame rerolls them.
            Assert.NotEqual(picks, host.ActiveSummary());
        }
    }
}
