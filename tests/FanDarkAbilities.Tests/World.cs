using System;
using System.IO;
using System.Linq;
using Characters;
using Characters.Gear.Upgrades;
using FanDarkAbilities;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FanDarkAbilities.Tests
{
    // The one game world of the test process: the host's own start code runs once (the plug-in is patched in once per
    // process), in a folder of its own for the config and the save.
    public static class World
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "fan-tests-" + Guid.NewGuid().ToString("N"));
        static Character player;

        public static Character Player
        {
            get
            {
                if (player != null) return player;
                // As a developer would: the config file switches the developer checks on before the first start.
                BepInEx.Paths.ConfigPath = Path.Combine(Folder, "config");
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                File.WriteAllText(ConfigFile(BepInEx.Paths.ConfigPath), "[Development]\nVerificationHotkeys = true\n");
                Data.SaveFile.folder = Folder;
                player = Host.Program.Start();
                Host.Program.Run(.1f);
                return player;
            }
        }

        // The patches go in before any test runs stand-in code.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Load() { var _ = Player; }

        public static string ConfigFile(string folder) =>
            Path.Combine(folder, typeof(Plugin).GetCustomAttributes(typeof(BepInEx.BepInPlugin), false).Cast<BepInEx.BepInPlugin>().Single().GUID + ".cfg");

        // Presses the key for one frame, then runs that many seconds; gives back what was written to standard output.
        public static string Press(KeyCode key, float seconds = 1)
        {
            var _ = Player;
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { Engine.PressKey(key); Host.Program.Run(seconds); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        // Starts the host as its own process in that folder, feeds it these lines, and gives back its output.
        public static string Start(string folder, params string[] lines)
        {
            var info = new System.Diagnostics.ProcessStartInfo("dotnet", "\"" + typeof(Host.Program).Assembly.Location + "\"")
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using var process = System.Diagnostics.Process.Start(info);
            foreach (var line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.Close();
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return text;
        }

        public static EffectHost Effects => EffectHost.Ensure(Player);

        // Empties the player's upgrade slots, then equips these gifts (each at its highest level unless given) as the
        // game's inventory does, and lets a frame pass so that the plug-in sees them.
        public static EffectHost HoldAt(params (Gift gift, int level)[] gifts)
        {
            var inventory = Player.playerComponents.inventory.upgrade;
            for (int i = 0; i < inventory.upgrades.Count; i++) if (inventory.upgrades[i] != null) inventory.Remove(i);
            Engine.FlushDestroyed();
            for (int i = 0; i < gifts.Length; i++)
            {
                var reference = UpgradeResource.instance.upgradeReferences.Single(r => r.name == Catalog.All[(int)gifts[i].gift].id);
                inventory.EquipAt(reference, i);
                inventory.upgrades[i].SetLevel(gifts[i].level);
            }
            var host = Effects;
            host.Refresh(); Player.stat.Update();
            Host.Program.Run(1f / 60);
            return host;
        }

        public static EffectHost Hold(params Gift[] gifts) => HoldAt(gifts.Select(g => (g, Catalog.All[(int)g].levels)).ToArray());
    }
}
