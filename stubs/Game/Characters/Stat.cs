// Stand-in for the game (Characters.Stat: attached stat values summed into finals), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters
{
    /// <summary>
    /// Update folds the attached Values lists into one final per kind, and those finals stay fixed
    /// until Update runs again, because attaching or detaching only sets needUpdate. When the owner
    /// has health, Update also sets its maximum health to the Health final. Timed values come off
    /// once Tick has counted their seconds down, and then their callback runs. The constructor runs
    /// Update, so the finals start at their bases: baseHealth for Health, 1.5 for CriticalDamage, 0
    /// for the freeze and stun durations, and 1 for every other kind. For example, AttackDamage
    /// with a constant of 0.2, a percent of 1.5 and a point of 0.1 gives 1.2 × 1.5 × 1.1 = 1.98.
    /// </summary>
    public class Stat
    {
        public sealed class Category
        {
            public static readonly Category Constant = new Category(0), Percent = new Category(1), PercentPoint = new Category(2);
            public readonly int index;
            Category(int index) { this.index = index; }
        }

        public enum Kind
        {
            Health, AttackDamage, PhysicalAttackDamage, MagicAttackDamage, AttackSpeed, BasicAttackSpeed, ChargingSpeed, MovementSpeed,
            CriticalChance, CriticalDamage, SkillCooldownSpeed, SwapCooldownSpeed, EssenceCooldownSpeed, TakingHealAmount,
            KnockbackResistance, StunResistance, FreezeDuration, StunDuration
        }

        public sealed class Value
        {
            public readonly int categoryIndex, kindIndex;
            public double value;
            public Value(Category category, Kind kind, double value) : this(category.index, (int)kind, value) { }
            public Value(int categoryIndex, int kindIndex, double value) { this.categoryIndex = categoryIndex; this.kindIndex = kindIndex; this.value = value; }
        }

        public sealed class Values
        {
            public readonly Value[] values;
            public Values(params Value[] values) { this.values = values ?? new Value[0]; }
        }

        sealed class Timed { public Values values; public float remain; public System.Action onDetached; }

        static readonly int KindCount = Enum.GetValues(typeof(Kind)).Length;
        readonly Character _owner;
        readonly List<Values> _values = new List<Values>();
        readonly List<Timed> _timed = new List<Timed>();
        readonly double[] _final = new double[KindCount], _percentPoint = new double[KindCount];
        // The Health final before any value: the character's base maximum health.
        public double baseHealth = 100;
        public bool needUpdate { get; private set; } = true;

        public Stat(Character owner) { _owner = owner; Update(); }

        public void AttachValues(Values values)
        {
            if (values != null && !_values.Contains(values)) _values.Add(values);
            needUpdate = true;
        }

        public bool DetachValues(Values values)
        {
            _timed.RemoveAll(t => t.values == values);
            needUpdate = true;
            return _values.Remove(values);
        }

        // Attached for that many seconds of the owner's clock; onDetached runs when they come off.
        public void AttachTimedValues(Values values, float seconds, System.Action onDetached)
        {
            AttachValues(values);
            _timed.RemoveAll(t => t.values == values);
            _timed.Add(new Timed { values = values, remain = seconds, onDetached = onDetached });
        }

        internal void Tick(float deltaTime)
        {
            foreach (var t in _timed.ToArray())
                if ((t.remain -= deltaTime) <= 0) { DetachValues(t.values); t.onDetached?.Invoke(); }
        }

        public void SetNeedUpdate() { needUpdate = true; }

        static double Base(int kind, double health) =>
            kind == (int)Kind.Health ? health : kind == (int)Kind.CriticalDamage ? 1.5
            : kind == (int)Kind.FreezeDuration || kind == (int)Kind.StunDuration ? 0 : 1;

        // Final = (base + constants) × product of percents × (1 + sum of percent points), never below 0; Health becomes the maximum health.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var constant = new double[KindCount]; var percent = new double[KindCount]; var points = new double[KindCount];
            for (int k = 0; k < KindCount; k++) percent[k] = 1;
            foreach (var values in _values)
                foreach (var v in values.values)
                {
                    if (v == null || v.kindIndex < 0 || v.kindIndex >= KindCount) continue;
                    if (v.categoryIndex == Category.Constant.index) constant[v.kindIndex] += v.value;
                    else if (v.categoryIndex == Category.Percent.index) percent[v.kindIndex] *= v.value;
                    else if (v.categoryIndex == Category.PercentPoint.index) points[v.kindIndex] += v.value;
                }
            for (int k = 0; k < KindCount; k++)
            {
                _final[k] = Math.Max(0, (Base(k, baseHealth) + constant[k]) * percent[k] * (1 + points[k]));
                _percentPoint[k] = points[k];
            }
            needUpdate = false;
            if (_owner != null && _owner.health != null) _owner.health.SetMaximumHealth(_final[(int)Kind.Health]);
        }

        public double GetFinal(Kind kind) => _final[(int)kind];
        public double GetPercentPoint(Kind kind) => _percentPoint[(int)kind];
        public double GetSkillCooldownSpeed() => GetFinal(Kind.SkillCooldownSpeed);
        public Damage.Attribute GetAdaptiveForceAttribute() =>
            GetFinal(Kind.PhysicalAttackDamage) >= GetFinal(Kind.MagicAttackDamage) ? Damage.Attribute.Physical : Damage.Attribute.Magic;

        // A hit by this stat's owner, scaled by its attack finals, with its critical chance and damage.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Damage GetDamage(double baseDamage, Vector3 hitPoint, Damage.Attribute attribute, Damage.AttackType attackType, Damage.MotionType motionType, string key)
        {
            double attack = attribute == Damage.Attribute.Physical ? GetFinal(Kind.PhysicalAttackDamage)
                : attribute == Damage.Attribute.Magic ? GetFinal(Kind.MagicAttackDamage) : 1;
            return new Damage(_owner, baseDamage, hitPoint, attribute, attackType, motionType, key, attack * GetFinal(Kind.AttackDamage), 0,
                GetFinal(Kind.CriticalChance) - 1, GetFinal(Kind.CriticalDamage), 1, true, false, 0, 0, 0);
        }
    }
}
