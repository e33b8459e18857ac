// Stand-in for the game (Characters.Operations: attacks, summons and grabs run by an owner), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Operations
{
    // One step of an action, run for its owner.
    public abstract class CharacterOperation : MonoBehaviour
    {
        public abstract void Run(Character owner);

        // Live characters hostile to the owner, and (for the player's side) decoy targets that are not characters.
        protected static IEnumerable<(ITarget target, Bounds bounds)> Targets(Character owner)
        {
            foreach (var c in FindObjectsOfType<Character>())
                if (c.gameObject.activeInHierarchy && c.health != null && !c.health.dead && c.collider != null && owner.IsHostileTo(c))
                    yield return (c, c.collider.bounds);
            if (owner.type != Character.Type.Player && owner.type != Character.Type.PlayerMinion) yield break;
            foreach (var t in FindObjectsOfType<Target>())
                if (t.gameObject.activeInHierarchy && t.character == null && t.damageable != null && t.collider != null)
                    yield return (t, t.collider.bounds);
        }
    }

    // Hits the targets whose bounds meet its range (the owner's collider when it has none), nearest first.
    public abstract class AttackOperation : CharacterOperation
    {
        public double baseDamage = 10;
        public Damage.AttackType attackType = Damage.AttackType.Melee;
        public Damage.MotionType motionType = Damage.MotionType.Basic;
        public string key = "";
        public int maxTargets = int.MaxValue;
        [SerializeField] Collider2D _range;
        public Collider2D range { get => _range; set => _range = value; }

        protected int Attack(Character owner, Func<Bounds, Vector3, bool> accept, int limit)
        {
            if (owner == null || owner.health.dead) return 0;
            var area = _range != null ? _range.bounds : owner.collider.bounds;
            var origin = owner.transform.position;
            int hits = 0;
            foreach (var (target, bounds) in Targets(owner).OrderBy(t => (t.bounds.center - origin).sqrMagnitude).ToArray())
            {
                if (hits >= Math.Min(limit, maxTargets)) break;
                if (!area.Intersects(bounds) || !accept(area, bounds.center)) continue;
                var damage = owner.stat.GetDamage(baseDamage, bounds.center, owner.stat.GetAdaptiveForceAttribute(), attackType, motionType, key);
                if (owner.Attack(target, ref damage)) hits++;
            }
            return hits;
        }
    }
}

namespace Characters.Operations.Attack
{
    public class InstantAttack : AttackOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner) { Attack(owner, (area, p) => true, int.MaxValue); }
    }

    // Sweep, ring and cast attacks: here only targets of the plug-in's explosion patch; nothing makes one, so they hit nothing.
    public class SweepAttack : AttackOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner) { }
    }

    public class RingAttack : AttackOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner) { }
    }

    public class CastAttack : AttackOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner) { }
    }
}

namespace Characters.Operations.Summon
{
    // Here only the target of the plug-in's (switched-off) summon patch: nothing makes one, and it summons nothing.
    public class SummonMinion : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner) { }
    }
}

namespace Characters.Operations.GrabBorad
{
    // Here only the target of the plug-in's grab patch, which reads _owner after Run: nothing makes one, and it grabs nothing.
    public class AddToGrabBoard : CharacterOperation
    {
        [SerializeField] Character _owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner) { _owner = owner; }
    }
}
