// Stand-in for the game (Characters.Player: the player's inventories of weapons, upgrades, items, quintessences and inscriptions), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy;
using Characters.Gear.Upgrades;
using Characters.Gear.Weapons;
using UnityEngine;

namespace Characters.Player
{
    /// <summary>
    /// The player's one inventory is built from the owner: two weapon slots, nine upgrade slots,
    /// nine item slots, one quintessence slot and a SynergyInventory component on a child
    /// GameObject named "Synergy". PlayerComponents.Update only counts down the weapon swap
    /// cooldown; the other inventories change only when they are called. Equipping parents the gear
    /// under the owner and attaches it, and removing detaches it and destroys its GameObject. An
    /// item discard also pays the item's discardGold. Awakening consumes bone at the price Settings
    /// gives for the weapon's current rarity.
    /// </summary>
    public sealed class PlayerComponents
    {
        public readonly PlayerInventory inventory;
        public PlayerComponents(Character owner) { inventory = new PlayerInventory(owner); }
        internal void Update(float deltaTime) { inventory.weapon.Update(deltaTime); }
    }

    public sealed class PlayerInventory
    {
        public readonly WeaponInventory weapon;
        public readonly UpgradeInventory upgrade;
        public readonly ItemInventory item;
        public readonly QuintessenceInventory quintessence;
        public readonly SynergyInventory synergy;

        public PlayerInventory(Character owner)
        {
            weapon = new WeaponInventory(owner);
            upgrade = new UpgradeInventory(owner, 9);
            item = new ItemInventory(owner, 9);
            quintessence = new QuintessenceInventory(owner);
            var go = new GameObject("Synergy");
            go.transform.SetParent(owner.transform, false);
            synergy = go.AddComponent<SynergyInventory>();
            synergy.owner = owner;
        }
    }

    // Two weapon slots; the held one is current, the other next. Swapping has a cooldown scaled by SwapCooldownSpeed.
    public sealed class WeaponInventory
    {
        readonly Character _owner;
        public readonly Weapon[] weapons = new Weapon[2];
        public int currentIndex { get; private set; }
        public Weapon polymorph;
        public float swapCooldown = 5;
        float _remainSwapCooldown;
        public event System.Action onSwap;

        public WeaponInventory(Character owner) { _owner = owner; }

        public Weapon current => weapons[currentIndex];
        public Weapon next => weapons[1 - currentIndex];
        public Weapon polymorphOrCurrent => polymorph != null ? polymorph : current;
        public float remainSwapCooldown => _remainSwapCooldown;

        internal void Update(float deltaTime) { if (_remainSwapCooldown > 0) _remainSwapCooldown -= deltaTime; }

        public void ResetSwapCooldown() { _remainSwapCooldown = 0; }

        // Puts the weapon in the slot (the weapon there before is destroyed); an empty current slot makes it current.
        public void ForceEquipAt(Weapon weapon, int index)
        {
            var old = weapons[index];
            if (old != null && old != weapon) UnityEngine.Object.Destroy(old.gameObject);
            weapons[index] = weapon;
            if (weapon != null)
            {
                weapon.transform.SetParent(_owner.@base, false);
                weapon.transform.localPosition = Vector3.zero;
                weapon.SetOwner(_owner);
            }
            if (current == null && weapon != null) currentIndex = index;
            for (int i = 0; i < weapons.Length; i++) if (weapons[i] != null) weapons[i].gameObject.SetActive(i == currentIndex);
            _owner.InitializeActions();
        }

        // Swaps to the other weapon unless it is missing or the swap is cooling down; resetSkill refills the new weapon's skills.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NextWeapon(bool resetSkill = false)
        {
            if (next == null || _remainSwapCooldown > 0) return;
            if (current != null) current.gameObject.SetActive(false);
            currentIndex = 1 - currentIndex;
            current.gameObject.SetActive(true);
            _remainSwapCooldown = swapCooldown / (float)Math.Max(.01, _owner.stat.GetFinal(Stat.Kind.SwapCooldownSpeed));
            if (resetSkill)
                foreach (var a in current.GetComponentsInChildren<Actions.Action>(true))
                    if (a.type == Actions.Action.Type.Skill && a.cooldown != null) a.cooldown.stacks = a.cooldown.maxStack;
            _owner.InitializeActions();
            onSwap?.Invoke();
        }

        // Awakening: the held weapon's rarity goes one step up, paid in bone by Settings.bonesToUpgrade of its rarity.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UpgradeCurrentWeapon()
        {
            var weapon = current;
            if (weapon == null || weapon.rarity == Rarity.Legendary) return false;
            if (!Data.GameData.Currency.bone.Consume(Settings.instance.bonesToUpgrade[weapon.rarity])) return false;
            weapon.rarity++;
            return true;
        }
    }

    // Fixed slots, null = empty. Equipping instantiates the reference into the slot and attaches it to the owner.
    public sealed class UpgradeInventory
    {
        readonly Character _owner;
        public readonly List<UpgradeObject> upgrades;

        public UpgradeInventory(Character owner, int slots) { _owner = owner; upgrades = new List<UpgradeObject>(new UpgradeObject[slots]); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EquipAt(UpgradeResource.Reference upgrade, int index)
        {
            if (upgrade == null || index < 0 || index >= upgrades.Count) return;
            Remove(index);
            var obj = upgrade.Instantiate();
            if (obj == null) return;
            obj.transform.SetParent(_owner.transform, false);
            upgrades[index] = obj;
            obj.Attach(_owner);
        }

        public bool TryEquip(UpgradeResource.Reference reference)
        {
            int index = upgrades.FindIndex(u => u == null);
            if (index < 0 || reference == null) return false;
            EquipAt(reference, index);
            return upgrades[index] != null;
        }

        // Empties the slot: the upgrade is detached and destroyed.
        public bool Remove(int index)
        {
            if (index < 0 || index >= upgrades.Count) return false;
            var obj = upgrades[index];
            upgrades[index] = null;
            if (obj == null) return false;
            obj.Detach();
            UnityEngine.Object.Destroy(obj.gameObject);
            return true;
        }

        // Moves the upgrades to the front slots, keeping their order and the number of slots.
        public void Trim()
        {
            var kept = upgrades.Where(u => u != null).ToList();
            for (int i = 0; i < upgrades.Count; i++) upgrades[i] = i < kept.Count ? kept[i] : null;
        }

        public int IndexOf(UpgradeResource.Reference reference) =>
            reference == null ? -1 : upgrades.FindIndex(u => u != null && u.reference != null && u.reference.name == reference.name);
        public UpgradeObject Find(UpgradeResource.Reference reference) { int i = IndexOf(reference); return i < 0 ? null : upgrades[i]; }
        public bool Has(UpgradeResource.Reference reference) => IndexOf(reference) >= 0;
    }

    // Fixed slots, null = empty. An equipped item gives its bonus to the owner; a discarded one is destroyed and pays gold.
    public sealed class ItemInventory
    {
        readonly Character _owner;
        public readonly List<Item> items;

        public ItemInventory(Character owner, int slots) { _owner = owner; items = new List<Item>(new Item[slots]); }

        public bool TryEquip(Item item)
        {
            int index = items.FindIndex(i => i == null);
            if (index < 0 || item == null) return false;
            items[index] = item;
            item.transform.SetParent(_owner.transform, false);
            item.Attach(_owner);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Discard(int index)
        {
            if (index < 0 || index >= items.Count || items[index] == null) return false;
            var item = items[index];
            items[index] = null;
            item.Detach();
            UnityEngine.Object.Destroy(item.gameObject);
            Data.GameData.Currency.gold.Earn(item.discardGold);
            return true;
        }
    }

    public sealed class QuintessenceInventory
    {
        readonly Character _owner;
        public readonly List<Quintessence> items = new List<Quintessence> { null };

        public QuintessenceInventory(Character owner) { _owner = owner; }

        public bool TryEquip(Quintessence quintessence)
        {
            int index = items.FindIndex(q => q == null);
            if (index < 0 || quintessence == null) return false;
            items[index] = quintessence;
            quintessence.transform.SetParent(_owner.transform, false);
            quintessence.SetOwner(_owner);
            return true;
        }
    }
}
