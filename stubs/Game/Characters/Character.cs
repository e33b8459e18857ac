// Stand-in for the game (Characters: characters, targets, clocks, switches, minions, abilities held), written from this plug-in's callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Characters.Abilities;
using Characters.Player;
using UnityEngine;

namespace Characters
{
    public interface ITarget
    {
        Character character { get; }
        Level.DestructibleObject damageable { get; }
        Transform transform { get; }
    }

    // Makes a non-character object (a destructible, a decoy) a target that attacks can hit through its collider.
    public class Target : MonoBehaviour, ITarget
    {
        public Level.DestructibleObject damageable;
        [SerializeField] Collider2D _collider;
        public Collider2D collider => _collider;
        public Character character => GetComponent<Character>();
        Level.DestructibleObject ITarget.damageable => damageable;
    }

    // A switch held on by any number of keys: value is true while at least one key is attached.
    public sealed class KeyedSwitch
    {
        readonly HashSet<object> _keys = new HashSet<object>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        public bool value => _keys.Count > 0;
        public void Attach(object key) { _keys.Add(key); }
        public bool Detach(object key) => _keys.Remove(key);
    }

    public sealed class CharacterMovement { public bool isGrounded = true; }

    // The character's own clock: the global clock times the scales attached to master.
    public sealed class CharacterChronometer { public readonly Chronometer master = new Chronometer(); }

    public sealed class SpriteEffectStack { public SpriteRenderer mainRenderer; }

    public class Character : MonoBehaviour, ITarget
    {
        public enum Type { Player, PlayerMinion, Enemy, Boss, Dummy, Trap }
        public enum LookingDirection { Right }

        public Type type = Type.Enemy;
        public LookingDirection lookingDirection;
        public Health health;
        public Stat stat;
        public CharacterStatus status;
        public BoxCollider2D collider;
        public Transform @base;
        public CharacterAbilityManager ability;
        public SpriteEffectStack spriteEffectStack;
        public PlayerComponents playerComponents;
        public Actions.Motion runningMotion;
        public readonly CharacterMovement movement = new CharacterMovement();
        public readonly CharacterChronometer chronometer = new CharacterChronometer();
        public readonly KeyedSwitch invulnerable = new KeyedSwitch(), evasion = new KeyedSwitch(), cinematic = new KeyedSwitch();
        // The actions the character can run now: its own (dash, ...) and those of the held weapon, of its skills only the equipped ones.
        public readonly List<Actions.Action> actions = new List<Actions.Action>();
        readonly List<Actions.Action> _ownActions = new List<Actions.Action>();

        public event System.Action<Actions.Action> onStartAction, onStartCharging, onStopCharging, onCancelCharging;

        Character ITarget.character => this;
        Level.DestructibleObject ITarget.damageable => null;

        void Awake()
        {
            health = new Health(this, 100);
            stat = new Stat(this) { baseHealth = 100 };
            ability = new CharacterAbilityManager(this);
            collider = GetComponent<BoxCollider2D>();
            if (collider == null) { collider = gameObject.AddComponent<BoxCollider2D>(); collider.size = new Vector2(1, 1.5f); }
            var renderer = GetComponent<SpriteRenderer>();
            spriteEffectStack = new SpriteEffectStack { mainRenderer = renderer != null ? renderer : gameObject.AddComponent<SpriteRenderer>() };
            var b = new GameObject("Base");
            b.transform.SetParent(transform, false);
            @base = b.transform;
            status = GetComponent<CharacterStatus>();
            if (status == null) status = gameObject.AddComponent<CharacterStatus>();
        }

        // A character with full health at a position; enemies are Type.Enemy.
        public static Character Create(string name, Type type, double maximumHealth, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var c = go.AddComponent<Character>();
            c.type = type;
            c.stat.baseHealth = maximumHealth;
            c.stat.Update();
            c.health.SetCurrentHealth(c.health.maximumHealth);
            return c;
        }

        // The player: inventories (weapon, upgrade, item, quintessence, synergy), a two-charge dash and the two weapons.
        public static Character CreatePlayer(string name, double maximumHealth, Gear.Weapons.Weapon first, Gear.Weapons.Weapon second)
        {
            var c = Create(name, Type.Player, maximumHealth, Vector3.zero);
            c.playerComponents = new PlayerComponents(c);
            c.AddAction(Actions.Action.Create("Dash", Actions.Action.Type.Dash, 1f, 2, null));
            var weapons = c.playerComponents.inventory.weapon;
            if (first != null) weapons.ForceEquipAt(first, 0);
            if (second != null) weapons.ForceEquipAt(second, 1);
            c.InitializeActions();
            return c;
        }

        public void AddAction(Actions.Action action)
        {
            action.transform.SetParent(transform, false);
            _ownActions.Add(action);
            InitializeActions();
        }

        public void InitializeActions()
        {
            actions.Clear();
            actions.AddRange(_ownActions.Where(a => a != null));
            var weapon = playerComponents?.inventory.weapon.polymorphOrCurrent;
            if (weapon != null) actions.AddRange(weapon.GetComponentsInChildren<Actions.Action>()
                .Where(a => a.GetComponent<Gear.Weapons.SkillInfo>() is not { } skill || weapon.currentSkills.Contains(skill)));
            foreach (var a in actions) a.Initialize(this);
        }

        void Update()
        {
            float dt = chronometer.master.deltaTime;
            stat.Tick(dt);
            if (stat.needUpdate) stat.Update();
            if (runningMotion != null && (runningMotion.remainTime -= dt) <= 0) runningMotion = null;
            playerComponents?.Update(dt);
        }

        internal void ActionStarted(Actions.Action action)
        {
            runningMotion = new Actions.Motion(action, action.duration);
            onStartAction?.Invoke(action);
        }

        internal void Charging(Actions.Action action, int phase)
        {
            (phase == 0 ? onStartCharging : phase == 1 ? onStopCharging : onCancelCharging)?.Invoke(action);
        }

        public void CancelAction()
        {
            runningMotion = null;
            foreach (var a in actions) if (a != null) a.CancelCharging();
        }

        // Player and minions on one side, everything else (but traps) on the other.
        internal bool IsHostileTo(Character other)
        {
            if (other == null || other == this || other.type == Type.Trap) return false;
            bool mine = type == Type.Player || type == Type.PlayerMinion, theirs = other.type == Type.Player || other.type == Type.PlayerMinion;
            return mine != theirs;
        }

        public bool Attack(ITarget target, ref Damage damage)
        {
            if (target == null) return false;
            if (target.character != null) return TryAttackCharacter(target, ref damage);
            if (target.damageable == null) return false;
            target.damageable.Hit(this, ref damage, Vector2.zero);
            return true;
        }

        // The hit of this character on the target: the target's health takes it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAttackCharacter(ITarget target, ref Damage damage)
        {
            var victim = target?.character;
            if (victim == null || victim.health == null || victim.health.dead || damage.@null) return false;
            return victim.health.TakeDamage(ref damage, out _);
        }

        public bool GiveStatus(Character target, CharacterStatus.ApplyInfo info)
        {
            return target != null && target.status != null && target.status.Apply(this, info);
        }
    }

    // A summoned character's minion part; here only the target of the plug-in's (switched-off) life time patch: nothing summons one.
    public class Minion : MonoBehaviour
    {
        public sealed class Leader { public Character player; }
        public Leader leader;
        [SerializeField] float _elapsedLifeTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryToExpire() { }
    }

    public class CharacterAbilityManager
    {
        readonly Character _owner;
        readonly List<IAbilityInstance> _instances = new List<IAbilityInstance>();
        public CharacterAbilityManager(Character owner) { _owner = owner; }

        public int Count => _instances.Count;
        public IAbilityInstance this[int index] => _instances[index];
        public bool Contains(IAbility ability) => _instances.Any(i => i.ability == ability);

        // Attaches a new instance of the ability, or gives back the one already held.
        public IAbilityInstance Add(IAbility ability)
        {
            var held = _instances.FirstOrDefault(i => i.ability == ability);
            if (held != null) return held;
            var instance = ability.CreateInstance(_owner);
            _instances.Add(instance);
            instance.Attach();
            return instance;
        }

        // Only the target of the plug-in's (switched-off) patch: nothing here removes abilities, so it removes none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Remove(IAbility ability) => false;
    }
}
