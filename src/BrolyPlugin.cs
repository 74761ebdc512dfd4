/*
 * Sets the mod up once at plugin start: Awake loads assets, builds content, binds config,
 * registers the survivor, hooks stat calculation, sets up the title screen and adds the settings
 * menu, in that order. Each later step uses what an earlier one made, so the order has to be kept.
 * Config entries live in static fields so other code reads their current values.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FaintAnimeUtilities;
using R2API;
using UnityEngine;

namespace BrolyMod
{
    [BepInDependency("com.Vellarix.FaintAnimeUtilities", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class BrolyPlugin : BaseUnityPlugin
    {
        public const string PluginName = "Broly";
        public const string PluginGUID = "com.Vellarix.Broly";
        public const string PluginVersion = "0.3.0";

        internal static ManualLogSource Log;
        internal static BrolySurvivor Survivor;

        internal static ConfigEntry<bool> TitleShow;
        internal static ConfigEntry<float> TitleX;
        internal static ConfigEntry<float> TitleY;
        internal static ConfigEntry<float> TitleZ;
        internal static ConfigEntry<float> TitleSize;

        internal static ConfigEntry<int> LegendaryHoldMastery;

        void Awake()
        {
            // Assigned before the try so the catch block can always log a failure.
            Log = Logger;
            Log.LogInfo("[Broly] Starting up...");
            try
            {
                BrolyAssets.Load(Path.GetDirectoryName(Info.Location));
                Log.LogInfo("[Broly] Step 1/4: assets loaded.");

                // Runs after asset loading because every prefab it builds is looked up through
                // BrolyAssets.
                BrolyContent.Init();
                Log.LogInfo("[Broly] Step 2/4: buffs, projectiles and effects created.");

                // The mastery in Legendary at which running out of Ki drops him
                // to Legendary rather than back to his base form.
                LegendaryHoldMastery = Config.Bind("Balance", "Legendary Ki Floor Mastery", 20,
                    "Mastery levels in Legendary Super Saiyan before running out of Ki in LSSJ or a higher form drops him to LSSJ. Below that he goes back to his base form.");

                Survivor = new BrolySurvivor();
                Survivor.Initialize();
                Log.LogInfo("[Broly] Step 3/4: character registered.");

                RecalculateStatsAPI.GetStatCoefficients += BrolyRageController.OnGetStatCoefficients;

                SetUpTitleScreen();

                // SetUpTitleScreen has to run first, since it binds TitleShow; moving it after
                // this call would pass an unbound entry.
                FighterSettings.AddModMenu(PluginGUID, PluginName,
                    "Broly, the Legendary Super Saiyan. These settings are saved in the Broly and FaintAnimeUtilities config files.",
                    BrolyAssets.Icon("texBrolyPortrait"),
                    new FighterSettings.Entry(LegendaryHoldMastery, 0, 50, 0.05f),
                    new FighterSettings.Entry(TitleShow, 0, 1, 0.05f));

                Log.LogInfo("[Broly] Step 4/4: done. Broly should be in character select.");
            }
            catch (Exception e)
            {
                // Any throw skips every step after it; if content creation fails, for example, the
                // character is never registered.
                Log.LogError("[Broly] Setup FAILED. Please send this error:\n" + e);
            }
        }

        // Broly on the title screen, placed where the config puts him.
        private void SetUpTitleScreen()
        {
            TitleShow = Config.Bind("Title Screen", "Show Broly", true, "Broly stands on the title screen.");
            TitleX = Config.Bind("Title Screen", "Position X", 6.3f, "Left/right.");
            TitleY = Config.Bind("Title Screen", "Position Y", -6f, "Height. He drops onto the ground if there's any within 15 m of this.");
            TitleZ = Config.Bind("Title Screen", "Position Z", 40f, "Distance back.");
            // Scale is Size × 4 ÷ the display prefab's menu scale, so Size 1 with a menu scale of
            // 2 gives 2.
            TitleSize = Config.Bind("Title Screen", "Size", 1f, "1 = 4x his in-game size.");

            // Without a display prefab the entries stay bound, so the menu still works, but
            // nothing is shown on the title screen.
            if (!Survivor.DisplayPrefab) return;

            // His model is shown four times his in-game size, with the display
            // prefab's menu scale taken back off.
            FighterTitleScreen.Add(Survivor.DisplayPrefab,
                () => TitleShow.Value,
                () => new Vector3(TitleX.Value, TitleY.Value, TitleZ.Value),
                () => TitleSize.Value * 4f / Survivor.MenuScale,
                180f);
        }
    }
}
