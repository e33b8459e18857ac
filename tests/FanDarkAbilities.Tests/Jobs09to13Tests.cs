/*
 * Checks gift effects on the shared player through the game's own attack, status and timing paths,
 * reading stat finals, health and shield after each step. Each test holds gifts with World.Hold or
 * World.HoldAt and builds its foes through Foe, which records them in made. It measures damage
 * with Lost, which compares health plus shield before and after an action. Hit builds a Damage
 * from the attacker's stats and sends it through Character.Attack, while Swing starts one of the
 * player's own actions. Dispose runs after every test: it drops all gifts, destroys what was made,
 * empties the shield, refills health and fails if any engine exception was logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Gear.Upgrades;
using UnityEngine;
using Xunit;
using Act = Characters.Actions.Action;

namespace FanDarkAbilities.Tests
{
    // Jobs 9 to 13: Regeneration, stat gifts, outgoing and incoming damage, lethal hits, with the rules they rest on.
    public class Jobs09to13Tests : IDisposable
    {
        /// <summary>
        /// Read anew on each use, so every test acts on the one shared player; this sharing is why
        /// Dispose must put its state back.
        /// </summary>
        static Character P => World.Player;
        static double Final(Stat.Kind kind) => P.stat.GetFinal(kind);
        /// <summary>
        /// Every component passed through Made lands here so Dispose can destroy its whole game
        /// object.
        /// </summary>
        readonly List<Component> made = new List<Component>();
        /// <summary>
        /// Taken when xUnit builds the class for a test, so Dispose can fail the test on any engine
        /// exception it raised, even when its asserts passed.
        /// </summary>
        readonly int errors = Engine.Exceptions.Count;

        /// <summary>
        /// Returns its argument unchanged, so a creation call can be recorded inline.
        /// </summary>
        T Made<T>(T thing) where T : Component { made.Add(thing); return thing; }
        /// <summary>
        /// By default the foe has 1000 health and stands at x = 1, the spot the Swing checks below
        /// use.
        /// </summary>
        Character Foe(double health = 1000, float x = 1) => Made(Character.Create("Foe", Character.Type.Enemy, health, new Vector3(x, 0, 0)));

        // After each test, passed or not: no gifts, full health, no shield, and what the test made is gone.
        public void Dispose()
        {
            // Gifts go first, so the shield and health resets below happen with no gift held.
            World.Hold();
            foreach (var m in made) if (m != null) UnityEngine.Object.Destroy(m.gameObject);
            // Destroy is deferred; flushing makes it take effect now, so the next test finds none
            // of these objects.
            Engine.FlushDestroyed();
            // Consuming the full current amount empties the shield whatever added it.
            P.health.shield.Consume(P.health.shield.amount);
            P.health.SetCurrentHealth(P.health.maximumHealth);
            // A count above the start value means the test raised an engine exception, which fails
            // it here.
            Assert.Equal(errors, Engine.Exceptions.Count);
        }

        // What the character lost (health and shield) while that ran.
        static double Lost(Character c, System.Action run)
        {
            // Shield counts as loss, so a hit taken wholly by the shield still shows as damage;
            // any heal or shield gain during run lowers the result and can make it negative.
            double before = c.health.currentHealth + c.health.shield.amount;
            run();
            return before - c.health.currentHealth - c.health.shield.amount;
        }

        // A hit of the attacker on the target through the game's attack path (Character.Attack); gives what the target lost.
        static double Hit(Character by, Character target, double amount = 10, Damage.AttackType type = Damage.AttackType.Melee, Damage.MotionType motion = Damage.MotionType.Basic, string key = "hit")
        {
            // Physical damage from the attacker's stat object at the target's position; tests
            // select a gift rule by changing only type or motion.
            var damage = by.stat.GetDamage(amount, target.transform.position, Damage.Attribute.Physical, type, motion, key);
            // The damage goes by ref, so hooks along the attack path may change it before it
            // lands; Lost then reads what actually left health and shield.
            return Lost(target, () => by.Attack(target, ref damage));
        }

        // The player's action of that type runs (its attack hits what stands in range); gives what the foe lost.
        static double Swing(Character foe, Act.Type type = Act.Type.BasicAttack) =>
            Lost(foe, () => Assert.True(P.actions.First(a => a.type == type).TryStart()));

        /// <summary>
        /// Trace: a 40 shield, then a 20 hit the shield takes whole, leaves 20. One second later
        /// the test expects 25, and 35 after three more. A 50 hit then empties it, and two seconds
        /// on the shield stays at 0 and physical attack falls from 2.5 back to 1.
        /// </summary>
        [Fact]
        public void RegenerationRefillsShieldLossesAndBoostsAttackUntilEmptied()
        {
            World.Hold(Gift.Regeneration);
            var foe = Foe();
            P.health.shield.Add(this, 40, null);
            // Two frames at 60 per second pass before the finals are read.
            Host.Program.Run(2f / 60);
            Assert.Equal(2.5, Final(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(2.5, Final(Stat.Kind.MagicAttackDamage), 6);
            Assert.Equal(20, Hit(foe, P, 20), 6);
            Host.Program.Run(1);
            // Precision 1 allows for frame steps in the one-second refill from 20.
            Assert.Equal(25, P.health.shield.amount, 1);
            Host.Program.Run(3);
            Assert.Equal(35, P.health.shield.amount, 6);
            Hit(foe, P, 50);
            Host.Program.Run(2);
            // Exactly zero: after it is emptied, nothing refills the shield.
            Assert.Equal(0, P.health.shield.amount);
            Assert.Equal(1, Final(Stat.Kind.PhysicalAttackDamage), 6);
        }

        /// <summary>
        /// Searches seeds for a Chaos roll that holds Regeneration, then checks the granted gift
        /// works and leaves when Chaos is dropped.
        /// </summary>
        [Fact]
        public void ChaosGrantedRegenerationRunsThroughVirtualUpgrade()
        {
            // The save's seed is kept so it can be put back once the search has written over it.
            var save = Data.GameData.Save.instance;
            int seed = save.randomSeed;
            var host = World.Hold();
            // Chaos rolls its six gifts from the run's seed: the first seed whose roll holds Regeneration.
            for (int s = 1; s < 100 && !host.Has(Gift.Regeneration); s++) { World.Hold(); save.randomSeed = s; World.Hold(Gift.Chaos); }
            // Put back before any assert can fail, so later tests roll from the same seed.
            save.randomSeed = seed;
            Assert.True(host.Has(Gift.Regeneration));
            // Single fails unless exactly one Regeneration is under the player after the search.
            var regeneration = P.GetComponentsInChildren<Regeneration>().Single();
            // The granted gift has an upgrade object, yet it is not in the inventory's upgrade
            // list.
            Assert.DoesNotContain(regeneration.GetComponent<UpgradeObject>(), P.playerComponents.inventory.upgrade.upgrades);
            Assert.Equal(2, regeneration.GetComponent<UpgradeObject>().level);
            P.health.shield.Add(this, 40, null);
            // 40 less 20 leaves 20; one second later the test expects 25, the same refill as in
            // the test above.
            P.health.shield.Consume(20);
            Host.Program.Run(1);
            Assert.Equal(25, P.health.shield.amount, 1);
            // Dropping Chaos and flushing destruction must remove the granted Regeneration as
            // well.
            World.Hold();
            Engine.FlushDestroyed();
            Assert.Empty(P.GetComponentsInChildren<Regeneration>());
        }

        /// <summary>
        /// Holds many stat gifts at set levels and checks each final, then Chaos's timed attack
        /// roll and MilkyWay's gain from essence damage.
        /// </summary>
        [Fact]
        public void StatGiftsSetTheFinals()
        {
            // Each pair is a gift and the level it is held at.
            World.HoldAt((Gift.PlateArmor, 2), (Gift.MilkyWay, 3), (Gift.Judgment, 2), (Gift.Conductor, 3), (Gift.Tortoise, 1),
                (Gift.TimeExchange, 1), (Gift.Panacea, 1), (Gift.Doppelganger, 1), (Gift.WyvernTail, 1));
            Assert.Equal(3, Final(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(3, Final(Stat.Kind.MagicAttackDamage), 6);
            Assert.Equal(1.75, Final(Stat.Kind.EssenceCooldownSpeed), 6);
            Assert.Equal(1.8, Final(Stat.Kind.MovementSpeed), 6);
            Assert.Equal(.9, Final(Stat.Kind.ChargingSpeed), 6);
            Assert.Equal(.6, Final(Stat.Kind.SkillCooldownSpeed), 6);
            Assert.Equal(.6, Final(Stat.Kind.SwapCooldownSpeed), 6);
            Assert.Equal(0, Final(Stat.Kind.KnockbackResistance));
            Assert.Equal(0, Final(Stat.Kind.StunResistance));
            // Maximum health drops to 37.5 from the 100 it has with nothing held, as the next
            // check shows.
            Assert.Equal(37.5, P.health.maximumHealth, 6);
            World.Hold();
            Assert.Equal(100, P.health.maximumHealth, 6);
            // Chaos adds its attack roll, drawn anew every 5 s.
            var host = World.Hold(Gift.Chaos);
            // Refresh then Update, so chaosAttack and the finals come from the same state; rest is
            // the final without the roll.
            host.Refresh(); P.stat.Update();
            double rest = Final(Stat.Kind.PhysicalAttackDamage) - host.chaosAttack;
            // Five seconds bring a fresh roll; the final must change by exactly the roll's change.
            Host.Program.Run(5);
            host.Refresh(); P.stat.Update();
            Assert.Equal(rest + host.chaosAttack, Final(Stat.Kind.PhysicalAttackDamage), 6);
            // MilkyWay: 0.1% attack per point of essence damage dealt.
            World.HoldAt((Gift.MilkyWay, 3));
            var foe = Foe(100000);
            var essence = Made(Characters.Gear.Quintessences.Quintessence.Create("Star", 30, 400));
            Assert.True(P.playerComponents.inventory.quintessence.TryEquip(essence));
            // The essence's use must take exactly 400 from the foe, the damage the next check
            // builds on.
            Assert.Equal(400, Lost(foe, () => Assert.True(essence.Use())), 6);
            Host.Program.Run(.25f);
            // 400 damage at 0.1% per point is 40%, so physical attack is 1 + 0.4 = 1.4 with
            // MilkyWay held alone.
            Assert.Equal(1.4, Final(Stat.Kind.PhysicalAttackDamage), 6);
        }

        [Fact]
        public void BlackSunHalvesNormalAndDoublesCursedGifts()
        {
            World.Hold(Gift.BlackSun, Gift.Judgment, Gift.TimeExchange, Gift.Doppelganger);
            Assert.Equal(1.4, Final(Stat.Kind.MovementSpeed), 6);
            Assert.Equal(.2, Final(Stat.Kind.SkillCooldownSpeed), 6);
            // Doppelganger's halving, doubled, would leave nothing: the health factor stops at 0.05.
            Assert.Equal(5, P.health.maximumHealth, 6);
        }

        [Fact]
        public void OutgoingDamageOfPlayerAndMinionsFollowsHeldGifts()
        {
            World.HoldAt((Gift.Harmony, 3), (Gift.Intimidation, 1), (Gift.Frostbite, 1), (Gift.Deadweight, 1), (Gift.Decay, 1),
                (Gift.Legion, 3), (Gift.Marksman, 3), (Gift.Humility, 1), (Gift.InternalBleeding, 1));
            var foe = Foe(100000);
            var imp = Made(Character.Create("Imp", Character.Type.PlayerMinion, 30, Vector3.zero));
            // Counted before the hits, because Deadweight scales by empty item slots.
            int empty = P.playerComponents.inventory.item.items.Count(i => i == null);
            // Harmony 60% (equal attacks), Intimidation 7.5% (hitbox height 1), Frostbite -15%, Deadweight 50% per empty slot.
            double melee = Swing(foe);
            // Trace with two empty slots: 10 × 1.6 × 1.075 × 0.85 × (1 + 0.5 × 2) = 29.24.
            Assert.Equal(10 * 1.6 * 1.075 * .85 * (1 + .5 * empty), melee, 6);
            // A projectile from the player is expected at 1.45 times the melee swing.
            Assert.Equal(melee * 1.45, Hit(P, foe, type: Damage.AttackType.Projectile), 6);
            // A hit by the minion is expected at the same 1.45 times.
            Assert.Equal(melee * 1.45, Hit(imp, foe), 6);
            // A hit with the item motion is expected at 0.7 times.
            Assert.Equal(melee * .7, Hit(P, foe, motion: Damage.MotionType.Item), 6);
            // A second wound bleeds 15.
            P.GiveStatus(foe, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound));
            // Since melee is 10 times the gift factor, melee × 1.5 is the bleed's 15 raised by
            // that same factor, with a further 2.2 on top.
            Assert.Equal(melee * 1.5 * 2.2, Lost(foe, () => P.GiveStatus(foe, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Wound))), 6);
            Assert.True(P.GiveStatus(foe, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze)));
            var weapon = P.playerComponents.inventory.weapon.current;
            var rarity = weapon.rarity;
            // Set to Rare for one swing and restored just after, because later tests share this
            // weapon.
            weapon.rarity = Rarity.Rare;
            // On the frozen foe with a rare weapon the swing is expected at 2 × 2.2 times melee.
            Assert.Equal(melee * 2 * 2.2, Swing(foe), 6);
            weapon.rarity = rarity;
            // The foe is still frozen after that swing.
            Assert.True(foe.status.freezed);
            // TrueChaos: each hit times 1 + its damage roll, drawn anew every 5 s.
            var host = World.Hold(Gift.TrueChaos);
            var other = Foe(100000);
            // rest is the hit with the TrueChaos factor divided out, so it can be compared after a
            // new roll.
            double rest = Hit(P, other) / (1 + host.Scale(Gift.TrueChaos, host.chaosDamage));
            Host.Program.Run(5);
            Assert.Equal(rest * (1 + host.Scale(Gift.TrueChaos, host.chaosDamage)), Hit(P, other), 6);
        }

        /// <summary>
        /// Under Fission's tripling, checks Raid on dashes, Tortoise after a charge, Guillotine
        /// after a swap, Coma on a stunned foe and Necrosis on poison ticks.
        /// </summary>
        [Fact]
        public void OutgoingDamageFollowsDashesChargesSwapsAndStuns()
        {
            var host = World.HoldAt((Gift.Raid, 3), (Gift.Tortoise, 1), (Gift.Guillotine, 1), (Gift.Coma, 1), (Gift.Fission, 1), (Gift.Necrosis, 1));
            var foe = Foe(100000);
            // Saved so it can be restored at the end, because the test lets time run.
            float fission = host.fissionTime;
            // Fission triples every hit; Raid adds 75% to dash hits.
            Assert.Equal(30, Hit(P, foe), 6);
            Assert.Equal(30 * 1.75, Hit(P, foe, motion: Damage.MotionType.Dash), 6);
            // Tortoise: 20% per second of charge, kept 4 s after the charge ends.
            var skill = P.actions.First(a => a.type == Act.Type.Skill);
            Assert.True(skill.StartCharging());
            Host.Program.Run(2.5f);
            skill.StopCharging();
            // 2.5 s of charge at 20% per second gives +50%, so 30 × 1.5 = 45; precision 2 allows
            // for frame steps.
            Assert.Equal(30 * 1.5, Hit(P, foe), 2);
            Host.Program.Run(4.1f);
            // 4.1 s after the charge ends, past the 4 s hold, the hit is back to 30.
            Assert.Equal(30, Hit(P, foe), 6);
            // Guillotine: 50% for 2 s after a swap.
            var weapons = P.playerComponents.inventory.weapon;
            weapons.NextWeapon();
            // Right after the swap: 30 × 1.5 = 45.
            Assert.Equal(30 * 1.5, Hit(P, foe), 6);
            weapons.NextWeapon();
            // Swapping back, then 2.1 s, takes it past the 2 s window.
            Host.Program.Run(2.1f);
            Assert.Equal(30, Hit(P, foe), 6);
            // Coma: 14% per second the foe has been stunned.
            UnityEngine.Random.InitState(1);
            for (int i = 0; i < 20 && !foe.status.stuned; i++) P.GiveStatus(foe, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Stun));
            Host.Program.Run(2);
            // Two seconds stunned at 14% per second is +28%: 30 × 1.28 = 38.4.
            Assert.Equal(30 * 1.28, Hit(P, foe), 2);
            // Necrosis: a poison tick (3, tripled by Fission) times the foe's three poison stacks.
            var poisoned = Foe(100000, 3);
            for (int i = 0; i < 3; i++) P.GiveStatus(poisoned, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Poison));
            // 3 per tick × 3 from Fission × 3 stacks = 27 over 1.5 s.
            Assert.Equal(3 * 3 * 3, Lost(poisoned, () => Host.Program.Run(1.5f)), 6);
            // Restores the countdown saved at the start.
            host.fissionTime = fission;
        }

        /// <summary>
        /// Checks that a damage factor of exactly zero removes the hit, so it has none of a hit's
        /// side effects.
        /// </summary>
        [Fact]
        public void ZeroFactorNullsTheHit()
        {
            World.Hold(Gift.BlackSun, Gift.Decay, Gift.Ossification);
            var foe = Foe();
            var weapon = P.playerComponents.inventory.weapon.current;
            var rarity = weapon.rarity;
            // Ossification: items deal nothing; Decay's -50% on a legendary, doubled by BlackSun: a factor of 0.
            Assert.Equal(0, Hit(P, foe, motion: Damage.MotionType.Item));
            // Before the rarity change, a swing is expected at 10 × 2.4 = 24.
            Assert.Equal(10 * 2.4, Swing(foe), 6);
            weapon.rarity = Rarity.Legendary;
            // A nulled hit is no hit at all: the frozen foe does not thaw.
            Assert.True(P.GiveStatus(foe, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze)));
            // With the legendary weapon the factor is 0, so the foe loses nothing.
            Assert.Equal(0, Swing(foe));
            Assert.True(foe.status.freezed);
            // Restores the weapon's rarity for later tests.
            weapon.rarity = rarity;
        }

        [Fact]
        public void BigBangWidensAndStrengthensExplosions()
        {
            // The foe stands at x = 2.2, where the unwidened box does not reach it.
            var foe = Foe(1000, 2.2f);
            var bomb = new GameObject("Bomb");
            var attack = Made(bomb.AddComponent<Characters.Operations.Attack.InstantAttack>());
            var range = bomb.AddComponent<BoxCollider2D>();
            range.size = new Vector2(3, 2);
            attack.range = range;
            World.Hold();
            // Without BigBang the foe takes nothing from the 3 × 2 box.
            Assert.Equal(0, Lost(foe, () => attack.Run(P)));
            World.HoldAt((Gift.BigBang, 3));
            // At BigBang level 3 the same box reaches the foe and deals 10 × 1.75 = 17.5.
            Assert.Equal(10 * 1.75, Lost(foe, () => attack.Run(P)), 6);
            // The collider's transform scale is still one, so the wider reach is not done by
            // scaling that transform.
            Assert.Equal(Vector3.one, range.transform.localScale);
        }

        [Fact]
        public void IncomingDamageFollowsHeldGifts()
        {
            World.HoldAt((Gift.PlateArmor, 2), (Gift.WyvernHead, 1), (Gift.Necrosis, 1), (Gift.Panacea, 1), (Gift.Penance, 1));
            var foe = Foe();
            // PlateArmor halves the first hits, WyvernHead adds 25%, Necrosis 60% from a poisoned attacker.
            Assert.Equal(6.25, Hit(foe, P), 6);
            var spikes = Made(Character.Create("Spikes", Character.Type.Trap, 1, Vector3.zero));
            // A trap's hit on the player costs nothing with these gifts held.
            Assert.Equal(0, Hit(spikes, P));
            P.GiveStatus(foe, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Poison));
            // Once the foe is poisoned: 5 × 1.25 × 1.6 = 10.
            Assert.Equal(10, Hit(foe, P), 6);
            // The third hit taken within 10 s: Penance's burst strikes and stuns the foe and marks it.
            Assert.True(Lost(foe, () => Hit(foe, P)) > 0);
            Assert.True(foe.status.stuned);
            Assert.Equal(1, foe.GetComponent<EnemyMark>().penance);
            // A marked foe takes 15% more from the player's hits.
            Assert.Equal(10 * Final(Stat.Kind.PhysicalAttackDamage) * 1.15, Hit(P, foe), 6);
        }

        [Fact]
        public void ShadowDodgeDodgesAndMakesTheNextHitsCritical()
        {
            World.Hold(Gift.ShadowDodge);
            var foe = Foe();
            UnityEngine.Random.InitState(7);
            double lost = 10;
            // Each hit must land in full or be dodged entirely; the loop stops at the first dodge
            // or after 30 tries.
            for (int i = 0; i < 30 && lost > 0; i++) { lost = Hit(foe, P); Assert.Contains(lost, new[] { 0d, 10d }); }
            Assert.Equal(0, lost);
            // The swing after a dodge is critical: 15 from a base of 10.
            Assert.Equal(15, Swing(foe), 6);
            Host.Program.Run(3.1f);
            // 3.1 s later the swing is back to 10.
            Assert.Equal(10, Swing(foe), 6);
        }

        [Fact]
        public void PlateArmorHalvesTheFirstHitsOfEachRoom()
        {
            World.HoldAt((Gift.PlateArmor, 2));
            var foe = Foe();
            // The first three hits in the room are halved to 5; the fourth lands in full at 10.
            Assert.Equal(new[] { 5d, 5, 5, 10 }, Enumerable.Range(0, 4).Select(_ => Hit(foe, P)).ToArray());
            // Each halved hit halved the attack bonus too: 200% / 8.
            Host.Program.Run(1f / 60);
            // The 200% bonus is halved by each of the three halved hits, 2 to 1 to 0.5 to 0.25, so
            // the final is 1.25.
            Assert.Equal(1.25, Final(Stat.Kind.PhysicalAttackDamage), 6);
            // A new map brings the full bonus back (final 3) and halving of the first hits again.
            Services.Service.Instance.levelManager.LoadMap();
            Host.Program.Run(2f / 60);
            Assert.Equal(3, Final(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(5, Hit(foe, P), 6);
        }

        [Fact]
        public void DefenseStacksThreeBlocksForFiveSeconds()
        {
            World.HoldAt((Gift.Defense, 2));
            var foe = Foe();
            Hit(foe, P);
            Host.Program.Run(1f / 60);
            // An unblocked hit gives no stack, so attack stays at 1.
            Assert.Equal(1, Final(Stat.Kind.PhysicalAttackDamage), 6);
            // A guard of the game takes the whole hit: a hit that cost nothing is a block.
            TakeDamageDelegate guard = (ref Damage d) => { d.multiplier = 0; return false; };
            P.health.onTakeDamage += guard;
            // Four hits blocked, but the stacks stop at three.
            for (int i = 0; i < 4; i++) Assert.Equal(0, Hit(foe, P));
            P.health.onTakeDamage -= guard;
            Host.Program.Run(1f / 60);
            // 1 + 3 stacks × 0.25 = 1.75, for magic attack as well.
            Assert.Equal(1.75, Final(Stat.Kind.PhysicalAttackDamage), 6);
            Assert.Equal(1.75, Final(Stat.Kind.MagicAttackDamage), 6);
            // 5.3 s later the stacks are gone and attack is back to 1.
            Host.Program.Run(5.3f);
            Assert.Equal(1, Final(Stat.Kind.PhysicalAttackDamage), 6);
        }

        [Fact]
        public void LethalHitBecomesWyvernFormAndCountsRevival()
        {
            var host = World.Hold(Gift.Osteoporosis, Gift.Wyvern);
            int revivals = host.revivals;
            var foe = Foe();
            // 500 would kill; instead the player is left at 10 health and the revival count rises
            // by one.
            Hit(foe, P, 500);
            Assert.False(P.health.dead);
            Assert.Equal(10, P.health.currentHealth, 6);
            Assert.Equal(revivals + 1, host.revivals);
            Host.Program.Run(2f / 60);
            Assert.NotNull(P.GetComponentInChildren<WyvernForm>());
            Assert.False(P.spriteEffectStack.mainRenderer.enabled);
            Assert.True(P.invulnerable.value);
            // In the form a hit is negated and struck back at 150%, raised by the revival (Osteoporosis).
            double back = 0;
            Assert.Equal(0, Lost(P, () => back = Lost(foe, () => Hit(foe, P))));
            // The strike back is 150% of the 10 hit, or 15, times 1 + 0.15 per revival counted.
            Assert.Equal(15 * (1 + .15 * host.revivals), back, 6);
            // Ten seconds end the form: the renderer is shown again and invulnerability is lifted.
            Host.Program.Run(10);
            Assert.Null(P.GetComponentInChildren<WyvernForm>());
            Assert.True(P.spriteEffectStack.mainRenderer.enabled);
            Assert.False(P.invulnerable.value);
            P.health.SetCurrentHealth(P.health.maximumHealth);
            // After the form, hits taken are raised by the same revival factor.
            Assert.Equal(10 * (1 + .15 * host.revivals), Hit(foe, P), 6);
            // Puts the counter back to its value at the start for later tests.
            host.revivals = revivals;
        }
    }
}
