// Stand-in for the game (Characters.Health and Shield: health and shields that go down and up, death at zero), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Characters
{
    // Run before a hit is taken; returning true cancels it.
    public delegate bool TakeDamageDelegate(ref Damage damage);
    public delegate void TookDamageDelegate(Damage damage, double dealt);

    public class Health
    {
        readonly Character _owner;
        public double currentHealth { get; private set; }
        public double maximumHealth { get; private set; }
        public double percent => maximumHealth > 0 ? currentHealth / maximumHealth : 0;
        public bool dead { get; private set; }
        public bool immuneToCritical;
        public readonly Shield shield = new Shield();
        public event TakeDamageDelegate onTakeDamage;
        public event TookDamageDelegate onTookDamage;

        public Health(Character owner, double maximumHealth)
        {
            _owner = owner;
            this.maximumHealth = currentHealth = Math.Max(1, maximumHealth);
        }

        // From the Health final; current health never exceeds it.
        internal void SetMaximumHealth(double value)
        {
            maximumHealth = Math.Max(1, value);
            if (currentHealth > maximumHealth) currentHealth = maximumHealth;
        }

        public void SetCurrentHealth(double value)
        {
            if (dead) return;
            currentHealth = Math.Clamp(value, 0, maximumHealth);
            if (currentHealth <= 0) Die();
        }

        public void TryKill()
        {
            if (dead) return;
            currentHealth = 0;
            Die();
        }

        void Die()
        {
            dead = true;
        }

        // Takes health only (not shield); dies at zero.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeHealth(double amount)
        {
            if (dead || amount <= 0) return;
            currentHealth = Math.Max(0, currentHealth - amount);
            if (currentHealth <= 0) Die();
        }

        // The hit on this health: refused while invulnerable, evading or in a cinematic, or when the take-damage chain cancels it;
        // otherwise it is evaluated, the shield takes it first and health the rest. True when the hit was taken.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TakeDamage(ref Damage damage, out double dealt)
        {
            dealt = 0;
            if (dead || damage.@null) return false;
            if (_owner != null && (_owner.invulnerable.value || _owner.evasion.value || _owner.cinematic.value)) return false;
            if (onTakeDamage != null)
                foreach (TakeDamageDelegate d in onTakeDamage.GetInvocationList()) if (d(ref damage)) return false;
            if (damage.@null) return false;
            damage.Evaluate(immuneToCritical);
            double before = currentHealth + shield.amount, amount = damage.amount;
            double rest = amount - shield.Consume(amount);
            if (rest > 0) TakeHealth(rest);
            dealt = Math.Max(0, before - currentHealth - shield.amount);
            onTookDamage?.Invoke(damage, dealt);
            return true;
        }

        // Heals amount × the owner's TakingHealAmount final, up to the maximum.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Heal(ref double amount, bool notify)
        {
            if (dead || amount <= 0) return;
            double factor = _owner != null ? _owner.stat.GetFinal(Stat.Kind.TakingHealAmount) : 1;
            currentHealth = Math.Min(maximumHealth, currentHealth + amount * factor);
        }

        public void Heal(double amount, bool notify = true) { Heal(ref amount, notify); }
    }

    public class Shield
    {
        public sealed class Instance
        {
            public object key { get; }
            public double amount { get; set; }
            internal readonly System.Action onBreak;
            public Instance(object key, double amount, System.Action onBreak) { this.key = key; this.amount = amount; this.onBreak = onBreak; }
        }

        readonly List<Instance> _shields = new List<Instance>();
        public double amount => _shields.Sum(s => Math.Max(0, s.amount));

        public Instance Add(object key, float amount, System.Action onBreak)
        {
            var instance = new Instance(key, amount, onBreak);
            _shields.Add(instance);
            return instance;
        }

        // Takes up to amount from the instances in order, removing the ones it empties; gives back what it took.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double Consume(double amount)
        {
            double taken = 0;
            foreach (var s in _shields.ToArray())
            {
                if (taken >= amount) break;
                double t = Math.Min(Math.Max(0, s.amount), amount - taken);
                s.amount -= t;
                taken += t;
                if (s.amount <= 0) { _shields.Remove(s); s.onBreak?.Invoke(); }
            }
            return taken;
        }
    }
}
