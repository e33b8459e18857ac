/*
 * Checks the plug-in end to end through the host. World.Start runs the host on a config folder
 * with one key's check and returns the log, and World.Press presses a key in the running world and
 * returns that press's log. Each test then reads the log text and the game's state. The tests
 * share one running world, so those that change Plugin.Rate put it back to 5, and those that need
 * known slots set them first with World.Hold.
 */
using System;
using System.IO;
using System.Linq;
using Characters.Gear.Upgrades;
using UnityEngine;
using Xunit;

namespace FanDarkAbilities.Tests
{
    // Job 1 and the developer checks (jobs 26 to 32), through the host's own start code.
    public class HostTests
    {
        /// <summary>
        /// Each call gets its own folder under the temp path, so config written by one test never
        /// reaches another. With hotkeys on, the config is written before the start with
        /// VerificationHotkeys turned on.
        /// </summary>
        static string NewFolder(bool hotkeys)
        {
            var folder = Path.Combine(Path.GetTempPath(), "fan-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            if (hotkeys) File.WriteAllText(World.ConfigFile(Path.Combine(folder, "BepInEx", "config")), "[Development]\nVerificationHotkeys = true\n");
            return folder;
        }

        [Fact]
        public void LoadBindsConfigDefaultsAndPatches()
        {
            var folder = NewFolder(false);
            var log = World.Start(folder, "F6");
            Assert.Contains("development build loaded", log);
            // With the hotkeys left off, the F6 check is expected not to run, so no PASS line
            // appears. The host itself writes the default False into the config.
            Assert.DoesNotContain("PASS", log);
            var config = File.ReadAllText(World.ConfigFile(Path.Combine(folder, "BepInEx", "config")));
            Assert.Contains("VerificationHotkeys = False", config);
            Assert.Contains("ShieldPerSecond = 5", config);
            var _ = World.Player;
            // Rate is clamped into 0.1..100: 1000 reads back as 100 and 0 as 0.1. It is then set
            // back to 5 for the other tests.
            Plugin.Rate.Value = 1000; Assert.Equal(100f, Plugin.Rate.Value);
            Plugin.Rate.Value = 0; Assert.Equal(.1f, Plugin.Rate.Value);
            Plugin.Rate.Value = 5;
            Assert.Equal(Catalog.Find("FanRegeneration").title, UpgradeResource.instance.upgradeReferences.Single(r => r.name == "FanRegeneration").displayName);
        }

        [Fact]
        public void F8OpensShopFocusedOnRegeneration()
        {
            var panel = Scenes.Scene<Scenes.GameBase>.instance.uiManager.upgradeShop;
            // The panel is closed and one frame at 1/60 s runs first, so if the panel is open
            // afterwards, F8 opened it.
            panel.Close();
            Host.Program.Run(1f / 60);
            var log = World.Press(KeyCode.F8);
            // Single also fails when the log has no [Shop] line or more than one.
            Assert.Contains("[" + Plugin.Id + "]", log.Split('\n').Single(l => l.StartsWith("[Shop] ")));
            Assert.True(panel.gameObject.activeSelf);
            var selected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            Assert.Equal(Plugin.Id, panel.GetComponentsInChildren<UI.Upgrades.UpgradeElement>().Single(e => e.selectable.gameObject == selected).reference.name);
        }

        [Fact]
        public void F7RunsRegenerationChecksAndRestores()
        {
            World.Hold();
            var shield = World.Player.health.shield.amount;
            var log = World.Press(KeyCode.F7);
            Assert.Contains("VERIFICATION ALL NUMERICAL CHECKS PASSED", log);
            // The checks must leave the shield at the amount read before the key press.
            Assert.Equal(shield, World.Player.health.shield.amount);
        }

        [Fact]
        public void F9RunsExpansionChecksAndRestoresInventory()
        {
            World.Hold(Gift.Vampire);
            var log = World.Press(KeyCode.F9);
            Assert.Contains("EXPANSION VERIFICATION COMPLETE", log);
            Assert.DoesNotContain("EXPANSION FAIL", log);
            Assert.Equal(new[] { "FanVampire" }, World.Player.playerComponents.inventory.upgrade.upgrades.Where(u => u != null).Select(u => u.reference.name));
        }

        [Fact]
        public void F10RunsIntegrationCheck()
        {
            World.Hold(Gift.Vampire);
            // Rate is set to 2 so the check can be seen to give it back. The finally block
            // restores 5 even when an assertion fails.
            Plugin.Rate.Value = 2;
            try
            {
                var log = World.Press(KeyCode.F10, 5);
                Assert.Contains("INTEGRATION PASS: Fission countdown", log);
                Assert.Contains("INTEGRATION PASS: Regeneration L2", log);
                Assert.Contains("INTEGRATION RUN COMPLETE", log);
                Assert.Equal(2f, Plugin.Rate.Value);
                Assert.Equal(new[] { "FanVampire" }, World.Player.playerComponents.inventory.upgrade.upgrades.Where(u => u != null).Select(u => u.reference.name));
            }
            finally { Plugin.Rate.Value = 5; }
        }

        [Fact]
        public void F11SendsPlayerThroughActiveGate()
        {
            var levels = Services.Service.Instance.levelManager;
            var stage = levels.currentChapter.stageIndex;
            var log = World.Press(KeyCode.F11);
            Assert.Equal(stage + 1, levels.currentChapter.stageIndex);
            Assert.Contains("[Map] " + Level.Map.Instance.name + "\n", log);
            // With every gate switched off, a second F11 must report that there is none instead of
            // moving on.
            foreach (var gate in Level.Map.Instance.GetComponentsInChildren<Level.Gate>()) gate.activated = false;
            Assert.Contains("No active gate", World.Press(KeyCode.F11));
        }

        [Fact]
        public void F12SaveProbeVerifiesAfterRestart()
        {
            var folder = NewFolder(true);
            Assert.Contains("SAVE PROBE WRITTEN", World.Start(folder, "F12"));
            // The second start on the same folder acts as the restart and must find what the first
            // one saved.
            var log = World.Start(folder, "F12");
            Assert.Contains("INTEGRATION PASS: saved counters restored", log);
            Assert.Contains("INTEGRATION PASS: three custom references restored", log);
            Assert.Contains("EXPANSION RESTART RESTORATION COMPLETE", log);
        }

        [Fact]
        public void F6BuysLevelsAndSavesRegeneration()
        {
            var folder = NewFolder(true);
            var first = World.Start(folder, "F6");
            Assert.Contains("PASS actual shop purchase", first);
            Assert.Contains("PASS game save completed", first);
            // On the second start the level bought before is already there, so no new purchase is
            // logged.
            var second = World.Start(folder, "F6");
            Assert.DoesNotContain("PASS actual shop purchase", second);
            Assert.Contains("PASS shop level-up = 2", second);
        }
    }
}
