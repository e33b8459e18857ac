// Stand-in for the game (Characters.Actions and Characters.Cooldowns: actions with stacked cooldowns, charging), written from this plug-in's callers.
using System;
using UnityEngine;

namespace Characters.Actions
{
    // The action a character is running, until its duration has passed or it is cancelled.
    public sealed class Motion
    {
        public readonly Action action;
        public float remainTime;
        public Motion(Action action, float remainTime) { this.action = action; this.remainTime = remainTime; }
    }

    // Starting an action spends a cooldown stack, raises the owner's onStartAction and runs the operations on and below it.
    public class Action : MonoBehaviour
    {
        public enum Type { Dash, BasicAttack, JumpAttack, Skill, Swap, Basic, Attack, SubAttack }

        public Type type;
        public Cooldowns.Cooldown cooldown;
        public float duration = .3f;
        public Character owner { get; private set; }
        bool _charging;

        // A copy (Object.Instantiate) gets its own cooldown.
        void Awake() { if (cooldown != null) cooldown = cooldown.Clone(); }

        public static Action Create(string name, Type type, float cooldownTime, int maxStack, Transform parent)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            var action = go.AddComponent<Action>();
            action.type = type;
            action.cooldown = new Cooldowns.Cooldown(cooldownTime > 0 ? new Cooldowns.Time(cooldownTime, maxStack) : null);
            return action;
        }

        public void Initialize(Character owner) { this.owner = owner; }

        public bool canStart => owner != null && !owner.health.dead && (owner.status == null || !owner.status.stuned && !owner.status.freezed)
            && (cooldown == null || cooldown.canUse);

        public bool TryStart()
        {
            if (!canStart || cooldown != null && !cooldown.Consume()) return false;
            owner.ActionStarted(this);
            foreach (var operation in GetComponentsInChildren<Operations.CharacterOperation>()) operation.Run(owner);
            return true;
        }

        public bool StartCharging()
        {
            if (_charging || !canStart) return false;
            _charging = true;
            owner.Charging(this, 0);
            return true;
        }

        // A completed charge releases the action.
        public bool StopCharging()
        {
            if (!_charging) return false;
            _charging = false;
            owner.Charging(this, 1);
            return TryStart();
        }

        public void CancelCharging()
        {
            if (!_charging) return;
            _charging = false;
            owner.Charging(this, 2);
        }

        void Update()
        {
            if (owner == null || cooldown == null) return;
            double speed = type == Type.Skill ? owner.stat.GetSkillCooldownSpeed() : 1;
            cooldown.Update(owner.chronometer.master.deltaTime * (float)speed);
        }
    }
}

namespace Characters.Cooldowns
{
    // A cooldown's timer: one stack comes back every cooldownTime seconds, up to maxStack.
    public sealed class Time
    {
        public float cooldownTime;
        public int maxStack { get; private set; }
        public float remainTime { get; internal set; }

        public Time(float cooldownTime, int maxStack) { this.cooldownTime = cooldownTime; this.maxStack = Math.Max(1, maxStack); }

        public void ReduceCooldown(float seconds) { remainTime = Math.Max(0, remainTime - seconds); }
        public void ReduceCooldownPercent(float fraction) { ReduceCooldown(cooldownTime * fraction); }
    }

    // Stacks to spend; without a timer it can always be used.
    public sealed class Cooldown
    {
        public readonly Time time;
        int _stacks;

        public Cooldown(Time time) { this.time = time; _stacks = maxStack; }

        public int maxStack => time != null ? time.maxStack : 1;
        public int stacks { get => _stacks; set => _stacks = Math.Max(0, value); }
        public bool canUse => time == null || _stacks > 0;

        public bool Consume()
        {
            if (time == null) return true;
            if (_stacks <= 0) return false;
            if (time.remainTime <= 0) time.remainTime = time.cooldownTime;
            _stacks--;
            return true;
        }

        public void Update(float deltaTime)
        {
            if (time == null || _stacks >= maxStack) return;
            time.remainTime -= deltaTime;
            if (time.remainTime > 0) return;
            _stacks++;
            time.remainTime = _stacks < maxStack ? time.cooldownTime : 0;
        }

        public Cooldown Clone() => new Cooldown(time == null ? null : new Time(time.cooldownTime, time.maxStack));
    }
}
