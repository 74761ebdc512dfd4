/*
 * Starts the plugin through a Play and checks the log of its four setup steps, the registered
 * catalogs, the survivor's level-1 stats, forms and skills, the config pages and the title figure.
 * A second test loads assets from an empty folder and checks the warnings.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using FaintAnimeUtilities;
using RoR2;
using RoR2.Projectile;
using Xunit;

namespace BrolyMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChainloaderStartsThePlugin()
        {
            // The setting is given before start so its effect shows on the LSSJ form's
            // holdMastery.
            var play = new Play("setting Balance \"Legendary Ki Floor Mastery\" 5");
            var log = string.Join("\n", ManualLogSource.Lines);
            // Each of the four step lines must appear in the joined log.
            for (int step = 1; step <= 4; step++) Assert.Contains($"Step {step}/4", log);
            Assert.DoesNotContain("Setup FAILED", log);
            Assert.Equal(Path.Combine(System.AppContext.BaseDirectory, "BrolyMod.dll"), Chainloader.PluginInfos[BrolyPlugin.PluginGUID].Location);

            // Content: two buffs, the effects, 4 kinds of projectile in 3 colours, 18 states.
            Assert.NotNull(BrolyContent.RageMeterBuff);
            Assert.Contains(BrolyContent.RageActiveBuff, BuffCatalog.buffDefs);
            // Twelve projectile prefabs carry the FaintBroly prefix.
            Assert.Equal(12, ProjectileCatalog.projectilePrefabs.Count(p => p.name.StartsWith("FaintBroly")));
            Assert.Contains(BrolyContent.MeleeHitEffect, EffectCatalog.effectPrefabs);
            Assert.Contains(typeof(GiganticCataclysmBeam), EntityStateCatalog.stateTypes);

            // The survivor at level 1, its forms and skills.
            var broly = play.Broly;
            Assert.Equal("FaintBrolyFighterBody", BodyCatalog.FindBodyPrefab("FaintBrolyFighterBody").name);
            // Tuple equality compares max health, damage, armour and move speed in one assertion.
            Assert.Equal((240f, 13f, 25f, 8.5f), (broly.maxHealth, broly.damage, broly.armor, broly.moveSpeed));
            var forms = play.Get<FormController>().Forms;
            Assert.Equal(new[] { "BASE", "SUPSSJ", "SSJ", "LSSJ", "LSSJ3", "LSSJ4", "LBLSSJ4", "LSSJ5", "PRIMAL" }, forms.Select(f => f.abbreviation));
            // From the fourth form on, craters grow by 5, from 14 to 39 across six forms.
            Assert.Equal(new[] { 14f, 19f, 24f, 29f, 34f, 39f }, forms.Skip(3).Select(f => f.transformCrater));
            var skills = broly.skillLocator;
            // Variant counts per slot are 1 primary, 5 secondary, 2 utility and 3 special.
            Assert.Equal(new[] { 1, 5, 2, 3 }, new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => s.skillFamily.variants.Length));
            Assert.Same(BrolyAssets.PlaceholderIcon("texOmegaBlasterIcon"), skills.special.skillFamily.variants[0].skillDef.icon);
            Assert.Contains(BrolyPlugin.Survivor.Skins, s => s.id == "DBS");
            Assert.Equal("Legendary Saiyan Blood", Language.GetString(skills.passiveSkill.skillNameToken));

            // The config, the options page, the title figure; the setting reaches LSSJ at once.
            Assert.Equal(2, FighterSettings.Pages.Single(p => p.guid == BrolyPlugin.PluginGUID).entries.Count);
            // The title figure's placement is read from the session's output.
            Assert.Contains("title screen: FaintBrolyFighterBodyDisplayTitle at (6.3, -6, 40), scale 4", play.Output.ToString());
            // The mastery of 5 set at start has reached LSSJ.
            Assert.Equal(5, forms.Single(f => f.abbreviation == "LSSJ").holdMastery);
            play.Run("setting Balance \"Legendary Ki Floor Mastery\" 20");
        }

        [Fact]
        public void MissingBundleAndSoundbankAreWarnedAbout()
        {
            // A fresh temporary directory holds neither the bundle nor the soundbank.
            var empty = Directory.CreateTempSubdirectory().FullName;
            BrolyAssets.Load(empty);
            var log = string.Join("\n", ManualLogSource.Lines);
            // The warning names the full expected bundle path, the folder joined with
            // "brolyassets".
            Assert.Contains("No asset bundle found at " + Path.Combine(empty, "brolyassets"), log);
            Assert.Contains("No soundbank found at", log);
        }
    }
}
