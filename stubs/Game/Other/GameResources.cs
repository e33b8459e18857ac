// Stand-in for the game (GameResources: gear references, weapon load requests, common prefabs), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Characters.Gear.Weapons;
using UnityEngine;

namespace GameResources
{
    public class GearReference
    {
        [Flags] public enum Tag { None = 0, Omen = 8, Upgraded = 16 }
        public string name;
        public Rarity rarity;
        public Tag gearTag;
        // Set once the gear has been handed out; obtained gear is no longer available.
        public bool obtained;

        public bool available { [MethodImpl(MethodImplOptions.NoInlining)] get => !obtained; }
    }

    public class ItemReference : GearReference { }

    public class WeaponReference : GearReference
    {
        // Optional template; without one a plain weapon of the reference's name and rarity is made.
        public Weapon prefab;
        public WeaponRequest LoadAsync() => new WeaponRequest(this);
    }

    // A load of a weapon reference: done at once here; Instantiate makes the weapon until Release.
    public class WeaponRequest
    {
        public readonly WeaponReference reference;
        public bool isDone { get; private set; }
        public bool released { get; private set; }

        public WeaponRequest(WeaponReference reference) { this.reference = reference; isDone = true; }

        public Weapon Instantiate(Vector3 position, Quaternion rotation)
        {
            if (released) return null;
            var weapon = reference.prefab != null
                ? UnityEngine.Object.Instantiate(reference.prefab, position, rotation)
                : Weapon.Create(reference.name, Weapon.Category.Balance, reference.rarity);
            weapon.name = reference.name;
            weapon.transform.position = position;
            weapon.transform.localRotation = rotation;
            return weapon;
        }

        public void Release() { released = true; }
    }

    public class GearResource
    {
        public static GearResource instance = new GearResource();
        public readonly List<ItemReference> items = new List<ItemReference>();
        public readonly List<WeaponReference> weapons = new List<WeaponReference>();
    }

    public class CommonResource
    {
        public static CommonResource instance = new CommonResource();
        // The hardmode chest prefab (inactive), whose omen art chests may take.
        public GameObject hardmodeChest;

        public CommonResource()
        {
            hardmodeChest = new GameObject("HardmodeChest");
            hardmodeChest.SetActive(false);
            hardmodeChest.AddComponent<Level.HardmodeChest>();
        }
    }
}
