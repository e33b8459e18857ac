/*
 * Runs the Fate gift's per-family trade-off abilities for each EffectHost, each with its own
 * lazily created State record. The family comes from SkullRules, and Sync wipes the transient
 * state whenever it changes. Input hooks (actions, outgoing and incoming damage, heals, kills,
 * grabs, blocks) read and change that State. Some of them queue timed Pending entries, which Tick
 * resolves once their time arrives; Tick also enforces deadlines, drawbacks and periodic pulses.
 * Room changes and skull swaps clear the transient state. Bandages and souls survive those clears
 * and round-trip through Save and Load as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Actions;
using Characters.Gear.Weapons;
using UnityEngine;

namespace FanDarkAbilities
{
    internal static class FateSpecial
    {
        /// <summary>
        /// Fields are shared between families and change meaning with the family. For example,
        /// until is Monkey's guard window, the Rockstar and Water stage end, Werewolf's hunt expiry
        /// and Shield's counter window. Anchor and point serve Ent, Genie, Skul and Spear. This is
        /// why every family change must go through Empty.
        /// </summary>
        internal sealed class State
        {
            public int bandages;
            public int souls;
            public int resentment;
            public int beats;
            public float nextPulse;
            public float deadline;
            public float until;
            public float travel;
            public float still;
            public bool anchor;
            public bool stage;
            public bool armed;
            public Vector3 point;
            public Vector3 origin;
            public Vector3 last;
            public Character prey;
            public string family = "";
            /// <summary>
            /// Frost only: how many native hits each frozen enemy has taken while frozen. The
            /// count is dropped once the enemy thaws.
            /// </summary>
            public readonly Dictionary<Character, int> ice = new Dictionary<Character, int>();
            /// <summary>
            /// Clown only: card stacks per enemy, which are paid out on dash or punish the owner
            /// when they expire.
            /// </summary>
            public readonly Dictionary<Character, Card> cards = new Dictionary<Character, Card>();
            /// <summary>
            /// Delayed effects waiting for Tick, which resolves an entry once h.time reaches its at
            /// value.
            /// </summary>
            public readonly List<Pending> pending = new List<Pending>();
        }
        /// <summary>
        /// The count is capped at 5 by Damage, and until is the absolute expiry time.
        /// </summary>
        internal sealed class Card { public int count; public float until; }
        /// <summary>
        /// Here at is an absolute h.time, and kind selects the branch that Tick runs.
        /// </summary>
        internal sealed class Pending { public float at; public string kind; public Vector3 point; }
        /// <summary>
        /// Entries live until Cleanup removes the host.
        /// </summary>
        private static readonly Dictionary<EffectHost, State> states = new Dictionary<EffectHost, State>();
        /// <summary>
        /// Creates the state on first use, so callers never receive null.
        /// </summary>
        internal static State Get(EffectHost h)
        {
            State s;
            if (!states.TryGetValue(h, out s))
            {
                s = new State();
                states[h] = s;
            }
            return s;
        }
        /// <summary>
        /// Reads the family from SkullRules directly, so it is correct even before Sync has copied
        /// the family into State.
        /// </summary>
        private static bool Active(EffectHost h, string family)
        {
            return h != null && h.owner != null && h.Has(Gift.Fate) && SkullRules.State(h).family == family;
        }
        /// <summary>
        /// Only the owner's own basic, dash-attack, rush and jump hits count. Damage and Gave
        /// ignore hits with any other motion type.
        /// </summary>
        private static bool NativeHit(EffectHost h, Damage d)
        {
            return d.attacker.character == h.owner &&
                (d.motionType == Characters.Damage.MotionType.Basic || d.motionType == Characters.Damage.MotionType.DashAttack ||
                d.motionType == Characters.Damage.MotionType.Rush || d.motionType == Characters.Damage.MotionType.Jump);
        }
        private static double Power(EffectHost h)
        {
            return h.Power(Gift.Fate);
        }
        /// <summary>
        /// Clears everything except bandages, souls and family. Resetting last to the current
        /// position means the first Rider tick measures no stale distance.
        /// </summary>
        private static void Empty(EffectHost h, State s)
        {
            s.anchor = s.stage = s.armed = false;
            s.prey = null;
            s.beats = 0; s.resentment = 0;
            s.deadline = s.until = s.nextPulse = s.travel = s.still = 0f;
            s.ice.Clear(); s.cards.Clear(); s.pending.Clear();
            s.last = h.owner.transform.position;
        }
        /// <summary>
        /// Does nothing unless the family changed. Switching from Mummy to GraveDigger keeps the
        /// counters but drops anchors and queued effects. Losing the gift gives the family "",
        /// which also zeroes bandages and souls.
        /// </summary>
        internal static void Sync(EffectHost h)
        {
            State s = Get(h);
            string family = h.Has(Gift.Fate) ? SkullRules.State(h).family : "";
            if (s.family == family) return;
            Empty(h, s);
            s.family = family;
            if (family == "")
            {
                s.bandages = 0; s.souls = 0;
            }
        }
        /// <summary>
        /// Sync runs first so the family is current, then Empty runs unconditionally.
        /// </summary>
        internal static void NewRoom(EffectHost h)
        {
            Sync(h);
            Empty(h, Get(h));
        }
        /// <summary>
        /// Converts the relative delay into an absolute time.
        /// </summary>
        private static void Later(EffectHost h, string kind, float delay, Vector3 point)
        {
            Get(h).pending.Add(new Pending { kind = kind, at = h.time + delay, point = point });
        }
        /// <summary>
        /// Applies Unmoving and then overrides its remaining time, when the status object exists.
        /// </summary>
        private static void Root(EffectHost h, Vector3 point, float radius, float seconds)
        {
            foreach (Character e in h.Enemies().Where(delegate(Character e) { return Vector3.Distance(e.transform.position, point) < radius; }))
            {
                h.Status(e, CharacterStatus.Kind.Unmoving);
                if (e.status != null && e.status.unmoving != null) e.status.unmoving.remainTime = seconds;
            }
        }
        private static void StunSelf(EffectHost h)
        {
            h.owner.GiveStatus(h.owner, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Stun));
        }
        /// <summary>
        /// Teleports by writing the transform position directly.
        /// </summary>
        private static void Return(EffectHost h, Vector3 point)
        {
            h.owner.transform.position = point;
            FanEffect.Flash(h, point, Color.cyan, 1f);
        }
        /// <summary>
        /// Cuts the cooldown by the given seconds on every owned action of this type that has a
        /// cooldown timer.
        /// </summary>
        private static void Refill(EffectHost h, Characters.Actions.Action.Type type, float seconds)
        {
            foreach (Characters.Actions.Action a in h.owner.actions.Where(delegate(Characters.Actions.Action a) { return a != null && a.type == type && a.cooldown != null && a.cooldown.time != null; }))
            {
                a.cooldown.time.ReduceCooldown(seconds);
            }
        }
        /// <summary>
        /// Each family block is tested on its own. For a given action, only the block for the
        /// current family does anything.
        /// </summary>
        internal static void Action(EffectHost h, Characters.Actions.Action a)
        {
            Sync(h);
            if (!h.Has(Gift.Fate)) return;
            State s = Get(h);
            string family = s.family;
            bool dash = a.type == Characters.Actions.Action.Type.Dash;
            bool attack = a.type == Characters.Actions.Action.Type.Attack || a.type == Characters.Actions.Action.Type.SubAttack;
            bool swap = a.type == Characters.Actions.Action.Type.Swap;
            // The dash opens a 0.7 s window in which Damage zeroes native hits. When it ends, the
            // queued Monkey entry fires three orbs at the dash start. Checking !armed stops a
            // second dash from queuing more.
            if (family == "Monkey" && dash && !s.armed)
            {
                s.armed = true;
                s.until = h.time + 0.7f;
                Later(h, "Monkey", .7f, h.owner.transform.position);
            }
            if (family == "Ent")
            {
                // A swap plants a single anchor, and the next dash consumes it.
                if (swap && !s.anchor)
                {
                    s.anchor = true; s.point = h.owner.transform.position;
                    FanEffect.Flash(h, s.point, Color.green, 1);
                }
                if (dash && s.anchor)
                {
                    Vector3 p = s.point;
                    s.anchor = false;
                    Return(h, p);
                    Root(h, p, 3, 2);
                    h.Burst(p, 3, 18 * Power(h), "FateRoots");
                }
            }
            if (family == "Minotaur")
            {
                // Each dash re-arms with a 3 s deadline. A swap before the deadline queues the
                // bull burst; otherwise Tick stuns the owner.
                if (dash) { s.armed = true; s.deadline = h.time + 3; }
                if (swap && s.armed) { s.armed = false; Later(h, "Bull", .35f, h.owner.transform.position); }
            }
            // Marks the dash start. Tick pulls the owner back there 1.2 s later.
            if (family == "Genie" && dash && !s.anchor)
            {
                s.anchor = true; s.point = h.owner.transform.position; s.deadline = h.time + 1.2f;
                FanEffect.Flash(h, s.point, Color.yellow, 1);
            }
            // Thanks to short-circuiting, beats only count attacks made while no stage is up. The
            // eighth such attack opens a 4 s stage, and setting nextPulse to now makes the first
            // pulse fire on the next tick.
            if (family == "Rockstar" && attack && !s.stage && ++s.beats >= 8)
            {
                s.beats = 0; s.stage = true; s.point = h.owner.transform.position;
                s.until = h.time + 4; s.nextPulse = h.time;
            }
            // Every dash counts. The third one fires three cannon shots and restarts the count.
            if (family == "DavyJones" && dash && ++s.beats >= 3)
            {
                s.beats = 0;
                // Picks the three enemies nearest the owner by squared distance.
                Character[] targets = h.Enemies().OrderBy(delegate(Character e) { return (e.transform.position - h.owner.transform.position).sqrMagnitude; }).Take(3).ToArray();
                for (int i = 0; i < 3; i++)
                {
                    // Missing targets fall back to points offset from the owner by (i-1)*2 on x.
                    // With one enemy, shots 1 and 2 land at the owner and 2 units to the right.
                    Vector3 p = targets.Length > i ? targets[i].transform.position : h.owner.transform.position + Vector3.right * (i - 1) * 2;
                    FanEffect.Flash(h, p, Color.red, 1.5f);
                    // The shots land after 1, 1.2 and 1.4 s.
                    Later(h, "Cannon", 1 + i * .2f, p);
                }
            }
            if (family == "Skul")
            {
                // While this anchor exists, Damage zeroes basic hits.
                if (dash && !s.anchor)
                {
                    s.anchor = true; s.point = h.owner.transform.position;
                    FanEffect.Flash(h, s.point, Color.white, .6f);
                }
                if (swap && s.anchor)
                {
                    s.anchor = false; Vector3 p = s.point;
                    // The swap teleports back and cuts the dash cooldown by 2 s.
                    Return(h, p); Refill(h, Characters.Actions.Action.Type.Dash, 2);
                    h.Burst(p, 2, 16 * Power(h), "FateBone");
                }
            }
            if (family == "Spear")
            {
                // The swap records where it happened. SpearMark then places the mark wherever the
                // owner stands 0.3 s later.
                if (swap) { s.origin = h.owner.transform.position; Later(h, "SpearMark", .3f, s.origin); }
                if (attack && s.anchor)
                {
                    s.anchor = false;
                    // The throw goes from the mark back toward the swap origin. If the two
                    // coincide, it uses the facing direction instead.
                    Vector2 dir = (s.origin - s.point).normalized;
                    if (dir.sqrMagnitude < .01f) dir = h.owner.lookingDirection == Character.LookingDirection.Right ? Vector2.right : Vector2.left;
                    FanEffect.Projectile(h, s.point, dir, 14, 35 * Power(h), "FateSpear", Color.yellow);
                }
            }
            // The extra hit on live prey is rate-limited to once per second.
            if (family == "Werewolf" && swap && s.prey != null && !s.prey.health.dead && h.Ready("FateHunt", 1))
            {
                FanEffect.Orb(h, s.prey.transform.position, 1, 15 * Power(h), "FateHunt", Color.red);
                h.Status(s.prey, CharacterStatus.Kind.Wound);
            }
            if (family == "Clown" && dash)
            {
                // Iterates over a copy, and only living targets are struck, for 12 per card.
                foreach (KeyValuePair<Character, Card> pair in s.cards.ToArray())
                {
                    if (pair.Key != null && !pair.Key.health.dead)
                    {
                        FanEffect.Flash(h, pair.Key.transform.position, Color.magenta, 1);
                        h.Strike(pair.Key, 12 * pair.Value.count * Power(h), "FateCards", false, Characters.Damage.AttackType.Additional);
                    }
                }
                // Clearing the stacks means Tick never applies the expiry penalty to cards that
                // were cashed in.
                s.cards.Clear();
            }
            if (family == "Water")
            {
                if (dash)
                {
                    // Every dash replaces the pool, which lasts 4 s and pulses from the next tick.
                    s.stage = true; s.point = h.owner.transform.position;
                    s.until = h.time + 4; s.nextPulse = h.time;
                    FanEffect.Flash(h, s.point, Color.blue, 2);
                }
                if (swap && s.stage)
                {
                    s.stage = false;
                    // The wave travels from the pool toward the owner's current position.
                    Vector2 dir = (h.owner.transform.position - s.point).normalized;
                    if (dir.sqrMagnitude < .01f) dir = h.owner.lookingDirection == Character.LookingDirection.Right ? Vector2.right : Vector2.left;
                    FanEffect.Projectile(h, s.point, dir, 10, 35 * Power(h), "FateWave", Color.cyan);
                }
            }
            // Each dash spends one stored soul.
            if (family == "GraveDigger" && dash && s.souls > 0)
            {
                s.souls--;
                FanEffect.Orb(h, h.owner.transform.position, 4, 18 * Power(h), "FateSoul", Color.magenta);
            }
        }
        internal static void Tick(EffectHost h, float dt)
        {
            Sync(h);
            State s = Get(h);
            if (!h.Has(Gift.Fate)) return;
            string family = s.family;
            // Redraws the anchor marker at most every 0.3 s.
            if (s.anchor && h.Ready("FateAnchorMarker", .3f))
            {
                FanEffect.Flash(h, s.point, family == "Ent" ? Color.green : Color.cyan, .45f);
            }
            // Snapshots the due entries first so they can be removed from the list inside the
            // loop.
            Pending[] due = s.pending.Where(delegate(Pending p) { return h.time >= p.at; }).ToArray();
            for (int n = 0; n < due.Length; n++)
            {
                Pending p = due[n];
                s.pending.Remove(p);
                if (p.kind == "Monkey")
                {
                    s.armed = false;
                    // The three orbs are stacked 0.3 units apart vertically at the dash start.
                    for (int i = 0; i < 3; i++) FanEffect.Orb(h, p.point + Vector3.up * .3f * i, 3, 12 * Power(h), "FateMonkey", Color.gray);
                }
                // The bull burst is centred on the owner's position now, not on where the swap
                // happened.
                if (p.kind == "Bull") h.Burst(h.owner.transform.position, 3, 30 * Power(h), "FateBull", true);
                if (p.kind == "Cannon")
                {
                    h.Burst(p.point, 1.5f, 30 * Power(h), "FateCannon");
                    // An owner standing within 1.5 units of the impact takes 5 × power damage.
                    if (Vector3.Distance(h.owner.transform.position, p.point) < 1.5f) h.owner.health.TakeHealth(5 * Power(h));
                }
                // The anchor goes where the owner stands now, and origin keeps the swap position.
                if (p.kind == "SpearMark") { s.anchor = true; s.point = h.owner.transform.position; s.origin = p.point; FanEffect.Flash(h, s.point, Color.yellow, .5f); }
                if (p.kind == "Ice") h.Burst(p.point, 2.5f, 30 * Power(h), "FateIce");
                if (p.kind == "Alchemy")
                {
                    h.Burst(p.point, 2.5f, 24 * Power(h), "FateReaction");
                    foreach (Character e in h.Enemies().Where(delegate(Character e) { return Vector3.Distance(e.transform.position, p.point) < 2.5f; }))
                        h.Status(e, CharacterStatus.Kind.Poison);
                }
            }
            // A Minotaur dash that was not followed by a swap in time stuns the owner.
            if (family == "Minotaur" && s.armed && h.time >= s.deadline) { s.armed = false; StunSelf(h); }
            if (family == "Genie" && s.anchor && h.time >= s.deadline)
            {
                // Teleports back and opens a 0.5 s block window, which Incoming consumes on the
                // next hit.
                s.anchor = false; Return(h, s.point); SkullRules.State(h).blockUntil = h.time + .5f;
                h.Burst(s.point, 2.5f, 20 * Power(h), "FateSand", true);
            }
            // The stage ends at until. Moving more than 3 units from it ends it early with a
            // self-stun; otherwise it pulses once per second.
            if (family == "Rockstar" && s.stage)
            {
                if (h.time >= s.until) s.stage = false;
                else if (Vector3.Distance(h.owner.transform.position, s.point) > 3) { s.stage = false; StunSelf(h); }
                else if (h.time >= s.nextPulse) { s.nextPulse = h.time + 1; h.Burst(s.point, 3, 12 * Power(h), "FateEncore"); }
            }
            if (family == "Water" && s.stage)
            {
                // The pool pulses every 0.5 s until it expires.
                if (h.time >= s.until) s.stage = false;
                else if (h.time >= s.nextPulse) { s.nextPulse = h.time + .5f; h.Burst(s.point, 2, 6 * Power(h), "FatePool"); }
            }
            // Drops Frost counters for enemies that died or thawed.
            foreach (Character c in s.ice.Keys.ToArray())
            {
                if (c == null || c.health.dead || c.status == null || !c.status.freezed) s.ice.Remove(c);
            }
            // Expired stacks on a living enemy cost a Clown owner count × power health; for
            // example, 5 cards at power 1 cost 5.
            foreach (KeyValuePair<Character, Card> pair in s.cards.ToArray())
            {
                if (pair.Key == null || pair.Key.health.dead || h.time >= pair.Value.until)
                {
                    s.cards.Remove(pair.Key);
                    if (pair.Key != null && !pair.Key.health.dead && family == "Clown") h.owner.health.TakeHealth(pair.Value.count * Power(h));
                }
            }
            // The shared until field also bounds how long the prey lasts.
            if (s.prey != null && (s.prey.health.dead || h.time >= s.until)) s.prey = null;
            if (family == "Rider")
            {
                // A single jump of 5 units or more is treated like standing still rather than
                // travel.
                float moved = Vector3.Distance(h.owner.transform.position, s.last);
                s.last = h.owner.transform.position;
                if (moved > .001f && moved < 5) { s.still = 0; s.travel += moved; } else s.still += dt;
                // Every 3 units travelled leaves a burning zone behind.
                if (s.travel >= 3)
                {
                    s.travel = 0;
                    FanEffect.Zone(h, h.owner.transform.position, 1, 3, 6 * Power(h), "FateRoad", new Color(1, .3f, 0));
                }
                // Standing still for 1.5 s or more with enemies present costs 2 × power health, at
                // most once per second.
                if (s.still >= 1.5f && h.Enemies().Length > 0 && h.Ready("FateRoadDebt", 1))
                    h.owner.health.TakeHealth(2 * Power(h));
            }
        }
        /// <summary>
        /// The multiplier scales the damage, and setting it to 0 cancels the hit. Drawbacks are
        /// applied before the target check; bonuses are applied after it.
        /// </summary>
        internal static void Damage(EffectHost h, Character target, ref Damage d, ref double multiplier)
        {
            if (!h.Has(Gift.Fate) || !NativeHit(h, d) || multiplier <= 0 || d.@null || d.@base <= 0) return;
            State s = Get(h);
            string family = s.family;
            bool basic = d.motionType == Characters.Damage.MotionType.Basic;
            bool dashAttack = d.motionType == Characters.Damage.MotionType.DashAttack;
            if (family == "Monkey" && s.armed && h.time < s.until) multiplier = 0;
            if (family == "Skul" && s.anchor) { if (basic)  multiplier = 0; }
            // Native hits do nothing outside the 1.5 s window that Block opens.
            if (family == "Shield" && h.time >= s.until) multiplier = 0;
            if (family == "Spear") { if (basic) multiplier = 0; }
            if (family == "Water" || family == "GraveDigger") { if (dashAttack) multiplier = 0; }
            if (target == null || target.health.dead || target.invulnerable.value || target.evasion.value || target.cinematic.value) return;
            // The first two hits on a frozen target deal nothing. On the third (n is 2), the
            // counter reaches three, so KeepFrozen lets the freeze break, and an immediate Ice
            // burst is queued.
            if (family == "Frost" && target.status != null && target.status.freezed)
            {
                int n;
                s.ice.TryGetValue(target, out n);
                s.ice[target] = n + 1;
                if (n < 2) multiplier = 0; else Later(h, "Ice", 0, target.transform.position);
            }
            if (family == "Werewolf")
            {
                // A new prey is chosen when there is none, it is dead or the hunt expired. While
                // the hunt lasts, hits on any other enemy deal nothing.
                if (s.prey == null || s.prey.health.dead || h.time >= s.until)
                {
                    s.prey = target; s.until = h.time + 5;
                    FanEffect.Flash(h, target.transform.position, Color.red, .5f);
                }
                else if (s.prey != target) multiplier = 0;
            }
            // Dash-attack hits always deal nothing. At most every 0.4 s per target, burning is
            // consumed into a delayed reaction, or else poison is turned into burn.
            if (family == "Alchemist" && dashAttack)
            {
                multiplier = 0;
                if (h.Ready("FateReaction" + target.GetInstanceID(), .4f) && target.status != null)
                {
                    if (target.status.burning)
                    {
                        target.status.Remove(CharacterStatus.Kind.Burn);
                        Later(h, "Alchemy", 0, target.transform.position);
                    }
                    else if (target.status.poisoned)
                    {
                        target.status.Remove(CharacterStatus.Kind.Poison);
                        h.Status(target, CharacterStatus.Kind.Burn);
                    }
                }
            }
            // Basic hits deal nothing and add a card, at most every 0.15 s per target. The count
            // is capped at 5, and each card refreshes the 4 s expiry.
            if (family == "Clown" && basic)
            {
                multiplier = 0;
                if (!h.Ready("FateCard" + target.GetInstanceID(), .15f)) return;
                Card card;
                if (!s.cards.TryGetValue(target, out card)) s.cards[target] = card = new Card();
                card.count = Math.Min(5, card.count + 1);
                card.until = h.time + 4;
                FanEffect.Flash(h, target.transform.position, Color.magenta, .3f);
            }
        }
        /// <summary>
        /// Returns true for targets with no counter or fewer than three recorded hits.
        /// </summary>
        internal static bool KeepFrozen(EffectHost h, Character target)
        {
            if (!Active(h, "Frost") || target == null) return false;
            int n;
            return !Get(h).ice.TryGetValue(target, out n) || n < 3;
        }
        /// <summary>
        /// Runs after damage has landed, with the same native-hit filter as Damage.
        /// </summary>
        internal static void Gave(EffectHost h, Character target, Damage d)
        {
            if (!h.Has(Gift.Fate) || !NativeHit(h, d) || target == null || target.health.dead) return;
            State s = Get(h);
            // Basic hits poison the target, giving dash-attack hits something to convert.
            if (s.family == "Alchemist" && d.motionType == Characters.Damage.MotionType.Basic) h.Status(target, CharacterStatus.Kind.Poison);
            if (s.family == "Shield" && d.motionType == Characters.Damage.MotionType.Basic && h.time < s.until)
            {
                // Setting until to 0 spends the block window, so each block yields at most one
                // counter burst.
                s.until = 0;
                h.Burst(target.transform.position, 2.5f, 35 * Power(h), "FateCounter", true);
            }
        }
        internal static void Took(EffectHost h)
        {
            // Each hit taken adds one point of resentment, up to 3.
            if (Active(h, "Ascetic")) Get(h).resentment = Math.Min(3, Get(h).resentment + 1);
        }
        internal static void Grab(EffectHost h)
        {
            // Releases every stored point at once, 12 per point, with at most one attempt every
            // 0.25 s.
            if (!Active(h, "Ascetic") || !h.Ready("FateGrab", .25f)) return;
            State s = Get(h);
            int amount = s.resentment;
            s.resentment = 0;
            if (amount > 0) h.Burst(h.owner.transform.position, 3, 12 * amount * Power(h), "FateResentment", true);
        }
        internal static void Block(EffectHost h)
        {
            if (Active(h, "Shield")) Get(h).until = h.time + 1.5f;
        }
        internal static void Incoming(EffectHost h, ref Damage d)
        {
            if (Active(h, "Genie") && h.time < SkullRules.State(h).blockUntil)
            {
                SkullRules.State(h).blockUntil = 0; d.@null = true; h.Blocked();
            }
        }
        internal static void Heal(EffectHost h, ref double amount)
        {
            if (amount <= 0) return;
            // Every heal is cancelled and instead adds a bandage, at most once per 0.5 s and up to
            // 6.
            if (Active(h, "Mummy"))
            {
                if (h.Ready("FateBandage", .5f)) Get(h).bandages = Math.Min(6, Get(h).bandages + 1);
                amount = 0;
            }
            // Healing is blocked while any resentment is stored.
            if (Active(h, "Ascetic") && Get(h).resentment > 0) amount = 0;
        }
        internal static void Killed(EffectHost h, Character target)
        {
            if (!h.Has(Gift.Fate)) return;
            State s = Get(h);
            // Kills add a bandage, up to 6, and a soul, up to 3.
            if (s.family == "Mummy") s.bandages = Math.Min(6, s.bandages + 1);
            if (s.family == "GraveDigger") s.souls = Math.Min(3, s.souls + 1);
            if (s.family == "Werewolf" && s.prey == target)
            {
                s.prey = null; h.owner.health.Heal(2 * Power(h), true);
            }
            // Kills always remove the target's cards and ice counters, whatever the family.
            s.cards.Remove(target);
            s.ice.Remove(target);
        }
        internal static bool Lethal(EffectHost h, ref double amount)
        {
            // Needs a full set of 6 bandages. All of them are spent, the damage is cancelled and
            // health is set to 20% of maximum with a floor of 1: a maximum of 100 gives 20. The
            // owner is then invincible for 1 s.
            if (!Active(h, "Mummy") || Get(h).bandages < 6) return false;
            Get(h).bandages = 0;
            amount = 0; h.owner.health.SetCurrentHealth(Math.Max(1, h.owner.health.maximumHealth * .2));
            SkullRules.State(h).invincibleUntil = h.time + 1; h.Revived();
            return true;
        }
        /// <summary>
        /// Resets the state just as NewRoom does.
        /// </summary>
        internal static void Swap(EffectHost h) { Sync(h); Empty(h, Get(h)); }
        /// <summary>
        /// The format is "bandages,souls", for example "4,2".
        /// </summary>
        internal static string Save(EffectHost h) { State s = Get(h); return s.bandages + "," + s.souls; }
        /// <summary>
        /// Values are clamped to their caps. Missing or unparsable fields leave the current value
        /// unchanged.
        /// </summary>
        internal static void Load(EffectHost h, string data)
        {
            string[] p = data.Split(',');
            int v;
            if (p.Length > 0 && int.TryParse(p[0], out v)) Get(h).bandages = Math.Max(0, Math.Min(6, v));
            if (p.Length > 1 && int.TryParse(p[1], out v)) Get(h).souls = Math.Max(0, Math.Min(3, v));
        }
        /// <summary>
        /// Returns a label and count over cap for the three counter families, and an empty string
        /// for the rest.
        /// </summary>
        internal static string Summary(EffectHost h)
        {
            State s = Get(h);
            if (s.family == "Mummy") return "붕대 " + s.bandages + "/6";
            if (s.family == "GraveDigger") return "영혼 " + s.souls + "/3";
            if (s.family == "Ascetic") return "원한 " + s.resentment + "/3";
            return "";
        }
        /// <summary>
        /// Must be called when a host goes away; otherwise its state stays in the static
        /// dictionary.
        /// </summary>
        internal static void Cleanup(EffectHost h)
        {
            states.Remove(h);
        }
    }
}
