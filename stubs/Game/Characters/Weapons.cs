// Stand-in for the game (Characters.Gear: weapons and skills, gauges, items, quintessences, synergy inscriptions), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Characters.Operations;
using Characters.Operations.Attack;
using UnityEngine;

namespace Characters.Gear.Weapons
{
    public interface IStackable { float stack { get; set; } }

    // One skill of a weapon; its action sits on the same object.
    public class SkillInfo : MonoBehaviour
    {
        public string key;
        public Actions.Action action;
        public void Initialize() { action = GetComponentInChildren<Actions.Action>(true); }
    }

    // A weapon: a basic and a jump attack, its skills (SkillInfo children) of which currentSkills are equipped.
    public class Weapon : MonoBehaviour
    {
        public enum Category { Balance, Power, Speed }

        public Category category;
        public Rarity rarity;
        public BoxCollider2D hitbox;
        public List<SkillInfo> skills = new List<SkillInfo>();
        public List<SkillInfo> currentSkills = new List<SkillInfo>();

        void Awake() { RefreshSkills(); }

        // Skills are the SkillInfo children; equipped ones are kept by key (a copy keeps its original's choice), else the first two.
        void RefreshSkills()
        {
            var keys = currentSkills == null ? new string[0] : currentSkills.Where(s => s != null).Select(s => s.key).ToArray();
            skills = GetComponentsInChildren<SkillInfo>(true).ToList();
            currentSkills = keys.Select(k => skills.FirstOrDefault(s => s.key == k)).Where(s => s != null).ToList();
            if (currentSkills.Count == 0) currentSkills = skills.Take(2).ToList();
        }

        public static Weapon Create(string name, Category category, Rarity rarity, params string[] skillKeys)
        {
            var weapon = new GameObject(name).AddComponent<Weapon>();
            weapon.category = category;
            weapon.rarity = rarity;
            weapon.hitbox = weapon.gameObject.AddComponent<BoxCollider2D>();
            weapon.hitbox.size = new Vector2(1.5f, 1);
            AttackAction(weapon.transform, "BasicAttack", Actions.Action.Type.BasicAttack, Damage.MotionType.Basic, 0, 10);
            AttackAction(weapon.transform, "JumpAttack", Actions.Action.Type.JumpAttack, Damage.MotionType.Jump, 0, 10);
            foreach (var key in skillKeys)
            {
                var skill = AttackAction(weapon.transform, key, Actions.Action.Type.Skill, Damage.MotionType.Skill, 6, 25).gameObject.AddComponent<SkillInfo>();
                skill.key = key;
                skill.Initialize();
            }
            weapon.RefreshSkills();
            weapon.SetSkillButtons();
            return weapon;
        }

        // An action whose instant attack hits within a 3 × 2 box around its owner.
        static Actions.Action AttackAction(Transform parent, string name, Actions.Action.Type type, Damage.MotionType motion, float cooldown, double damage)
        {
            var action = Actions.Action.Create(name, type, cooldown, 1, parent);
            var attack = action.gameObject.AddComponent<InstantAttack>();
            attack.baseDamage = damage;
            attack.motionType = motion;
            attack.key = name;
            var range = action.gameObject.AddComponent<BoxCollider2D>();
            range.size = new Vector2(3, 2);
            range.isTrigger = true;
            attack.range = range;
            return action;
        }

        public void SetOwner(Character owner)
        {
            foreach (var a in GetComponentsInChildren<Actions.Action>(true)) a.Initialize(owner);
        }

        // Equips the skills with these keys (unknown keys are skipped); refill restores their cooldowns.
        public void SetSkills(string[] keys, bool refill)
        {
            var chosen = keys.Select(k => skills.FirstOrDefault(s => s.key == k)).Where(s => s != null).ToList();
            if (chosen.Count == 0) return;
            currentSkills = chosen;
            if (refill) foreach (var s in chosen) if (s.action != null && s.action.cooldown != null) s.action.cooldown.stacks = s.action.cooldown.maxStack;
            SetSkillButtons();
        }

        // Only the equipped skills stay active, so only their actions are the owner's.
        public void SetSkillButtons()
        {
            foreach (var s in GetComponentsInChildren<SkillInfo>(true)) s.gameObject.SetActive(currentSkills.Contains(s));
        }
    }

    // Ghoul's hook; here only the target of the plug-in's (switched-off) pull patch: nothing pulls.
    public class GhoulHook : MonoBehaviour
    {
        [SerializeField] BoxCollider2D _pullCollider;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pull(Character owner) { }
    }
}

namespace Characters.Gear.Weapons.Gauges
{
    public class ValueGauge : MonoBehaviour, IStackable
    {
        public float maxValue = 100;
        public float currentValue;
        public float stack { get => currentValue; set => currentValue = Math.Clamp(value, 0, maxValue); }

        public void Add(float amount) { currentValue = Math.Clamp(currentValue + amount, 0, maxValue); }

        // Spends the amount when the gauge holds it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Consume(float amount)
        {
            if (currentValue < amount) return false;
            currentValue -= amount;
            return true;
        }
    }
}

namespace Characters.Gear.Items
{
    // An item gives its stat bonus to its owner while equipped; discarding it pays discardGold.
    public class Item : MonoBehaviour
    {
        [SerializeField] Stat.Values _statBonus;
        public int discardGold = 20;
        public Character owner { get; private set; }

        public static Item Create(string name, params Stat.Value[] bonus)
        {
            var item = new GameObject(name).AddComponent<Item>();
            item._statBonus = new Stat.Values(bonus);
            return item;
        }

        public void Attach(Character owner)
        {
            Detach();
            this.owner = owner;
            if (_statBonus != null) owner.stat.AttachValues(_statBonus);
        }

        public void Detach()
        {
            if (owner != null && _statBonus != null) owner.stat.DetachValues(_statBonus);
            owner = null;
        }
    }
}

namespace Characters.Gear.Quintessences
{
    // Using an essence spends its cooldown and runs its operations (by default an instant attack of motion Quintessence).
    public class Quintessence : MonoBehaviour
    {
        public Cooldowns.Cooldown cooldown;
        public Character owner { get; private set; }

        void Awake() { if (cooldown != null) cooldown = cooldown.Clone(); }

        public static Quintessence Create(string name, float cooldownTime, double damage)
        {
            var q = new GameObject(name).AddComponent<Quintessence>();
            q.cooldown = new Cooldowns.Cooldown(new Cooldowns.Time(cooldownTime, 1));
            var attack = q.gameObject.AddComponent<InstantAttack>();
            attack.baseDamage = damage;
            attack.motionType = Damage.MotionType.Quintessence;
            attack.key = name;
            var range = q.gameObject.AddComponent<BoxCollider2D>();
            range.size = new Vector2(6, 3);
            attack.range = range;
            return q;
        }

        public void SetOwner(Character owner) { this.owner = owner; }

        public bool Use()
        {
            if (owner == null || owner.health.dead || cooldown != null && !cooldown.Consume()) return false;
            foreach (var operation in GetComponentsInChildren<CharacterOperation>()) operation.Run(owner);
            return true;
        }

        void Update()
        {
            if (owner != null && cooldown != null)
                cooldown.Update(owner.chronometer.master.deltaTime * (float)owner.stat.GetFinal(Stat.Kind.EssenceCooldownSpeed));
        }
    }
}

namespace Characters.Gear.Synergy
{
    // The player's inscriptions, one child object each.
    public class SynergyInventory : MonoBehaviour
    {
        public Character owner;

        public Inscriptions.Inscription Add(string key, params Stat.Value[] bonus)
        {
            var go = new GameObject(key);
            go.transform.SetParent(transform, false);
            var inscription = go.AddComponent<Inscriptions.Inscription>();
            inscription.key = key;
            inscription.Attach(owner, new Stat.Values(bonus));
            return inscription;
        }
    }
}

namespace Characters.Gear.Synergy.Inscriptions
{
    // Gives its stat bonus to the owner; Strike makes an inscription hit built through the owner's Stat.GetDamage.
    public class Inscription : MonoBehaviour
    {
        public string key;
        [SerializeField] Stat.Values _statBonus;
        Character _owner;

        public void Attach(Character owner, Stat.Values bonus)
        {
            Detach();
            _owner = owner;
            _statBonus = bonus;
            if (owner != null && bonus != null) owner.stat.AttachValues(bonus);
        }

        public void Detach()
        {
            if (_owner != null && _statBonus != null) _owner.stat.DetachValues(_statBonus);
            _owner = null;
        }

        public bool Strike(ITarget target, double baseDamage)
        {
            if (_owner == null || target == null) return false;
            var damage = _owner.stat.GetDamage(baseDamage, target.transform.position, _owner.stat.GetAdaptiveForceAttribute(), Damage.AttackType.Additional, Damage.MotionType.Item, key);
            return _owner.Attack(target, ref damage);
        }

        void OnDestroy() { Detach(); }
    }
}
