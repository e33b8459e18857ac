// Stand-in for the game (Singletons, Services, Platforms: singletons, the service with its managers, the platform save), written from this plug-in's callers.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using GameResources;

namespace Singletons
{
    // Instance is made on first use (any constructor, public or not) unless the host sets one.
    public class Singleton<T> where T : class
    {
        static T instance;
        public static T Instance
        {
            get => instance ??= (T)Activator.CreateInstance(typeof(T), true);
            set => instance = value;
        }
    }

    public class PersistentSingleton<T> where T : class
    {
        static T instance;
        public static T Instance
        {
            get => instance ??= (T)Activator.CreateInstance(typeof(T), true);
            set => instance = value;
        }
    }
}

namespace Services
{
    public class Service : Singletons.Singleton<Service>
    {
        public Level.LevelManager levelManager = new Level.LevelManager();
        public GearManager gearManager = new GearManager();
    }

    // Draws gear from GearResource.instance: only available references are drawn.
    public class GearManager
    {
        static ItemReference Draw(System.Random random, ItemReference[] pool) => pool.Length == 0 ? null : pool[random.Next(pool.Length)];

        // An omen item: tagged Omen, not Upgraded; null when there is none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemReference GetOmenItems(System.Random random)
        {
            return Draw(random, GearResource.instance.items
                .Where(i => i.available && (i.gearTag & GearReference.Tag.Omen) != 0 && (i.gearTag & GearReference.Tag.Upgraded) == 0).ToArray());
        }

        // A non-omen item of that rarity, else of any rarity; null when there is none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemReference GetItemToTake(System.Random random, Rarity rarity)
        {
            var pool = GearResource.instance.items.Where(i => i.available && (i.gearTag & GearReference.Tag.Omen) == 0).ToArray();
            var sameRarity = pool.Where(i => i.rarity == rarity).ToArray();
            return Draw(random, sameRarity.Length > 0 ? sameRarity : pool);
        }

        // By the weapon's name; an instantiated copy's "(Clone)" suffix is ignored.
        public WeaponReference GetWeaponByName(string name)
        {
            if (name == null) return null;
            name = name.Replace("(Clone)", "").Trim();
            return GearResource.instance.weapons.FirstOrDefault(w => w.name == name);
        }
    }
}

namespace Platforms
{
    public class PlatformManager : Singletons.PersistentSingleton<PlatformManager>
    {
        // Writes the save file with everything the save layers have stored.
        public void SaveDataToFile() { Data.SaveFile.Write(); }
    }
}
