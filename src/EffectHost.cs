/*
 * Runs a player's extra abilities on one component attached to the player character, which keeps
 * its own game-time clock and recomputes the active ability levels from the upgrade inventory
 * every 0.2 seconds. Those levels drive a stat bundle that is rebuilt and reattached whenever a
 * counter changes. Character events (actions, charging, swapping) and hook methods for outgoing
 * damage, incoming damage, status effects, kills and lethal hits call into the same state. A
 * change of map instance resets per-room counters and timers. SkullRules, WorldRules and
 * FateSpecial receive most of the same calls, so their order relative to this component's own
 * logic matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Gear.Upgrades;
using Characters.Gear.Weapons;
using Data;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;
namespace FanDarkAbilities
{
    public sealed class EffectHost : MonoBehaviour
    {
        /// <summary>
        /// Always the most recently initialized host, and cleared only when that same host is
        /// destroyed, so any other host never overwrites it on teardown.
        /// </summary>
        public static EffectHost Player;
        public Character owner;
        /// <summary>
        /// Rebuilt on every Refresh: maps each active gift to its level, including gifts granted by
        /// Chaos, TrueChaos and the Wyvern combination.
        /// </summary>
        internal readonly Dictionary<Gift, int> effective = new Dictionary<Gift, int>();
        private readonly List<Gift> chaos = new List<Gift>();
        private readonly List<Gift> trueChaos = new List<Gift>();
        /// <summary>
        /// Keyed cooldowns that store an expiry time on the host clock; NewRoom clears them all, so
        /// every cooldown restarts fresh in a new room.
        /// </summary>
        private readonly Dictionary<string, float> cooldowns = new Dictionary<string, float>();
        /// <summary>
        /// Holds expiry times, not counts: Refresh drops entries older than the clock, so the list
        /// length is the number of live stacks.
        /// </summary>
        private readonly List<float> defense = new List<float>();
        private readonly List<float> scarecrowHits = new List<float>();
        private readonly List<float> hits = new List<float>();
        /// <summary>
        /// The first maxStack seen for each dash action, so the Raid bonus is always added to the
        /// untouched value and can be undone on teardown.
        /// </summary>
        private readonly Dictionary<Characters.Actions.Action, int> dashOriginal = new Dictionary<Characters.Actions.Action, int>();
        /// <summary>
        /// Enemies frozen while Cold was active; Update watches them and deals the thaw damage once
        /// they are no longer frozen.
        /// </summary>
        private readonly HashSet<Character> thawTargets = new HashSet<Character>();
        private Stat.Values stats;
        private int mapId;
        private int kills; private int armorHits;
        internal int revivals, awakenings, sacrifices, destroyed, darkKills;
        /// <summary>
        /// The host's own clock, advanced only by the owner's chronometer delta, so every timer
        /// here pauses whenever that chronometer stops.
        /// </summary>
        public float time; private float refreshAt, lightningAt, scarecrowAt, randomAt, abyssAt, criticalUntil, turtleCharge, turtleUntil, swapUntil;
        internal float wyvernUntil, wyvernReady;
        /// <summary>
        /// A value of -1 means no charge is in progress; Tortoise and Outgoing test for a value of
        /// at least zero.
        /// </summary>
        private float chargeStarted = -1f;
        /// <summary>
        /// Countdown in seconds for Fission; Update kills the owner when it reaches zero.
        /// </summary>
        internal float fissionTime = 600;
        internal double milk, chaosAttack, chaosDamage;
        private int skillCount;
        private bool essenceWasCooling;
        private bool initialized, refreshing;
        private UpgradeObject virtualRegen;
        private Vector3 lastPosition;
        private float distance;

        /// <summary>
        /// Returns the existing host, or adds and initializes one, so repeated calls never
        /// subscribe to the character's events twice.
        /// </summary>
        public static EffectHost Ensure(Character c)
        {
            var host = c.GetComponent<EffectHost>();
            if (!host) { host = c.gameObject.AddComponent<EffectHost>(); host.Initialize(c); }
            return host;
        }

        private void Initialize(Character c)
        {
            owner = c;
            // The flag is set before RunState.Load and Refresh because Refresh returns at once
            // while the host is uninitialized.
            Player = this;
            gameObject.AddComponent<RunHud>();
            lastPosition = c.transform.position;
            c.onStartAction += OnAction;
            c.onStartCharging += ChargeStart;
            c.onStopCharging += ChargeStop;
            c.onCancelCharging += ChargeCancel;
            c.playerComponents.inventory.weapon.onSwap += OnSwap;
            initialized = true;
            RunState.Load(this);
            Refresh();
        }

        /// <summary>
        /// A gift that is disabled globally reads as level 0 even if it is still in the dictionary.
        /// </summary>
        public int Level(Gift g) => AbilityAvailability.Enabled(g) && effective != null && effective.TryGetValue(g, out var n) ? n : 0;
        public bool Has(Gift g) => Level(g) > 0;
        private bool Equipped(Gift g) => owner != null && owner.playerComponents.inventory.upgrade.upgrades.Any(u => u != null && u.reference != null && u.reference.name == Catalog.All[(int)g].id);
        /// <summary>
        /// BlackSun scales every other active gift: without it the factor is 1, and with it gifts
        /// whose enum value is below 27 get 0.5 and the rest get 2. BlackSun itself always gets 1,
        /// and an inactive gift gets 0, which makes every Scale call for it a no-op.
        /// </summary>
        public double Power(Gift g) => !Has(g) ? 0d : g == Gift.BlackSun ? 1 : !Has(Gift.BlackSun) ? 1 : (int)g < 27 ? .5 : 2;
        public double Scale(Gift g, double amount) => amount * Power(g);
        /// <summary>
        /// Checking the key also starts the cooldown: it returns true at most once per cd seconds
        /// for each key. For example, Ready("Wind", .12f) passes at time 3.00 and fails until 3.12.
        /// </summary>
        public bool Ready(string key, float cd) { if (cooldowns.TryGetValue(key, out var t) && t > time) return false; cooldowns[key] = time + cd; return true; }

        /// <summary>
        /// Rebuilds the active gifts from the equipped upgrades and then everything that depends on
        /// them. The refreshing flag makes nested calls return early while a rebuild is running.
        /// </summary>
        public void Refresh()
        {
            if (!initialized || refreshing || owner == null) return;
            // Captured before effective is cleared, so PlateArmor's hit counter resets only when
            // the gift newly becomes active.
            bool wasPlateArmorActive = Has(Gift.PlateArmor);
            refreshing = true;
            try
            {
                effective.Clear();
                foreach (var u in owner.playerComponents.inventory.upgrade.upgrades)
                {
                    if (u == null || u.reference == null) continue;
                    var d = Catalog.Find(u.reference.name);
                    if (d == null) continue;
                    var own = u.GetComponent<GiftAbility>();
                    // Regeneration counts from any upgrade; every other gift counts only when its
                    // GiftAbility belongs to this host.
                    if (d.gift != Gift.Regeneration && (own == null || own.host != this)) continue;
                    // Upgrade levels are clamped into 1..levels. For example, a level-0 upgrade
                    // counts as level 1.
                    if (AbilityAvailability.Enabled(d.gift)) effective[d.gift] = Mathf.Clamp(u.level, 1, d.levels);
                }
                // Each list is rolled only while it is empty. Because NewRoom clears both lists,
                // the picks stay fixed within a room and are rerolled in the next room.
                if (Has(Gift.Chaos) && chaos.Count == 0) Roll(chaos, false);
                if (!Has(Gift.Chaos)) chaos.Clear();
                if (Has(Gift.TrueChaos) && trueChaos.Count == 0) Roll(trueChaos, true);
                if (!Has(Gift.TrueChaos)) trueChaos.Clear();
                // Chaos picks are forced to their maximum level and TrueChaos picks to level 1,
                // overriding any level coming from a real upgrade.
                foreach (var g in chaos) effective[g] = Catalog.All[(int)g].levels;
                foreach (var g in trueChaos) effective[g] = 1;
                // Wyvern exists only as a combination: both halves must be active and at least one
                // must have come from the TrueChaos roll.
                if (Has(Gift.WyvernHead) && Has(Gift.WyvernTail) && (trueChaos.Contains(Gift.WyvernHead) || trueChaos.Contains(Gift.WyvernTail))) effective[Gift.Wyvern] = 1;
                if (!Has(Gift.Wyvern)) wyvernUntil = 0;
                if (Has(Gift.PlateArmor) && !wasPlateArmorActive) armorHits = 0;
                if (!Has(Gift.Defense)) defense.Clear();
                if (!Has(Gift.Scarecrow)) scarecrowHits.Clear();
                SkullRules.Apply(this);
                RebuildStats();
                ApplyDashStacks();
                bool reservedRegen = Equipped(Gift.Regeneration);
                if (Has(Gift.Regeneration) && !reservedRegen && virtualRegen == null)
                {
                    var reference = UpgradeResource.instance.upgradeReferences.First(r => r.name == "FanRegeneration");
                    virtualRegen = Plugin.Create(reference);
                    virtualRegen.transform.SetParent(owner.transform);
                    virtualRegen.Attach(owner);
                    virtualRegen.SetLevel(Level(Gift.Regeneration));
                }
                if (virtualRegen != null && (!Has(Gift.Regeneration) || reservedRegen)) { virtualRegen.Detach(); Destroy(virtualRegen.gameObject); virtualRegen = null; }
                SkullRules.Apply(this);
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// Picks up to six distinct gifts, without replacement, from the enabled pool of the
        /// requested cursed flag, leaving out the meta gifts. An empty pool gives an empty list.
        /// </summary>
        private void Roll(List<Gift> list, bool cursed)
        {
            list.Clear();
            var pool = Catalog.All.Where(d => AbilityAvailability.Enabled(d.gift) && d.cursed == cursed && d.gift != Gift.Chaos && d.gift != Gift.TrueChaos && d.gift != Gift.Wyvern && d.gift != Gift.WyvernReserve).Select(d => d.gift).ToList();
            var chapter = Singleton<Service>.Instance.levelManager.currentChapter;
            // The seed mixes the save's random seed with chapter type, stage index and path index,
            // plus a different constant for each cursed flag. Rolling again in the same stage and
            // path therefore gives the same picks.
            int seed = Data.GameData.Save.instance.randomSeed ^ ((int)chapter.type << 24) ^ (chapter.stageIndex << 16) ^ (chapter.currentStage.pathIndex << 8) ^ (cursed ? 0x1F23E : 0x3F921);
            var random = new System.Random(seed);
            for (int i = 0; i < 6 && pool.Count > 0; i++) { int k = random.Next(pool.Count); list.Add(pool[k]); pool.RemoveAt(k); }
        }

        /// <summary>
        /// Detaches the previous bundle before attaching a new one, so values never stack across
        /// rebuilds. It is called whenever a counter feeding these values changes.
        /// </summary>
        private void RebuildStats()
        {
            if (stats != null) owner.stat.DetachValues(stats);
            var values = new List<Stat.Value>();
            double damage = 0;
            // Each PlateArmor hit halves this bonus. For example, at level 2 with one hit taken
            // the bonus is 2 × 0.5 = 1.0 percent points, times Power.
            if (Has(Gift.PlateArmor)) damage += Scale(Gift.PlateArmor, Level(Gift.PlateArmor) * Math.Pow(.5, armorHits));
            // Kills are capped at 10. For example, at level 2 with 12 kills the bonus is 10 × 0.2
            // = 2.0.
            if (Has(Gift.Necromancy)) damage += Scale(Gift.Necromancy, Math.Min(10, kills) * (.1 * Level(Gift.Necromancy)));
            damage += Scale(Gift.MilkyWay, milk) + Scale(Gift.Scarecrow, Math.Min(10, scarecrowHits.Count) * .2)
                    + Scale(Gift.Chaos, chaosAttack) + Scale(Gift.Spider, awakenings * .8)
                    + Scale(Gift.RedCrown, Math.Min(6, sacrifices) * .66) + Scale(Gift.Void, Math.Min(30, destroyed) * .1);
            values.Add(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, damage));
            values.Add(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, damage));
            if (Has(Gift.Defense))
            {
                // Defense multiplies damage by 1 plus 0.15 per live stack at level 1, or 0.25 per
                // stack above level 1. For example, three stacks at level 2 give 1.75.
                double multiplier = 1 + Scale(Gift.Defense, defense.Count * (Level(Gift.Defense) == 1 ? .15 : .25));
                values.Add(new Stat.Value(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage, multiplier));
                values.Add(new Stat.Value(Stat.Category.Percent, Stat.Kind.MagicAttackDamage, multiplier));
            }
            Add(values, Gift.MilkyWay, Stat.Kind.EssenceCooldownSpeed, .25 * Level(Gift.MilkyWay));
            Add(values, Gift.Judgment, Stat.Kind.MovementSpeed, .4 * Level(Gift.Judgment));
            Add(values, Gift.Conductor, Stat.Kind.ChargingSpeed, .2 * Level(Gift.Conductor));
            Add(values, Gift.Storm, Stat.Kind.SwapCooldownSpeed, .2 * Level(Gift.Storm));
            Add(values, Gift.Tortoise, Stat.Kind.ChargingSpeed, -.7);
            Add(values, Gift.Genetic, Stat.Kind.SkillCooldownSpeed, -.3);
            Add(values, Gift.TimeExchange, Stat.Kind.SkillCooldownSpeed, -.4); Add(values, Gift.TimeExchange, Stat.Kind.SwapCooldownSpeed, -.4);
            Add(values, Gift.Secular, Stat.Kind.TakingHealAmount, -.5);
            if (Has(Gift.Panacea)) { values.Add(new Stat.Value(Stat.Category.Percent, Stat.Kind.KnockbackResistance, 0)); values.Add(new Stat.Value(Stat.Category.Percent, Stat.Kind.StunResistance, 0)); }
            // The health multiplier never falls below 0.05. For example, Doppelganger with Power 2
            // gives 1 − 1 = 0, which is clamped to 0.05.
            double health = Has(Gift.Doppelganger) ? Math.Max(.05, 1 - Scale(Gift.Doppelganger, .5)) : 1;
            if (Has(Gift.WyvernTail) && !Has(Gift.Wyvern)) health *= Math.Max(.05, 1 - Scale(Gift.WyvernTail, .25));
            values.Add(new Stat.Value(Stat.Category.Percent, Stat.Kind.Health, health));
            // Adds a flat 10 maximum health per dark kill; this value is zero unless BlackHeart is
            // active.
            values.Add(new Stat.Value(Stat.Category.Constant, Stat.Kind.Health, Scale(Gift.BlackHeart, darkKills * 10)));
            SkullRules.Stats(this, values);
            stats = new Stat.Values(values.ToArray());
            owner.stat.AttachValues(stats);
        }
        private void Add(List<Stat.Value> v, Gift g, Stat.Kind kind, double n) { if (Has(g)) v.Add(new Stat.Value(Stat.Category.PercentPoint, kind, Scale(g, n))); }

        /// <summary>
        /// Raid adds one dash charge on top of the recorded original. maxStack is set through
        /// reflection, and current stacks are clamped so they never exceed the new maximum.
        /// </summary>
        private void ApplyDashStacks()
        {
            foreach (var a in owner.actions.Where(a => a != null && a.type == Characters.Actions.Action.Type.Dash && a.cooldown != null && a.cooldown.time != null))
            {
                if (!dashOriginal.TryGetValue(a, out int original))
                {
                    original = a.cooldown.time.maxStack;
                    dashOriginal[a] = original;
                }
                int wanted = original + (Has(Gift.Raid) ? 1 : 0);
                AccessTools.Property(typeof(Characters.Cooldowns.Time), "maxStack").SetValue(a.cooldown.time, wanted, null);
                if (a.cooldown.stacks > wanted) a.cooldown.stacks = wanted;
            }
        }

        /// <summary>
        /// Resets per-room counters, rolls and cooldowns, and destroys this host's leftover
        /// effects. The first lightning is delayed 1 second, the first scarecrow 3 seconds and the
        /// first Abyss drain 10 seconds, and Refresh runs before the other rule sets hear about the
        /// room.
        /// </summary>
        private void NewRoom()
        {
            kills = 0; armorHits = 0; distance = 0; defense.Clear(); scarecrowHits.Clear(); hits.Clear(); thawTargets.Clear(); chaos.Clear(); trueChaos.Clear(); cooldowns.Clear(); milk = 0;
            chargeStarted = -1; turtleCharge = 0; lightningAt = time + 1; scarecrowAt = time + 3; abyssAt = time + 10;
            foreach (var effect in FindObjectsOfType<FanEffect>()) if (effect.host == this) Destroy(effect.gameObject);
            Refresh();
            WorldRules.NewRoom(this);
            FateSpecial.NewRoom(this);
            if (Has(Gift.Fate) && FateDesign.For(this)["roomShield"] > 0)
                owner.health.shield.Add(this, (float)(FateDesign.For(this)["roomShield"] * Power(Gift.Fate)), null);
        }

        private void Update()
        {
            if (!initialized || owner == null || owner.health.dead) return;
            float dt = owner.chronometer.master.deltaTime;
            // A zero delta, such as while paused, skips the whole frame, so no timer or effect
            // advances.
            if (dt <= 0) return;
            time += dt;
            int id = Map.Instance == null ? 0 : Map.Instance.GetInstanceID();
            // A room change is detected by the map instance id; when there is no map the id is 0.
            if (id != mapId) { mapId = id; NewRoom(); }
            float step = Vector3.Distance(owner.transform.position, lastPosition);
            lastPosition = owner.transform.position;
            // Moves of 5 units or more in one frame are ignored, so teleports don't count toward
            // the travel distance that Judgment uses.
            if (step < 5) distance += step;
            if (time >= randomAt) { randomAt = time + 5; chaosAttack = UnityEngine.Random.Range(.5f, 1.5f); chaosDamage = UnityEngine.Random.Range(-.15f, .5f); }
            // Expired Defense and Scarecrow stacks are dropped here before Refresh rebuilds stats,
            // so lost stacks show up within 0.2 seconds.
            if (time >= refreshAt) { refreshAt = time + .2f; defense.RemoveAll(t => t < time); scarecrowHits.RemoveAll(t => t < time); Refresh(); }
            // Charge held for up to 5 seconds maps to 0..1. For example, 2.5 seconds held gives
            // 0.5.
            if (Has(Gift.Tortoise) && chargeStarted >= 0) turtleCharge = Mathf.Min(5, time - chargeStarted) * .2f;
            if (Has(Gift.Judgment) && time >= lightningAt)
            {
                // The interval shrinks as the player travels and never drops below 0.25 seconds.
                // For example, 100 units travelled at level 1 gives 2 / (1 + 3) = 0.5 seconds.
                lightningAt = time + Mathf.Max(.25f, (Level(Gift.Judgment) == 1 ? 2 : 1) / (1 + distance * .03f));
                // Strikes the nearest 1 + min(5, distance / 10) enemies. For example, 100 units
                // travelled hits up to 6 enemies.
                foreach (var target in Enemies().OrderBy(e => (e.transform.position - owner.transform.position).sqrMagnitude).Take(1 + Math.Min(5, (int)(distance / 10))).ToArray())
                {
                    FanEffect.Flash(this, target.transform.position, Color.yellow, 1.5f);
                    Strike(target, 12 * Power(Gift.Judgment), "Judgment", false, Characters.Damage.AttackType.Additional);
                }
            }
            if (Has(Gift.Scarecrow) && time >= scarecrowAt)
            {
                scarecrowAt = time + 3;
                // A dummy is spawned only while enemies exist, and this host never has more than 6
                // dummies at once.
                if (Enemies().Any() && FindObjectsOfType<FanDummy>().Count(d => d.host == this) < 6) FanDummy.Create(this);
            }
            if (Has(Gift.MilkyWay))
            {
                var quint = owner.playerComponents.inventory.quintessence;
                bool cooling = quint != null && WorldRules.QuintessenceCooling(quint);
                // The MilkyWay bonus resets on the frame the essence cooldown ends, not while it
                // is still cooling.
                if (essenceWasCooling && !cooling) { milk = 0; RebuildStats(); }
                essenceWasCooling = cooling;
            }
            if (Has(Gift.Fission)) { fissionTime -= dt * (float)Power(Gift.Fission); if (fissionTime <= 0) { fissionTime = 0; owner.health.TryKill(); } }
            if (Has(Gift.Abyss) && time >= abyssAt) { abyssAt = time + 10; owner.health.TakeHealth(10 * Power(Gift.Abyss)); }
            // Invulnerability is detached every frame and attached again only while the Wyvern
            // window is open, so it always ends on time.
            owner.invulnerable.Detach(this); if (wyvernUntil > time) owner.invulnerable.Attach(this);
            // A tracked target that dies is dropped silently; one that thaws while alive takes a
            // Cold burst at its position.
            foreach (var target in thawTargets.ToArray()) if (target == null || target.health.dead) thawTargets.Remove(target);
            else if (target.status == null || !target.status.freezed) { thawTargets.Remove(target); Burst(target.transform.position, 2.5f, 8 * Level(Gift.Cold) * Power(Gift.Cold), "Cold", false); }
            SkullRules.Tick(this, dt);
            WorldRules.Tick(this, dt);
        }

        /// <summary>
        /// Scans every Character in the scene on each call, keeping live, active, collidable
        /// characters that are not the player, a minion, a dummy or a trap.
        /// </summary>
        public Character[] Enemies()
        {
            return FindObjectsOfType<Character>().Where(c => c != null && c != owner && c.gameObject.activeInHierarchy && c.health != null && !c.health.dead && c.type != Character.Type.Player && c.type != Character.Type.PlayerMinion && c.type != Character.Type.Dummy && c.type != Character.Type.Trap && c.collider != null).ToArray();
        }

        /// <summary>
        /// Deals damage from the owner using the owner's adaptive attribute and final stats. Null
        /// targets, dead targets and non-positive damage are ignored.
        /// </summary>
        public void Strike(Character target, double damage, string key, bool bypass = false, Characters.Damage.AttackType attack = Characters.Damage.AttackType.Additional)
        {
            if (target == null || target.health.dead || damage <= 0) return;
            var attr = owner.stat.GetAdaptiveForceAttribute();
            var d = new Damage(owner, damage, target.transform.position, attr, attack, Damage.MotionType.DarkAbility, "Fan" + key, owner.stat.GetFinal(attr == Damage.Attribute.Physical ? Stat.Kind.PhysicalAttackDamage : Stat.Kind.MagicAttackDamage) * owner.stat.GetFinal(Stat.Kind.AttackDamage), 0, owner.stat.GetFinal(Stat.Kind.CriticalChance) - 1, owner.stat.GetFinal(Stat.Kind.CriticalDamage), 1, true, false, 0, 0, (short)(bypass ? 1 : 0));
            // The bypass path runs Outgoing itself, evaluates the damage and subtracts health
            // directly, then calls Killed on death; the normal path goes through owner.Attack
            // instead.
            if (bypass) { Outgoing(target, ref d); d.Evaluate(target.health.immuneToCritical); target.health.TakeHealth(d.amount); if (target.health.dead) Killed(target, d.key); }
            else owner.Attack(target, ref d);
        }

        public void Burst(Vector3 pos, float radius, double damage, string key, bool stun = false)
        {
            FanEffect.Flash(this, pos, stun ? Color.white : new Color(.4f, .7f, 1), radius);
            foreach (var target in Enemies().Where(e => Vector3.Distance(e.transform.position, pos) <= radius))
            {
                Strike(target, damage, key);
                // Stun is applied only to targets that survive the strike.
                if (stun && !target.health.dead) Status(target, CharacterStatus.Kind.Stun);
            }
        }
        public void Status(Character target, CharacterStatus.Kind kind) { if (target != null && target.status != null && !target.health.dead) owner.GiveStatus(target, new CharacterStatus.ApplyInfo(kind)); }

        private void ChargeStart(Characters.Actions.Action a) => chargeStarted = time;
        /// <summary>
        /// Both ending and cancelling a charge leave a 4-second window in which Tortoise's charge
        /// bonus still applies to outgoing damage.
        /// </summary>
        private void ChargeCancel(Characters.Actions.Action a) { chargeStarted = -1; turtleUntil = time + 4; }
        private void ChargeStop(Characters.Actions.Action a) { if (Has(Gift.Conductor)) FanEffect.Orb(this, owner.transform.position, 5f, 6 * Level(Gift.Conductor) * Power(Gift.Conductor), "Conductor", Color.cyan); chargeStarted = -1; turtleUntil = time + 4; }

        private void OnAction(Characters.Actions.Action a)
        {
            if (a == null) return;
            // Basic and jump attacks fire at most one Wind projectile every 0.12 seconds, in the
            // direction the owner faces.
            if ((a.type == Characters.Actions.Action.Type.BasicAttack || a.type == Characters.Actions.Action.Type.JumpAttack) && Has(Gift.Wind) && Ready("Wind", .12f))
            {
                var dir = owner.lookingDirection == Character.LookingDirection.Right ? Vector2.right : Vector2.left;
                FanEffect.Projectile(this, owner.collider.bounds.center, dir, 10f, 10 * Power(Gift.Wind), "Wind", Color.white);
            }
            if (a.type == Characters.Actions.Action.Type.Skill && Has(Gift.Abyss))
            {
                // Any skill use postpones the Abyss health drain by a full 10 seconds.
                abyssAt = time + 10;
                // Every tenth skill places a zone on the nearest enemy and roots all enemies
                // within 3 units of that enemy for 10 seconds.
                if (++skillCount % 10 == 0)
                {
                    var target = Enemies().OrderBy(c => (c.transform.position - owner.transform.position).sqrMagnitude).FirstOrDefault();
                    if (target != null)
                    {
                        FanEffect.Zone(this, target.transform.position, 3f, 10f, 8 * Power(Gift.Abyss), "Abyss", new Color(.6f, .1f, .7f));
                        foreach (var e in Enemies().Where(e => Vector3.Distance(e.transform.position, target.transform.position) < 3))
                        {
                            Status(e, CharacterStatus.Kind.Unmoving);
                            if (e.status != null) e.status.unmoving.remainTime = 10;
                        }
                    }
                }
            }
            // Refill chance is 0.2 + 0.1 × level, scaled. For example, level 2 with Power 1 gives
            // a 40% chance to restore all dash charges.
            if (a.type == Characters.Actions.Action.Type.Dash && Has(Gift.Raid) && UnityEngine.Random.value < Scale(Gift.Raid, .2 + .1 * Level(Gift.Raid))) a.cooldown.stacks = a.cooldown.maxStack;
            // Only jump attacks with a Speed-category weapon trigger Brawler, with a cooldown of 8
            // seconds at level 1 and 5 seconds above it.
            if (a.type == Characters.Actions.Action.Type.JumpAttack && owner.playerComponents.inventory.weapon.polymorphOrCurrent.category == Weapon.Category.Speed && Has(Gift.Brawler) && Ready("Brawler", Level(Gift.Brawler) == 1 ? 8 : 5)) StartCoroutine(LandingShock());
            SkullRules.Action(this, a);
        }
        /// <summary>
        /// Waits up to 3 seconds of host time for the owner to land. If the owner is still airborne
        /// or gone by then, it ends without effect; otherwise it strikes and stuns only grounded
        /// enemies.
        /// </summary>
        private IEnumerator LandingShock()
        {
            float expires = time + 3;
            while (owner != null && !owner.movement.isGrounded && time < expires) yield return null;
            if (owner == null || !owner.movement.isGrounded) yield break;
            foreach (var enemy in Enemies().Where(e => e.movement != null && e.movement.isGrounded))
            {
                Strike(enemy, 18 * Power(Gift.Brawler), "Brawler");
                Status(enemy, CharacterStatus.Kind.Stun);
            }
            FanEffect.Flash(this, owner.transform.position, Color.yellow, 4);
        }

        private void OnSwap()
        {
            if (Has(Gift.Storm)) FanEffect.Storm(this, owner.transform.position, 3 + Level(Gift.Storm), 5 * Power(Gift.Storm));
            // Guillotine makes swapping free by resetting the swap cooldown, costs 7 health
            // (scaled), and opens a 2-second window of +50% outgoing damage.
            if (Has(Gift.Guillotine)) { owner.playerComponents.inventory.weapon.ResetSwapCooldown(); owner.health.TakeHealth(7 * Power(Gift.Guillotine)); swapUntil = time + 2; }
            Refresh();
            SkullRules.Swap(this);
        }

        /// <summary>
        /// Multiplies all active modifiers into one factor and applies it once at the end. Scale
        /// returns 0 for inactive gifts, so the unconditional lines are no-ops when their gift is
        /// absent.
        /// </summary>
        public void Outgoing(Character target, ref Damage d)
        {
            if (d.@null) return;
            double multiplier = 1;
            // Harmony applies only when final physical and magic attack damage are within about 1
            // of each other.
            if (Has(Gift.Harmony) && Math.Abs(owner.stat.GetFinal(Stat.Kind.PhysicalAttackDamage) - owner.stat.GetFinal(Stat.Kind.MagicAttackDamage)) <= 1.00001) multiplier *= 1.0 + Scale(Gift.Harmony, .2 * Level(Gift.Harmony));
            if (Has(Gift.Intimidation))
            {
                var weapon = owner.playerComponents.inventory.weapon.polymorphOrCurrent;
                double size = weapon != null && weapon.hitbox != null ? weapon.hitbox.size.y : owner.collider.size.y;
                // Weapon hitbox height × 0.075, capped at 0.15. For example, a height of 2 or more
                // gives the full 0.15.
                multiplier *= 1.0 + Scale(Gift.Intimidation, Math.Min(.15, Math.Max(0, size) * .075));
            }
            if (Has(Gift.Raid) && d.motionType == Damage.MotionType.Dash) multiplier *= 1.0 + Scale(Gift.Raid, .25 * Level(Gift.Raid));
            if (Has(Gift.Marksman) && (d.attackType == Characters.Damage.AttackType.Projectile || d.attacker.projectile != null)) multiplier *= 1.0 + Scale(Gift.Marksman, .15 * Level(Gift.Marksman));
            if (Has(Gift.Legion) && d.attacker.character != owner && d.attacker.character != null && d.attacker.character.type == Character.Type.PlayerMinion) multiplier *= 1.0 + Scale(Gift.Legion, .15 * Level(Gift.Legion));
            // Each empty item slot adds 0.5 to the Deadweight factor.
            if (Has(Gift.Deadweight)) multiplier *= 1.0 + Scale(Gift.Deadweight, owner.playerComponents.inventory.item.items.Count(i => i == null) * .5);
            if (Has(Gift.Decay))
            {
                var current = owner.playerComponents.inventory.weapon.polymorphOrCurrent;
                // Rarity is compared by its string name: Rare gives +1.2, Unique +0.6, Legendary
                // −0.5 (floored at 0 overall), and any other rarity gives 0.
                if (current != null) { string rarity = current.rarity.ToString(); multiplier *= Math.Max(0, 1 + Scale(Gift.Decay, rarity == "Rare" ? 1.2 : rarity == "Unique" ? .6 : rarity == "Legendary" ? -.5 : 0)); }
            }
            multiplier *= 1.0 + Scale(Gift.Osteoporosis, Math.Min(5, revivals) * .15);
            multiplier *= 1.0 + Scale(Gift.Fission, 2);
            multiplier *= 1.0 + Scale(Gift.Ossification, .7);
            multiplier *= Math.Max(0, 1 - Scale(Gift.Frostbite, .15));
            multiplier *= Math.Max(0, 1 + Scale(Gift.TrueChaos, chaosDamage));
            if (Has(Gift.Tortoise) && (chargeStarted >= 0 || time < turtleUntil)) multiplier *= 1.0 + Scale(Gift.Tortoise, Math.Min(1, turtleCharge));
            if (time < swapUntil) multiplier *= 1.0 + Scale(Gift.Guillotine, .5);
            if (d.motionType == Damage.MotionType.Item)
            {
                // Ossification zeroes item damage outright, which takes precedence over Humility.
                if (Has(Gift.Ossification)) multiplier = 0;
                else if (Has(Gift.Humility)) multiplier *= Math.Max(0, 1 - Scale(Gift.Humility, .3));
            }
            if (d.key == CharacterStatus.AttackKeyBleed) multiplier *= 1.0 + Scale(Gift.InternalBleeding, 1.2);
            if (target != null)
            {
                var mark = target.GetComponent<EnemyMark>();
                // Each penance stack adds 15% and applies regardless of active gifts. For example,
                // 3 stacks give 1.45.
                if (mark != null) multiplier *= 1 + mark.penance * .15;
                if (target.status != null)
                {
                    if (target.status.freezed) multiplier *= 1 + Scale(Gift.Frostbite, 1);
                    // Grows by 0.14 per second since the stun started, capped at 0.7, which is
                    // reached after 5 seconds.
                    if (target.status.stuned && Has(Gift.Coma)) multiplier *= 1 + Scale(Gift.Coma, Math.Min(.7, (mark == null ? 0 : time - mark.stunStarted) * .14));
                    if (d.key == CharacterStatus.AttackKeyPoison)
                    {
                        // Necrosis multiplies poison damage by the target's poison stacks, which
                        // range from 1 to 3.
                        if (Has(Gift.Necrosis)) multiplier *= Math.Max(1, mark == null ? 1 : mark.poisonStacks);
                        if (Has(Gift.Swamp) && FanEffect.InZone(this, target.transform.position, "Swamp")) multiplier *= 1 + Scale(Gift.Swamp, .25 * Level(Gift.Swamp));
                    }
                }
            }
            // ShadowDodge's window forces every hit to be critical.
            if (time < criticalUntil) { d.canCritical = true; d.SetGuaranteedCritical(Int32.MinValue, true); d.critical = true; }
            SkullRules.Damage(this, target, ref d, ref multiplier);
            if (ExplosionRules.depth > 0 || ExplosionRules.Named(d.key)) multiplier *= ExplosionRules.Multiplier(this);
            // A factor of zero or below nulls the hit entirely instead of applying a negative
            // multiplier.
            if (multiplier <= 0) { d.@null = true; d.@base = 0; return; }
            // Fixed-attribute damage is scaled through its base because it bypasses the
            // multiplier.
            if (d.attribute == Damage.Attribute.Fixed) d.@base *= multiplier; else d.multiplier *= multiplier;
        }

        public void Gave(Character target, Damage d, double dealt)
        {
            if (target == null || dealt <= 0) return;
            // MilkyWay gains 0.001 per point of essence damage dealt, capped at 0.5 + 0.5 × level.
            // For example, the level 1 cap of 1.0 is reached after 1000 damage.
            if (d.motionType == Damage.MotionType.Quintessence && Has(Gift.MilkyWay)) milk = Math.Min(.5 + .5 * Level(Gift.MilkyWay), milk + dealt * .001);
            SkullRules.Gave(this, target, d, dealt);
        }

        public void Blocked()
        {
            if (Has(Gift.Defense))
            {
                // Keeps at most 3 Defense stacks; the oldest is replaced, and each stack lasts 5
                // seconds.
                if (defense.Count == 3) defense.RemoveAt(0);
                defense.Add(time + 5);
                RebuildStats();
            }
            SkullRules.Block(this);
        }

        /// <summary>
        /// Returns true only when the hit was fully cancelled; otherwise it adjusts the multiplier
        /// and returns false.
        /// </summary>
        public bool Incoming(ref Damage d)
        {
            if (d.@null) return false;
            if (wyvernUntil > time)
            {
                var attacker = d.attacker.character;
                // During Wyvern form every hit is negated and 1.5 times its amount is struck back
                // at the attacking character.
                if (attacker != null && attacker != owner) Strike(attacker, d.amount * 1.5, "WyvernCounter");
                d.@null = true;
                return true;
            }
            if (Has(Gift.Panacea) && d.attacker.trap != null) { d.@null = true; return true; }
            if (Has(Gift.ShadowDodge) && UnityEngine.Random.value < Scale(Gift.ShadowDodge, .2 + .05 * Level(Gift.ShadowDodge))) { criticalUntil = time + Level(Gift.ShadowDodge); d.@null = true; return true; }
            // Only the first level + 1 hits in a room are halved, and each one also halves
            // PlateArmor's attack bonus through RebuildStats.
            if (Has(Gift.PlateArmor) && armorHits < Level(Gift.PlateArmor) + 1) { armorHits++; d.multiplier *= Math.Max(0, 1 - Scale(Gift.PlateArmor, .5)); RebuildStats(); }
            d.multiplier *= 1 + Scale(Gift.Osteoporosis, Math.Min(5, revivals) * .15);
            if (Has(Gift.WyvernHead) && !Has(Gift.Wyvern)) d.multiplier *= 1 + Scale(Gift.WyvernHead, .25);
            if (Has(Gift.Necrosis) && d.attacker.character != null && d.attacker.character.status != null && d.attacker.character.status.poisoned) d.multiplier *= 1 + Scale(Gift.Necrosis, .6);
            SkullRules.Incoming(this, ref d);
            return false;
        }

        public void Took(double damage)
        {
            if (damage <= 0) return;
            FateSpecial.Took(this);
            // Gold lost per hit is capped at the current balance, so it never goes negative.
            if (Has(Gift.Fate) && FateDesign.For(this)["hitGold"] > 0)
                GameData.Currency.gold.Consume(Math.Min(GameData.Currency.gold.balance, (int)(FateDesign.For(this)["hitGold"] * Power(Gift.Fate))));
            if (Has(Gift.Penance))
            {
                // Penance keeps hit times from the last 10 seconds; a third hit in that span
                // clears them and triggers the burst.
                hits.RemoveAll(t => time - t > 10); hits.Add(time);
                if (hits.Count >= 3)
                {
                    // Nearby enemies are collected before the burst, and only those still alive
                    // afterwards gain a penance stack, capped at 3.
                    hits.Clear(); var near = Enemies().Where(c => Vector3.Distance(c.transform.position, owner.transform.position) < 5).ToArray();
                    Burst(owner.transform.position, 5, 25 * Power(Gift.Penance), "Penance", true);
                    foreach (var target in near) if (target != null && !target.health.dead) { var mark = Mark(target); mark.penance = Math.Min(3, mark.penance + 1); }
                }
            }
        }

        /// <summary>
        /// Returns the target's existing mark or adds one, so each enemy carries exactly one.
        /// </summary>
        public EnemyMark Mark(Character e) { var m = e.GetComponent<EnemyMark>(); return m ? m : e.gameObject.AddComponent<EnemyMark>(); }

        public void Applied(Character target, CharacterStatus.ApplyInfo info)
        {
            if (target == null || target.status == null) return;
            var status = target.status;
            // Burn triggers three fireballs at most every 4 seconds, aimed at horizontal offsets
            // of −1, 0 and +1 around the target.
            if (info.kind == CharacterStatus.Kind.Burn && Has(Gift.Disaster) && Ready("Disaster", 4))
                for (int i = 0; i < 3; i++) FanEffect.Fireball(this, owner.collider.bounds.center, target.transform.position + Vector3.right * (i - 1), 1 + Level(Gift.Disaster), 8 * Power(Gift.Disaster));
            if (info.kind == CharacterStatus.Kind.Freeze && Has(Gift.Cold)) { target.CancelAction(); thawTargets.Add(target); }
            if (info.kind == CharacterStatus.Kind.Poison) { var mark = Mark(target); mark.poisonStacks = Math.Min(3, mark.poisonStacks + 1); if (Has(Gift.Swamp) && Ready("Swamp", 8)) FanEffect.Zone(this, target.transform.position, 2.5f, 8, 0, "Swamp", new Color(.1f, .7f, .2f)); }
            // The stun start time is recorded for Coma. Coma lengthens the stun by a factor of 1 +
            // Power, then has a scaled 50% chance to remove it at once.
            if (info.kind == CharacterStatus.Kind.Stun) { Mark(target).stunStarted = time; if (Has(Gift.Coma)) { status.stun.remainTime *= 1 + (float)Power(Gift.Coma); if (UnityEngine.Random.value < Scale(Gift.Coma, .5)) status.RemoveStun(); } }
            SkullRules.Applied(this, target, info);
        }

        public void Bleed(Character target) { if (Has(Gift.InternalBleeding) && UnityEngine.Random.value < Scale(Gift.InternalBleeding, .33)) owner.health.TakeHealth(1); }

        public void Killed(Character target, string key)
        {
            if (target == null) return;
            var dummy = target.GetComponent<FanDummy>();
            // Kills of this host's dummies never count toward any kill effect.
            if (dummy) return;
            if (Has(Gift.Necromancy))
            {
                kills++;
                // Spawns level + 1 ghost orbs, stacked 0.3 units apart vertically.
                for (int i = 0; i < Level(Gift.Necromancy) + 1; i++) FanEffect.Orb(this, target.transform.position + Vector3.up * .3f * i, 4, 12 * Power(Gift.Necromancy), "Ghost", Color.magenta);
            }
            if (Has(Gift.InternalBleeding) && key == CharacterStatus.AttackKeyBleed) owner.health.Heal(Power(Gift.InternalBleeding));
            if (Has(Gift.Fever) && target.status != null && target.status.burning)
            {
                FanEffect.Flash(this, target.transform.position, new Color(1, .3f, 0), 3);
                foreach (var near in Enemies().Where(e => e != target && Vector3.Distance(e.transform.position, target.transform.position) < 3))
                {
                    Strike(near, 12 * Power(Gift.Fever), "Fever");
                    Status(near, CharacterStatus.Kind.Burn);
                }
            }
            var mark = target.GetComponent<EnemyMark>();
            // Killing a dark-marked enemy permanently raises maximum health by 10 (scaled),
            // updates stats at once and heals 30.
            if (Has(Gift.BlackHeart) && mark != null && mark.dark) { darkKills++; RebuildStats(); owner.stat.Update(); owner.health.Heal(30 * Power(Gift.BlackHeart)); }
            SkullRules.Killed(this, target);
        }

        /// <summary>
        /// Keeps at most 10 Scarecrow stacks, each expiring 10 seconds after the hit.
        /// </summary>
        public void ScarecrowHit() { if (scarecrowHits.Count == 10) scarecrowHits.RemoveAt(0); scarecrowHits.Add(time + 10); RebuildStats(); }
        public void Revived() { if (Has(Gift.Osteoporosis)) { revivals = Math.Min(5, revivals + 1); Refresh(); } }
        /// <summary>
        /// Acts only when the hit would take all remaining health. Returns true when the death was
        /// prevented, either by Wyvern here or by SkullRules.
        /// </summary>
        public bool Lethal(ref double amount)
        {
            if (amount < owner.health.currentHealth || owner.health.currentHealth <= 0) return false;
            // Wyvern fires at most once every 20 seconds: health is set to 10% of maximum (at
            // least 1), followed by 10 seconds of invulnerable counterattacking form.
            if (Has(Gift.Wyvern) && time >= wyvernReady)
            {
                amount = 0;
                wyvernUntil = time + 10;
                wyvernReady = time + 20;
                owner.health.SetCurrentHealth(Math.Max(1, owner.health.maximumHealth * .1 * Power(Gift.Wyvern)));
                Revived();
                WyvernForm.Begin(this);
                FanEffect.Zone(this, owner.transform.position, 3, 10, 8 * Power(Gift.Wyvern), "Wyvern", Color.red);
                return true;
            }
            return SkullRules.Lethal(this, ref amount);
        }

        /// <summary>
        /// Builds one line per active summary gift in a fixed order; the trailing newline is
        /// trimmed, and no active gifts gives an empty string.
        /// </summary>
        public string ActiveSummary()
        {
            string s = "";
            if (Has(Gift.Destiny)) s += "운명: " + SkullRules.State(this).family + "\n";
            if (Has(Gift.Fate))
            {
                var design = FateDesign.For(this);
                s += "숙명: " + design.title + "\n" + design.description + "\n" + FateSpecial.Summary(this) + "\n";
            }
            if (Has(Gift.Chaos)) s += "혼돈: " + String.Join(" · ", chaos.Select(g => Catalog.All[(int)g].title).ToArray()) + "\n";
            if (Has(Gift.TrueChaos)) s += "진정한혼돈: " + String.Join(" · ", trueChaos.Select(g => Catalog.All[(int)g].title).ToArray()) + "\n";
            return s.TrimEnd();
        }

        private void OnDestroy()
        {
            if (Player == this) Player = null;
            if (owner == null) return;
            // Unsubscribes every handler added in Initialize, removes the invulnerability and stat
            // bundle, and restores each dash's original maxStack.
            owner.onStartAction -= OnAction; owner.onStartCharging -= ChargeStart; owner.onStopCharging -= ChargeStop; owner.onCancelCharging -= ChargeCancel; owner.playerComponents.inventory.weapon.onSwap -= OnSwap; owner.invulnerable.Detach(this);
            if (stats != null) owner.stat.DetachValues(stats);
            foreach (var pair in dashOriginal)
                if (pair.Key != null && pair.Key.cooldown.time != null) AccessTools.Property(typeof(Characters.Cooldowns.Time), "maxStack").SetValue(pair.Key.cooldown.time, pair.Value, null);
            WorldRules.Cleanup(this);
            SkullRules.Cleanup(this);
        }
    }
}
