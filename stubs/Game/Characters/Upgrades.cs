// Stand-in for the game (Characters.Gear.Upgrades: upgrade references, objects, abilities, the shop and the lookup), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Characters.Player;
using Data.GameData;
using UnityEngine;

namespace Characters.Gear.Upgrades
{
    // An equipped upgrade: its level, prices and the ability component beside it.
    public class UpgradeObject : MonoBehaviour
    {
        /// <summary>
        /// A Reference describes one upgrade. Its Instantiate builds a GameObject with an
        /// UpgradeObject and a StatUpgradeAbility; while attached, that ability adds statPerLevel ×
        /// level percent points of the reference's stat kind to the owner, and the bonus reaches
        /// the finals only after that Stat's Update runs. Initialize adds the four built-in
        /// references to upgradeReferences, skipping names already there. The shop's line-up is
        /// that list without the references that need unlocking, sorted by orderInShop. The shop
        /// looks up the player's upgrade inventory on every access and charges heart quartz; a
        /// level past the end of the price list pays the last price.
        /// </summary>
        public enum Type { Generic, Darkness, Ability }
        public class ValueForDescription { }

        public UpgradeResource.Reference reference;
        [SerializeField] int _level;
        [SerializeField] int[] _prices;
        [SerializeField] bool _removable = true;
        [SerializeField] Type _type;
        [SerializeField] ValueForDescription[] _valuesByLevel;
        Character _owner;

        public int level => _level;
        public bool removable => _removable;

        public int maxLevel { [MethodImpl(MethodImplOptions.NoInlining)] get => reference != null ? Math.Max(1, reference.maxLevel) : 1; }

        internal void Initialize(UpgradeResource.Reference reference)
        {
            this.reference = reference;
            _prices = reference.prices;
            _removable = reference.removable;
            _type = reference.type;
            _valuesByLevel = reference.valuesForDescription;
        }

        // Level 1 at least; the ability takes effect on the target.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attach(Character target)
        {
            if (target == null) return;
            if (_owner != null) Detach();
            _owner = target;
            if (_level < 1) _level = 1;
            var ability = GetCurrentAbility();
            if (ability != null) ability.Attach(target);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Detach()
        {
            if (_owner == null) return;
            _owner = null;
            var ability = GetCurrentAbility();
            if (ability != null) ability.Detach();
        }

        // Clamped into 1..maxLevel; an attached ability is attached again at the new level.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLevel(int level)
        {
            _level = Math.Clamp(level, 1, maxLevel);
            var ability = GetCurrentAbility();
            if (_owner != null && ability != null) { ability.Detach(); ability.Attach(_owner); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LevelUp()
        {
            if (_level < maxLevel) SetLevel(_level + 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UpgradeAbility GetCurrentAbility() => GetComponent<UpgradeAbility>();
    }

    public abstract class UpgradeAbility : MonoBehaviour
    {
        public abstract void Attach(Character target);
        public abstract void Detach();
    }

    // The game's own upgrades: statPerLevel × level percent points of the reference's stat.
    public class StatUpgradeAbility : UpgradeAbility
    {
        Character _owner;
        Stat.Values _statBonus;

        public override void Attach(Character target)
        {
            Detach();
            var upgrade = GetComponent<UpgradeObject>();
            _owner = target;
            _statBonus = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, upgrade.reference.statKind, upgrade.reference.statPerLevel * Math.Max(1, upgrade.level)));
            target.stat.AttachValues(_statBonus);
        }

        public override void Detach()
        {
            if (_owner != null && _statBonus != null) _owner.stat.DetachValues(_statBonus);
            _owner = null;
            _statBonus = null;
        }

        void OnDestroy() { Detach(); }
    }

    public class UpgradeResource
    {
        public static UpgradeResource instance = new UpgradeResource();
        public List<Reference> upgradeReferences;
        // The game's own references, the ones UpgradeManager.FindByName knows.
        internal readonly List<Reference> gameReferences = new List<Reference>();

        public class Reference
        {
            public string name, guid;
            public Sprite icon, thumbnail;
            public int[] prices = new int[0];
            public int maxLevel = 1;
            public UpgradeObject.Type type;
            public bool needUnlock;
            public bool removable = true;
            public int orderInShop;
            public UpgradeObject.ValueForDescription[] valuesForDescription = new UpgradeObject.ValueForDescription[0];
            public Stat.Kind statKind;
            public double statPerLevel;
            public string flavorText = "";

            public string displayName { [MethodImpl(MethodImplOptions.NoInlining)] get => name; }
            public string description
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => string.Format(CultureInfo.InvariantCulture, "{0} +{1:0.##}%p per level", statKind, statPerLevel * 100);
            }
            public string flavor { [MethodImpl(MethodImplOptions.NoInlining)] get => flavorText; }

            // A new object named after the reference, with the game's stat ability.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public UpgradeObject Instantiate()
            {
                var go = new GameObject(name);
                var upgrade = go.AddComponent<UpgradeObject>();
                go.AddComponent<StatUpgradeAbility>();
                upgrade.Initialize(this);
                return upgrade;
            }

            // The level of the player's upgrade for this reference, 0 when the player has none.
            public int GetCurrentLevel()
            {
                var upgrade = UpgradeShop.Inventory?.Find(this);
                return upgrade == null ? 0 : upgrade.level;
            }
        }

        static Reference Game(string name, Stat.Kind kind, double perLevel, int price, int levels, int order) => new Reference
        {
            name = name, guid = name, prices = Enumerable.Repeat(price, levels).ToArray(), maxLevel = levels,
            type = UpgradeObject.Type.Ability, orderInShop = order, statKind = kind, statPerLevel = perLevel,
        };

        // Registers the game's own references (once each) in upgradeReferences.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            if (gameReferences.Count == 0)
                gameReferences.AddRange(new[]
                {
                    Game("Fury", Stat.Kind.AttackDamage, .1, 1, 3, 0), Game("Vitality", Stat.Kind.Health, .15, 1, 3, 1),
                    Game("Swiftness", Stat.Kind.AttackSpeed, .1, 1, 3, 2), Game("Focus", Stat.Kind.SkillCooldownSpeed, .1, 2, 2, 3),
                });
            if (upgradeReferences == null) upgradeReferences = new List<Reference>();
            foreach (var r in gameReferences) if (!upgradeReferences.Any(x => x.name == r.name)) upgradeReferences.Add(r);
        }
    }

    public static class UpgradeManager
    {
        // The game's own reference of that name, null when the game has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UpgradeResource.Reference FindByName(string name) => UpgradeResource.instance.gameReferences.FirstOrDefault(r => r.name == name);

        // The references the shop may offer: every registered one that needs no unlocking.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<UpgradeResource.Reference> GetList() =>
            (UpgradeResource.instance.upgradeReferences ?? new List<UpgradeResource.Reference>()).Where(r => r != null && !r.needUnlock).ToList();
    }

    // The shop for the level manager's player: prices come from the reference and are paid in heart quartz.
    public class UpgradeShop
    {
        public readonly List<UpgradeResource.Reference> lineUp = new List<UpgradeResource.Reference>();

        internal static UpgradeInventory Inventory
        {
            get
            {
                var player = Singletons.Singleton<Services.Service>.Instance.levelManager.player;
                return player == null ? null : player.playerComponents?.inventory.upgrade;
            }
        }

        // The price of reaching that level.
        static int Price(UpgradeResource.Reference reference, int level) =>
            reference.prices == null || reference.prices.Length == 0 ? 0 : reference.prices[Math.Clamp(level - 1, 0, reference.prices.Length - 1)];

        public void LoadCusredLineUp()
        {
            lineUp.Clear();
            lineUp.AddRange(UpgradeManager.GetList().OrderBy(r => r.orderInShop));
        }

        // Not held yet, needs no unlocking, a slot is free and the first price is affordable.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckPurchasable(UpgradeResource.Reference reference)
        {
            var inventory = Inventory;
            if (reference == null || inventory == null || reference.needUnlock || inventory.Has(reference)) return false;
            return inventory.upgrades.Any(u => u == null) && Currency.heartQuartz.Has(Price(reference, 1));
        }

        public bool TryUpgrade(UpgradeResource.Reference reference)
        {
            if (!CheckPurchasable(reference) || !Currency.heartQuartz.Consume(Price(reference, 1))) return false;
            return Inventory.TryEquip(reference);
        }

        public bool TryLevelUp(UpgradeResource.Reference reference)
        {
            var upgrade = reference == null ? null : Inventory?.Find(reference);
            if (upgrade == null || upgrade.level >= upgrade.maxLevel || !Currency.heartQuartz.Consume(Price(reference, upgrade.level + 1))) return false;
            upgrade.LevelUp();
            return true;
        }

        // Removes a removable held upgrade, then moves the rest to the front slots.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryRemoveUpgradeObjet(UpgradeResource.Reference reference)
        {
            var inventory = Inventory;
            int index = reference == null || inventory == null ? -1 : inventory.IndexOf(reference);
            if (index < 0 || !inventory.upgrades[index].removable || !inventory.Remove(index)) return false;
            inventory.Trim();
            return true;
        }
    }
}
