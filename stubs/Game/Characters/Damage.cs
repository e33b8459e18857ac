// Stand-in for the game (Characters.Damage: one hit and how it is evaluated into an amount), written from this plug-in's callers.
using System;
using UnityEngine;

namespace Characters
{
    public struct Damage
    {
        public enum MotionType { Basic, Skill, Dash, DashAttack, Rush, Jump, Item, Swap, Quintessence, Resurrection, DarkAbility, DOTDamage }
        public enum AttackType { Melee, Projectile, Additional, True, Override }
        public enum Attribute { Physical, Magic, Fixed }

        public struct Attacker
        {
            public Character character;
            public Component projectile;
            public Component trap;
        }

        public Attacker attacker;
        public double @base, multiplier, adder, criticalChance, criticalDamageMultiplier, stoppingPower;
        public bool canCritical, critical;
        public string key;
        public MotionType motionType;
        public AttackType attackType;
        public Attribute attribute;
        public Vector3 hitPoint;
        public short priority;
        bool _null;
        int _guaranteedPriority;
        bool _guaranteedSet, _guaranteed, _evaluated;

        public Damage(Character attacker, double @base, Vector3 hitPoint, Attribute attribute, AttackType attackType, MotionType motionType,
            string key, double multiplier, double adder, double criticalChance, double criticalDamageMultiplier, double stoppingPower,
            bool canCritical, bool @null, double forceX, double forceY, short priority)
        {
            this.attacker = new Attacker { character = attacker, trap = attacker != null && attacker.type == Character.Type.Trap ? attacker : null };
            this.@base = @base; this.hitPoint = hitPoint; this.attribute = attribute; this.attackType = attackType; this.motionType = motionType;
            this.key = key ?? ""; this.multiplier = multiplier; this.adder = adder; this.criticalChance = criticalChance;
            this.criticalDamageMultiplier = criticalDamageMultiplier; this.stoppingPower = stoppingPower;
            this.canCritical = canCritical; this.priority = priority;
            critical = false; _null = false; this.@null = @null; _guaranteedPriority = 0; _guaranteedSet = _guaranteed = _evaluated = false;
        }

        public Damage(Character attacker, double @base, Vector2 hitPoint, Attribute attribute, AttackType attackType, MotionType motionType,
            double multiplier, double adder, double criticalChance, double criticalDamageMultiplier, double stoppingPower,
            bool canCritical, bool @null, double forceX, double forceY, short priority, string key, double hitCount)
            : this(attacker, @base, new Vector3(hitPoint.x, hitPoint.y, 0), attribute, attackType, motionType, key, multiplier, adder,
                criticalChance, criticalDamageMultiplier, stoppingPower, canCritical, @null, forceX, forceY, priority) { }

        // A nulled hit is nothing: nulling it drops its multiplier to 0.
        public bool @null { get => _null; set { _null = value; if (value) multiplier = 0; } }

        // The hit's size now: base × multiplier + adder (fixed damage ignores the multiplier), × critical damage when critical.
        public double amount
        {
            get
            {
                if (@null) return 0;
                double a = attribute == Attribute.Fixed ? @base : @base * multiplier + adder;
                if (critical) a *= criticalDamageMultiplier;
                return Math.Max(0, a);
            }
        }

        // A later call with at least the same priority overrides an earlier one.
        public void SetGuaranteedCritical(int priority, bool value)
        {
            if (_guaranteedSet && priority < _guaranteedPriority) return;
            _guaranteedSet = true; _guaranteedPriority = priority; _guaranteed = value;
        }

        // Decides once whether the hit is critical; afterwards amount is what the target loses.
        public void Evaluate(bool immuneToCritical)
        {
            if (_evaluated) return;
            _evaluated = true;
            if (immuneToCritical || !canCritical) critical = false;
            else if (_guaranteedSet) critical = _guaranteed;
            else if (!critical) critical = UnityEngine.Random.value < criticalChance;
        }
    }
}
