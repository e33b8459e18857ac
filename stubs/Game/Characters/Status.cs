// Stand-in for the game (CharacterStatus and Characters.Abilities.Statuses: stun, freeze, burn, poison, wound, unmoving), written from this plug-in's callers.
using System;
using System.Runtime.CompilerServices;
using Characters.Abilities.Statuses;
using UnityEngine;

namespace Characters
{
    // The statuses running on the character of the same GameObject.
    public class CharacterStatus : MonoBehaviour
    {
        public enum Kind { Stun, Unmoving, Burn, Freeze, Poison, Wound }

        public class ApplyInfo
        {
            public readonly Kind kind;
            public ApplyInfo(Kind kind) { this.kind = kind; }
        }

        public const string AttackKeyBleed = "bleed", AttackKeyPoison = "poison", AttackKeyBurn = "burn", AttackKeyEmber = "ember";

        public readonly Stun stun = new Stun();
        public readonly Unmoving unmoving = new Unmoving();
        public readonly Burn burn = new Burn();
        public readonly Freeze freeze = new Freeze();
        public readonly Poison poison = new Poison();
        public readonly Wound wound = new Wound();

        public Character character => GetComponent<Character>();
        public bool stuned => stun.active;
        public bool freezed => freeze.active;
        public bool burning => burn.active;
        public bool poisoned => poison.active;
        public bool wounded => wound.active;

        public StatusEffect Get(Kind kind) =>
            kind == Kind.Stun ? stun : kind == Kind.Unmoving ? unmoving : kind == Kind.Burn ? burn
            : kind == Kind.Freeze ? freeze : kind == Kind.Poison ? (StatusEffect)poison : wound;

        // Starts (or lengthens) the status. Stun lasts 2 s plus the attacker's StunDuration, times the owner's StunResistance
        // (0 = immune); freeze 3 s plus the attacker's FreezeDuration. False when refused.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Apply(Character attacker, ApplyInfo applyInfo)
        {
            var owner = character;
            if (owner == null || owner.health.dead || applyInfo == null) return false;
            var status = Get(applyInfo.kind);
            double duration = status.baseDuration;
            if (applyInfo.kind == Kind.Stun)
                duration = (duration + (attacker != null ? attacker.stat.GetFinal(Stat.Kind.StunDuration) : 0)) * owner.stat.GetFinal(Stat.Kind.StunResistance);
            if (applyInfo.kind == Kind.Freeze && attacker != null) duration += attacker.stat.GetFinal(Stat.Kind.FreezeDuration);
            if (duration <= 0) return false;
            return status.Apply(owner, attacker, (float)duration);
        }

        public void RemoveStun() { stun.Stop(); }
        public void Remove(Kind kind) { Get(kind).Stop(); }

        void Update()
        {
            var owner = character;
            if (owner == null) return;
            float dt = owner.chronometer.master.deltaTime;
            foreach (var s in new StatusEffect[] { stun, unmoving, burn, freeze, poison, wound }) if (s.active) s.UpdateTime(dt);
        }
    }
}

namespace Characters.Abilities.Statuses
{
    // One kind of status on one character; active while remainTime is positive.
    public abstract class StatusEffect
    {
        public Character owner { get; private set; }
        public Character attacker { get; private set; }
        public float remainTime { get; set; }
        public bool active => remainTime > 0;
        internal abstract float baseDuration { get; }

        internal virtual bool Apply(Character owner, Character attacker, float duration)
        {
            bool wasActive = active;
            this.owner = owner;
            this.attacker = attacker;
            remainTime = Math.Max(remainTime, duration);
            if (!wasActive) OnStart();
            return true;
        }

        public virtual void UpdateTime(float deltaTime)
        {
            remainTime -= deltaTime;
            if (remainTime <= 0) Stop();
        }

        public void Stop()
        {
            bool wasActive = active;
            remainTime = 0;
            if (wasActive) OnStop();
        }

        protected virtual void OnStart() { }
        protected virtual void OnStop() { }

        // Status damage goes through the attacker's attack path (its stat, its hooks); without an attacker the owner just takes it.
        protected void DealDamage(double baseDamage, string key)
        {
            if (owner == null || owner.health.dead) return;
            if (attacker != null)
            {
                var d = attacker.stat.GetDamage(baseDamage, owner.transform.position, attacker.stat.GetAdaptiveForceAttribute(), Damage.AttackType.Additional, Damage.MotionType.DOTDamage, key);
                attacker.Attack(owner, ref d);
            }
            else
            {
                var d = new Damage(null, baseDamage, owner.transform.position, Damage.Attribute.Fixed, Damage.AttackType.Additional, Damage.MotionType.DOTDamage, key, 1, 0, 0, 1, 1, false, false, 0, 0, 0);
                owner.health.TakeDamage(ref d, out _);
            }
        }

        // Counts down to the next tick; gives the number of ticks that fell due.
        protected static int Ticks(ref float countdown, float deltaTime, float interval)
        {
            int n = 0;
            countdown -= deltaTime;
            while (countdown <= 0) { n++; countdown += interval; }
            return n;
        }
    }

    // Stops the owner's action and keeps it from acting.
    public class Stun : StatusEffect
    {
        internal override float baseDuration => 2;
        protected override void OnStart() { owner.CancelAction(); }
    }

    public class Unmoving : StatusEffect
    {
        internal override float baseDuration => 3;
    }

    // Keeps the owner from starting actions (the one running goes on) until it ends or the owner is hit.
    public class Freeze : StatusEffect
    {
        internal override float baseDuration => 3;
        protected override void OnStart() { owner.health.onTookDamage += OnTookDamage; }
        protected override void OnStop() { owner.health.onTookDamage -= OnTookDamage; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTookDamage(Damage damage, double dealt) { Stop(); }
    }

    // 2 damage every 0.5 s.
    public class Burn : StatusEffect
    {
        const float interval = .5f;
        [SerializeField] float _remainTimeToNextTick;
        internal override float baseDuration => 4;
        protected override void OnStart() { _remainTimeToNextTick = interval; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateTime(float deltaTime)
        {
            for (int n = Ticks(ref _remainTimeToNextTick, deltaTime, interval); n > 0 && active; n--) DealDamage(2, CharacterStatus.AttackKeyBurn);
            base.UpdateTime(deltaTime);
        }
    }

    // 3 damage every second.
    public class Poison : StatusEffect
    {
        float _remainTimeToNextTick;
        internal override float baseDuration => 6;
        protected override void OnStart() { _remainTimeToNextTick = 1; }

        public override void UpdateTime(float deltaTime)
        {
            for (int n = Ticks(ref _remainTimeToNextTick, deltaTime, 1); n > 0 && active; n--) DealDamage(3, CharacterStatus.AttackKeyPoison);
            base.UpdateTime(deltaTime);
        }
    }

    // A second wound on a wounded owner bleeds: GiveDamage deals the bleed damage and the wound closes.
    public class Wound : StatusEffect
    {
        internal override float baseDuration => 4;

        internal override bool Apply(Character owner, Character attacker, float duration)
        {
            if (!active) return base.Apply(owner, attacker, duration);
            base.Apply(owner, attacker, duration);
            GiveDamage();
            Stop();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveDamage() { DealDamage(15, CharacterStatus.AttackKeyBleed); }
    }
}
