// Stand-in for the game (Level, Level.Npc, Level.Npc.FieldNpcs: the level manager, maps, gates, chests, destructibles, NPCs), written from this plug-in's callers.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using GameResources;
using Services;
using UnityEngine;

namespace Level
{
    public class LevelManager
    {
        public enum ChapterType { }
        public class Stage { public int pathIndex; }
        public class Chapter
        {
            public ChapterType type;
            public int stageIndex;
            public Stage currentStage = new Stage();
        }

        public Characters.Character player;
        public Chapter currentChapter = new Chapter();

        // Replaces the current map with a new one holding one activated gate (path 0), and puts the player at its origin.
        public Map LoadMap()
        {
            var old = Map.Instance;
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            var map = new GameObject("Map " + currentChapter.type + "-" + currentChapter.stageIndex).AddComponent<Map>();
            map.AddGate(0, true);
            if (player != null) player.transform.position = map.transform.position;
            return map;
        }

        // Going through a gate moves the run one stage on, along the gate's path.
        public Map EnterGate(Gate gate)
        {
            currentChapter.stageIndex++;
            currentChapter.currentStage.pathIndex = gate.pathIndex;
            return LoadMap();
        }

        // Writes where the run is and the player's upgrades (name and level per slot) into the run save, and the file.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            var save = Data.GameData.Save.instance;
            save.chapter = (int)currentChapter.type;
            save.stage = currentChapter.stageIndex;
            save.path = currentChapter.currentStage.pathIndex;
            if (player != null)
            {
                var upgrades = player.playerComponents.inventory.upgrade.upgrades;
                save.upgradeNames = upgrades.Select(u => u == null ? "" : u.reference.name).ToArray();
                save.upgradeLevels = upgrades.Select(u => u == null ? 0 : u.level).ToArray();
            }
            save.SaveAll();
        }

        // Takes the run's position back from the run save and, when there is a player, its saved upgrades:
        // each found by name through UpgradeManager.FindByName, equipped in its slot (unless already held) and set to its level.
        public void Load()
        {
            var save = Data.GameData.Save.instance;
            currentChapter.type = (ChapterType)save.chapter;
            currentChapter.stageIndex = save.stage;
            currentChapter.currentStage.pathIndex = save.path;
            if (player == null) return;
            var inventory = player.playerComponents.inventory.upgrade;
            for (int i = 0; i < save.upgradeNames.Length && i < inventory.upgrades.Count; i++)
            {
                var reference = save.upgradeNames[i].Length == 0 ? null : Characters.Gear.Upgrades.UpgradeManager.FindByName(save.upgradeNames[i]);
                if (reference == null) continue;
                if (!inventory.Has(reference)) inventory.EquipAt(reference, i);
                var upgrade = inventory.Find(reference);
                int level = i < save.upgradeLevels.Length ? save.upgradeLevels[i] : 0;
                if (upgrade != null && level > 0 && upgrade.level != level) upgrade.SetLevel(level);
            }
        }
    }

    // The current room. Each room is a new Map; Instance is the latest one, null when there is none.
    public class Map : MonoBehaviour
    {
        public static Map Instance { get; private set; }

        void Awake() { Instance = this; }
        void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

        public Gate AddGate(int pathIndex, bool activated)
        {
            var go = new GameObject("Gate " + pathIndex);
            go.transform.SetParent(transform, false);
            var gate = go.AddComponent<Gate>();
            gate.pathIndex = pathIndex;
            gate.activated = activated;
            return gate;
        }
    }

    public class Gate : MonoBehaviour
    {
        public bool activated;
        public int pathIndex;

        // An activated gate takes the run to the next room; an inactive one does nothing.
        public void InteractWith(Characters.Character character)
        {
            if (!activated) return;
            Service.Instance.levelManager.EnterGate(this);
        }
    }

    public class DestructibleObject : MonoBehaviour
    {
        public double health = 1;
        public bool destroyed;
        public event Action onDestroyed;

        public virtual Collider2D collider => GetComponent<Collider2D>();

        // Takes the hit's amount from health; at zero the object raises onDestroyed and is destroyed.
        public virtual void Hit(Characters.Character from, ref Characters.Damage damage, Vector2 force)
        {
            if (destroyed || damage.amount <= 0) return;
            health -= damage.amount;
            if (health > 0) return;
            destroyed = true;
            onDestroyed?.Invoke();
            Destroy(gameObject);
        }
    }

    // A reward chest: Initialize sets its rarity and loads (picks) its item; Activate hands the item out.
    public class Chest : MapReward
    {
        [SerializeField] protected Rarity _rarity;
        [SerializeField] protected Animator _animator;
        ItemReference _item;

        public Chest() { type = Type.Chest; }

        public Animator animator => _animator;
        public ItemReference item => _item;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Rarity rarity)
        {
            _rarity = rarity;
            if (_animator == null) _animator = GetComponent<Animator>();
            if (_animator == null) _animator = gameObject.AddComponent<Animator>();
            Load();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Load()
        {
            var random = new System.Random(Data.GameData.Save.instance.randomSeed ^ GetInstanceID());
            _item = Pick(random);
        }

        protected virtual ItemReference Pick(System.Random random) => Service.Instance.gearManager.GetItemToTake(random, _rarity);

        // The item is marked obtained and, when there is a player, made and equipped in a free item slot.
        protected override void OnActivate()
        {
            if (_item == null) return;
            _item.obtained = true;
            var player = Service.Instance.levelManager.player;
            if (player == null) return;
            var made = Characters.Gear.Items.Item.Create(_item.name);
            if (!player.playerComponents.inventory.item.TryEquip(made)) Destroy(made.gameObject);
        }
    }

    // A hardmode chest may turn into an omen chest: it then shows the omen art of its rarity and holds an omen item.
    public class HardmodeChest : Chest
    {
        [SerializeField] RuntimeAnimatorController _legendaryOmenChest = Art("LegendaryOmenChest");
        [SerializeField] RuntimeAnimatorController _uniqueOmenChest = Art("UniqueOmenChest");
        [SerializeField] RuntimeAnimatorController _rareOmenChest = Art("RareOmenChest");
        [SerializeField] RuntimeAnimatorController _commonOmenChest = Art("CommonOmenChest");
        [SerializeField] bool _isOmenChest;
        public float omenChance = 0.2f;

        public HardmodeChest() { hardmode = true; }

        static RuntimeAnimatorController Art(string name) => new RuntimeAnimatorController { name = name };

        public bool isOmenChest => _isOmenChest;

        public RuntimeAnimatorController OmenArt(Rarity rarity) =>
            rarity == Rarity.Legendary ? _legendaryOmenChest : rarity == Rarity.Unique ? _uniqueOmenChest
            : rarity == Rarity.Rare ? _rareOmenChest : _commonOmenChest;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryToChangeOmenChest()
        {
            if (!_isOmenChest && UnityEngine.Random.value < omenChance) _isOmenChest = true;
            return _isOmenChest;
        }

        protected override ItemReference Pick(System.Random random)
        {
            if (!TryToChangeOmenChest()) return base.Pick(random);
            _animator.runtimeAnimatorController = OmenArt(_rarity);
            return Service.Instance.gearManager.GetOmenItems(random);
        }
    }

    // Holds the dark ability constructors that turn an enemy into a dark enemy; the latest one made is instance.
    public class DarkEnemySelector
    {
        public static DarkEnemySelector instance;
        [SerializeField] Characters.Abilities.Darks.DarkAbilityConstructor[] _constructors;

        public DarkEnemySelector(params Characters.Abilities.Darks.DarkAbilityConstructor[] constructors)
        {
            _constructors = constructors;
            instance = this;
        }
    }
}

namespace Level.Npc
{
    // A captive rescued through a conversation: Rescue runs CRescueConversation as a coroutine, which ends with rescued = true.
    public class RescuableNpc : MonoBehaviour
    {
        public bool rescued;

        public void Rescue() { StartCoroutine(CRescueConversation()); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        IEnumerator CRescueConversation()
        {
            yield return null;
            rescued = true;
        }
    }
}

namespace Level.Npc.FieldNpcs
{
    // A captive in a cage: when the cage (a DestructibleObject) is destroyed, OnCageDestroyed frees it.
    public class FieldNpc : MonoBehaviour
    {
        public bool freed;

        public void Lock(Level.DestructibleObject cage)
        {
            cage.onDestroyed += OnCageDestroyed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnCageDestroyed() { freed = true; }
    }
}
