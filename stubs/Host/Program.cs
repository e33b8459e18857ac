// Stand-in for the plug-in loader and the game around the plug-in: starts both, then runs frames for keys read from standard input.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Characters;
using Characters.Gear.Weapons;
using Characters.Gear.Upgrades;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        const float Frame = 1f / 60f;
        static string hud = "", shop = "", map = "";

        // The loader's part: every plug-in component of the plug-in assembly goes on one GameObject, so Awake binds the
        // config and applies the patches before any game code runs. The game's part: resources, the player, the map,
        // a reference for each of its weapons, the level's dark enemy selector, the game scene, and the saved run (upgrades
        // found by name at their levels).
        public static Character Start()
        {
            var loader = new GameObject("Plugins");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            foreach (var type in Assembly.Load("FanDarkAbilities").GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                loader.AddComponent(type);
            UpgradeResource.instance.Initialize();
            var levels = Singletons.Singleton<Services.Service>.Instance.levelManager;
            levels.player = Character.CreatePlayer("Player", 100, Weapon.Create("Sword", Weapon.Category.Balance, Rarity.Common, "Slash", "Thrust"),
                Weapon.Create("Staff", Weapon.Category.Power, Rarity.Rare, "Bolt", "Nova"));
            foreach (var weapon in levels.player.playerComponents.inventory.weapon.weapons)
                GameResources.GearResource.instance.weapons.Add(new GameResources.WeaponReference { name = weapon.name, rarity = weapon.rarity });
            new Level.DarkEnemySelector(new Characters.Abilities.Darks.DarkAbilityConstructor());
            levels.LoadMap();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            new GameObject("Game").AddComponent<Scenes.GameBase>();
            levels.Load();
            return levels.player;
        }

        // Runs frames for about that many seconds, printing whenever they change: the HUD's labels, the open upgrade
        // shop's shown elements (the selected one in brackets) or 'closed', and the map's name.
        public static void Run(float seconds)
        {
            for (float t = 0; t < seconds - Frame / 2; t += Frame)
            {
                Engine.Step(Frame);
                Print("[HUD] ", ref hud, string.Join(" | ", Engine.LastLabels));
                var panel = Scenes.GameBase.instance?.uiManager.upgradeShop;
                var selected = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
                Print("[Shop] ", ref shop, panel == null || !panel.gameObject.activeSelf ? "closed" : string.Join(", ", panel.container.currentElements
                    .Where(e => e != null && e.gameObject.activeSelf).Select(e => e.selectable.gameObject == selected ? "[" + e.name + "]" : e.name)));
                Print("[Map] ", ref map, Level.Map.Instance?.name ?? "");
            }
        }

        static void Print(string prefix, ref string last, string shown)
        {
            if (shown != last) Console.WriteLine(prefix + (last = shown));
        }

        // Each line names a key pressed for one frame (F5 to F12, PageUp, PageDown), then about a second runs; an empty
        // line runs another second; the end of input quits.
        public static void Main()
        {
            Start();
            Run(1);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0)
                {
                    if (!Enum.TryParse(line, true, out KeyCode key)) { Console.WriteLine("Unknown key: " + line); continue; }
                    Engine.PressKey(key);
                }
                Run(1);
            }
        }
    }
}
