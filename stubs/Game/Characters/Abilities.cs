// Stand-in for the game (Characters.Abilities and below, Characters.AI: abilities, passives, dark enemies, triggers), written from this plug-in's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Abilities
{
    public interface IAbility { IAbilityInstance CreateInstance(Character owner); }

    public interface IAbilityInstance
    {
        IAbility ability { get; }
        void Attach();
    }

    // Holds a stat bundle on its owner while held.
    public class StatBonusAbility : IAbility
    {
        public Stat.Values stat;
        public StatBonusAbility(Stat.Values stat) { this.stat = stat; }
        public IAbilityInstance CreateInstance(Character owner) => new Instance(this, owner);

        sealed class Instance : IAbilityInstance
        {
            readonly StatBonusAbility _ability;
            readonly Character _owner;
            public Instance(StatBonusAbility ability, Character owner) { _ability = ability; _owner = owner; }
            public IAbility ability => _ability;
            public void Attach() { _owner.stat.AttachValues(_ability.stat); }
        }
    }
}

namespace Characters.Abilities.Customs
{
    // Ghoul's passive; here only the target of the plug-in's (switched-off) meat patch: nothing holds one.
    public class GhoulPassive
    {
        [SerializeField] int _possibility = 30;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOwnerKilled(ITarget target, ref Damage damage) { }
    }
}

namespace Characters.Abilities.Weapons.Ghoul
{
    // Ghoul's second passive; it has no gave-damage handler here, so the plug-in's hook on one is skipped.
    public class GhoulPassive2 { }
}

namespace Characters.Abilities.Weapons.Yaksha
{
    // Yaksha's home and the boundaries one enters and leaves it by.
    public class YakshaHome : MonoBehaviour
    {
        [SerializeField] CircleCollider2D _enterBoundary, _exitBoundary;
    }
}

namespace Characters.Abilities.Darks
{
    // Marks a dark enemy: disabled on ordinary enemies until a constructor makes them dark.
    public class DarkEnemy : MonoBehaviour
    {
        void Awake() { enabled = false; }
        public void RunIntro() { Debug.Log(name + " awakens as a dark enemy"); }
    }

    // Makes an enemy carrying a disabled DarkEnemy dark: it gains the stat bundle, is healed to its new maximum and its DarkEnemy is enabled.
    public class DarkAbilityConstructor
    {
        public Stat.Values stat = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.Health, 2), new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.AttackDamage, .5));

        public bool Provide(Character victim)
        {
            var dark = victim == null ? null : victim.GetComponent<DarkEnemy>();
            if (dark == null || dark.enabled || victim.health.dead) return false;
            victim.ability.Add(new StatBonusAbility(stat));
            victim.stat.Update();
            victim.health.SetCurrentHealth(victim.health.maximumHealth);
            dark.enabled = true;
            return true;
        }
    }
}

namespace Characters.Abilities.Triggers
{
    // A weapon's trigger and its cooldown.
    public class TriggerComponent : MonoBehaviour
    {
        [SerializeField] float _cooldownTime = 1;
    }
}

namespace Characters.AI
{
    // Marks a Stone Monkey clone.
    public class StoneMonkeyBunsin : MonoBehaviour { }
}
