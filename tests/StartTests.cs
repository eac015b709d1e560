/*
 * Checks start-up after an in-process boot: the plugin's config file, texts, Harmony patches and
 * build piece. It also runs the example process end to end and checks language switching and
 * format fallbacks, the optional BetterRiding patch, and reading back and clamping edited
 * settings.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace ElderDragons.Tests
{
    public class StartTests
    {
        [Fact]
        public void BootLoadsThePluginIntoTheMenu()
        {
            Host.Boot(world: false);
            string cfg = Host.ConfigText;
            // Every bound config entry must appear in the written file as "Key = ".
            foreach (var entry in ElderDragonsPlugin.Instance.Config)
                Assert.Contains(entry.Key.Key + " = ", cfg);
            Assert.Contains("[6 - Hunger]", cfg);
            Assert.Contains("GrabKey = B", cfg);
            Assert.Equal("Elder Totem", Lang.T("ed_totem"));
            // The plugin's GUID among the patch owners shows that this plugin patched CheckDeath.
            var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), nameof(Character.CheckDeath))).Owners;
            Assert.Contains(ElderDragonsPlugin.PluginGuid, owners);
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(hammer.m_pieces, p => p.name == "piece_eldertotem");
        }

        [Fact]
        public void ExampleRunsAWorldAndEnds()
        {
            var (code, output) = Host.RunExample("--seconds 3");
            Assert.Equal(0, code);
            Assert.Contains("Loading [Elder Dragons", output);
            // The example has no BetterRiding, so the plugin logs the missing method, and the
            // example still exits with 0.
            Assert.Contains("BetterRiding.Behaviour.MountController.IsInAir not found", output);
            Assert.True(File.Exists(Path.Combine(Host.Dir, "BepInEx", "config", "zap.elderdragons.cfg")));
        }

        [Fact]
        public void TextsFollowTheLanguageAndSurviveBadValues()
        {
            Host.Boot(world: false);
            Assert.Equal("Your Elder Dragons answer: 2", Lang.T("ed_totem_called", 2));
            // Too few values for the placeholders: the text comes back unfilled.
            Assert.Equal("Your Elder Dragons answer: {0} · {1} carry a rider and stay", Lang.T("ed_totem_called_ridden", 2));
            Localization.instance.SetupLanguage("German");
            Assert.Equal("Elder-Totem", Lang.T("ed_totem"));
            // Switches back to English so later lookups in this process see English texts.
            Localization.instance.SetupLanguage("English");
        }

        [Fact]
        public void BetterRidingIsPatchedWhenPresent()
        {
            Host.Boot(world: false, betterRiding: true);
            Assert.Contains("patched BetterRiding.Behaviour.MountController.IsInAir", Host.Log);
        }

        [Fact]
        public void SettingsAreReadBackAndClamped()
        {
            Host.Boot(world: false);
            // The edits rely on the exact default lines; if a default changed, the text would stay
            // unedited.
            string cfg = Host.ConfigText.Replace("MaturingDays = 5", "MaturingDays = 2").Replace("ElderScale = 1.25", "ElderScale = 9");
            // A second boot in a new folder reads the edited file, seeded through before.
            // ElderScale 9 is clamped to 2, and the clamped value is written back.
            Host.Boot(world: false, before: dir =>
            {
                string folder = Path.Combine(dir, "BepInEx", "config");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "zap.elderdragons.cfg"), cfg);
            });
            Assert.Equal(2f, Cfg.MaturingDays.Value);
            Assert.Equal(2f, Cfg.ElderScale.Value);
            Assert.Contains("ElderScale = 2", Host.ConfigText);
        }
    }
}
