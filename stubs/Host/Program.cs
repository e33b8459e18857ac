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
        static string hud = "";

        // The loader's part: every plug-in component of the plug-in assembly goes on one GameObject, so Awake binds the
        // config and applies the patches before any game code runs. The game's part: resources, the player, the map,
        // the game scene, and the saved run (upgrades found by name at their levels).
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
            levels.LoadMap();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            new GameObject("Game").AddComponent<Scenes.GameBase>();
            levels.Load();
            return levels.player;
        }

        // Runs frames for about that many seconds, printing the HUD's labels whenever they change.
        public static void Run(float seconds)
        {
            for (float t = 0; t < seconds - Frame / 2; t += Frame)
            {
                Engine.Step(Frame);
                var shown = string.Join(" | ", Engine.LastLabels);
                if (shown != hud) { hud = shown; Console.WriteLine("[HUD] " + shown); }
            }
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
