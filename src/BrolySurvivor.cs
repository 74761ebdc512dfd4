/*
 * Defines the Broly survivor by overriding the fighter base class's data: identity, menu text,
 * sounds, effect prefabs, stats, extra components, transformation forms and skills. Most values
 * are fixed properties, but ExtraSkins and the effect properties call BrolyAssets or BrolyContent
 * again on every read. CreateForms builds nine forms, the first directly and the other eight
 * through the Form factory, then patches them in several passes in order: crater size, Ki-empty
 * behaviour, regen bonus, animation and cinematic, Primal overrides, and shake, so later passes
 * overwrite earlier ones. SetupSkills fills the four skill families through AddSkill, with Cost,
 * Dmg and FighterUtil.Damage formatting the numbers shown to players.
 */
using System.Collections.Generic;
using FaintAnimeUtilities;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BrolyMod
{
    internal class BrolySurvivor : FighterSurvivor
    {
        public override string SurvivorId { get; } = "FAINTBROLY";
        public override string BodyName { get; } = "FaintBrolyFighterBody";
        public override string DisplayName { get; } = "Broly";
        public override string Subtitle { get; } = "The Legendary Super Saiyan";
        public override Color SurvivorColor { get; } = new Color(0.45f, 1f, 0.35f);
        public override Color MenuAccentColor { get; } = new Color(0.30f, 1f, 0.25f);
        public override float SortPosition { get; } = 101;

        public override float ModelHeight { get; } = 2.85f;
        public override string DefaultSkinName { get; } = "Z Broly";
        public override string DefaultSkinId { get; } = "Z";

        /// <summary>
        /// Expression-bodied, so each read builds a new array and loads the icon again; the default
        /// Z skin comes from DefaultSkinName and DefaultSkinId, so only the DBS skin is listed
        /// here.
        /// </summary>
        public override FighterSkin[] ExtraSkins => new FighterSkin[]
        {
            new FighterSkin
            {
                // The voice suffix and menu voice belong to this skin alone; the menu voice lists
                // two event names joined by '|', written the same way as MenuIntroVoice.
                id = "DBS",
                name = "DB Super Broly",
                icon = BrolyAssets.Icon("texBrolySkinDBS"),
                voiceSuffix = "_DBS",
                menuIntroVoice = "Play_Broly_Select_1_DBS|Play_Broly_Select_2_DBS"
            }
        };

        public override string DeathSound { get; } = "Play_Broly_Death";
        public override string MenuIntroVoice { get; } = "Play_Broly_Select_1|Play_Broly_Select_2|Play_Broly_Select_Joke|Play_Broly_Select_Joke_2";
        public override string OutroText { get; } = "...and so he left, his rage still unspent.";
        public override string OutroFailureText { get; } = "...and so he vanished, roaring into the void.";

        /// <summary>
        /// Rich-text string: the four tips sit between the color tags, so they are drawn in #CCD3E0
        /// while the opening sentence keeps the default color, and each tip follows a blank line.
        /// </summary>
        public override string Description { get; } =
            "Broly is a relentless brawler whose power grows the longer the fight goes on."
            + "<color=#CCD3E0>"
            + "\n\n< ! > Skills cost Ki instead of having cooldowns. Hold Jump to fly."
            + "\n\n< ! > Tap F to transform, tap X to drop a form (hold X for base form), V for your form's ultimate."
            + "\n\n< ! > Using forms earns mastery, which unlocks stronger forms."
            + "\n\n< ! > Fill your Rage meter, then hold F to unleash super armor on top of any form."
            + "</color>"
            + "\n";

        /// <summary>
        /// The Ki pool starts at 100 and MaxEnergyPerLevel adds 5 per level, refilling at 1 per
        /// second on its own; CreateForms also sets an energyRegenBonus on some forms.
        /// </summary>
        public override float BaseMaxEnergy { get; } = 100f;
        public override float MaxEnergyPerLevel { get; } = 5f;
        public override float EnergyRegenPerSecond { get; } = 1f;

        /// <summary>
        /// Returns the same readonly audio instance on every read, unlike the effect properties
        /// below, which look up their prefab each time.
        /// </summary>
        public override FighterAudio Audio => audio;

        public override GameObject HoverEffect => BrolyAssets.Prefab("HoverEffect");
        public override GameObject FlightBoostEffect => BrolyAssets.Prefab("FlightBoostEffect");
        /// <summary>
        /// The base form's charge aura uses the FxAura name for "BASE", the same naming the Form
        /// factory applies to every other form's abbreviation.
        /// </summary>
        public override GameObject BaseChargeAura => BrolyAssets.Prefab(BrolyNames.FxAura("BASE"));
        public override GameObject MeleeHitEffect => BrolyContent.MeleeHitEffect;
        public override FighterCrater.Style Crater => BrolyContent.Crater;
        public override GameObject MeleeSwingEffect => BrolyAssets.Prefab("MeleeSwingTrail");

        public override string PassiveName { get; } = "Legendary Saiyan Blood";
        /// <summary>
        /// Built on every read; FighterUtil.Utility and ColorText wrap words in highlight markup,
        /// with Rage given its own green.
        /// </summary>
        public override string PassiveDescription => "Skills cost " + FighterUtil.Utility("Ki") + " instead of cooldowns. " +
                                                     "Hold Jump to " + FighterUtil.Utility("fly") + ". " +
                                                     "Fill " + FighterUtil.ColorText("Rage", "#7CFF4F") + ", then hold F for " + FighterUtil.Utility("super armor") + " and bigger explosions.";
        public override Sprite PassiveIcon => BrolyAssets.Icon("texBrolyPassiveIcon");

        // Assets
        #region
        protected override GameObject LoadModel() => BrolyAssets.LoadModel();
        protected override Texture LoadPortrait() => BrolyAssets.LoadPortrait();
        #endregion

        /// <summary>
        /// Sets the CharacterBody base and per-level values. Health grows like damage: 240 + 32 × 9
        /// = 528 at level 10, while armor stays 25 at every level because levelArmor is 0.
        /// </summary>
        protected override void SetupStats(CharacterBody body)
        {
            body.baseMaxHealth = 240f;
            body.levelMaxHealth = 32f;
            body.baseRegen = 2f;
            body.levelRegen = 0.25f;
            body.baseArmor = 25f;
            body.levelArmor = 0f;
            body.baseDamage = 13f;
            body.levelDamage = 2.2f;            //33 at level 10
            body.baseMoveSpeed = 8.5f;
            body.baseJumpPower = 18f;
            body.baseJumpCount = 2;
            body.baseAcceleration = 70f;
            body.baseCrit = 1f;
        }

        /// <summary>
        /// Both components are added to every Broly body, whatever form it is in.
        /// </summary>
        protected override void AddExtraComponents(GameObject body)
        {
            body.AddComponent<BrolyRageController>();
            body.AddComponent<BrolyPrimalFire>();
        }

        protected override List<FormDef> CreateForms()
        {
            // The base form is built directly instead of through Form, so it gets none of the
            // color, aura, transform, ultimate or mastery values that Form fills in and keeps
            // FormDef's defaults for them.
            var forms = new List<FormDef>
            {
                new FormDef
                {
                    displayName = "Base Form",
                    abbreviation = "BASE"
                },
                Form("Suppressed Super Saiyan", "SUPSSJ", new Color(0.75f, 0.95f, 0.45f),
                    masteryToUnlock: 4, masteryCost: 1.2f, drain: 5f, damage: .25f, armor: 10f,
                    moveSpeed: 0f, regen: 0f, charge: 1.1f, scale: 1f,
                    ultimate: typeof(GiganticCharge), ultimateCost: 30f, ultimateName: "Gigantic Charge",
                    ultimateText: "Crouch and gather power, then launch forward like a missile, plowing through enemies for " + Dmg(4f) + " per hit."),

                Form("Super Saiyan", "SSJ", new Color(1f, 0.92f, 0.3f),
                    masteryToUnlock: 8, masteryCost: 1.5f, drain: 9f, damage: .5f, armor: 20f,
                    moveSpeed: 0f, regen: 0f, charge: 1.25f, scale: 1f,
                    ultimate: typeof(GiganticRoar), ultimateCost: 50f, ultimateName: "Gigantic Roar",
                    ultimateText: "Let out a deafening roar that keeps blasting and stunning everything nearby for as long as it lasts, " + Dmg(12f) + " in all, and stokes your Rage."),

                Form("Legendary Super Saiyan", "LSSJ", new Color(0.45f, 1f, 0.35f),
                    masteryToUnlock: 16, masteryCost: 2.2f, drain: 14f, damage: 1f, armor: 40f,
                    moveSpeed: 0f, regen: 0.1f, charge: 1.6f, scale: 1f,
                    ultimate: typeof(GiganticMeteor), ultimateCost: 90f, ultimateName: "Gigantic Meteor",
                    ultimateText: "Push out a small Ki blast that floats where you aim, then leap and hurl a ball of Ki into it: they explode enormously for " + Dmg(30f) + "."),

                Form("Legendary Super Saiyan 3", "LSSJ3", new Color(0.4f, 1f, 0.45f),
                    masteryToUnlock: 26, masteryCost: 2.8f, drain: 19f, damage: 1.5f, armor: 55f,
                    moveSpeed: 0.05f, regen: 0.15f, charge: 1.9f, scale: 1.03f,
                    ultimate: typeof(GiganticStomp), ultimateCost: 60f, ultimateName: "Gigantic Stomp",
                    ultimateText: "Hold to march forward stomping the ground, each stomp cratering it and blasting everything around for " + Dmg(12f) + ". Drains Ki. In the air, slam down first for " + Dmg(24f) + ", then keep holding to stomp."),

                Form("Legendary Super Saiyan 4", "LSSJ4", new Color(1f, 0.35f, 0.3f),
                    masteryToUnlock: 38, masteryCost: 3.4f, drain: 25f, damage: 2.1f, armor: 70f,
                    moveSpeed: 0.1f, regen: 0.2f, charge: 2.2f, scale: 1.06f,
                    ultimate: typeof(GiganticDestructionCharge), ultimateCost: 70f, ultimateName: "Gigantic Destruction",
                    ultimateText: "Fire a huge red beam dealing " + Dmg(GiganticDestruction.Settings.DamagePerSecondFor(GiganticDestruction.Settings.pressCharge)) + " per second. Hold to keep it firing for Ki while you move slowly and aim it, and it explodes wherever it hits. The beam and its explosions " + FighterUtil.Utility("stun") + "."),

                Form("Legendary Super Saiyan 4 (Limit Breaker)", "LBLSSJ4", new Color(0.85f, 0.4f, 1f),
                    masteryToUnlock: 55, masteryCost: 4f, drain: 32f, damage: 2.8f, armor: 90f,
                    moveSpeed: 0.15f, regen: 0.4f, charge: 2.6f, scale: 1.06f,
                    ultimate: typeof(GiganticCataclysmCharge), ultimateCost: 100f, ultimateName: "Gigantic Cataclysm",
                    ultimateText: "Roar inside a red barrier as an exploding sphere erupts around you and Ki blasts fly out in every direction, then fire a Gigantic Destruction beam. Hold to keep it all going and charge the beam.",
                    extra: true),

                Form("Legendary Super Saiyan 5", "LSSJ5", new Color(0.88f, 0.88f, 1f),
                    masteryToUnlock: 70, masteryCost: 4.5f, drain: 38f, damage: 3.4f, armor: 110f,
                    moveSpeed: 0.2f, regen: 0.5f, charge: 3f, scale: 1.08f,
                    ultimate: typeof(GiganticCataclysmCharge), ultimateCost: 100f, ultimateName: "Gigantic Cataclysm",
                    ultimateText: "Roar inside a red barrier as an exploding sphere erupts around you and Ki blasts fly out in every direction, then fire a Gigantic Destruction beam. Hold to keep it all going and charge the beam."),

                Form("Primal", "PRIMAL", new Color(0.55f, 1f, 0.25f),
                    masteryToUnlock: 85, masteryCost: 5f, drain: 45f, damage: 4f, armor: 130f,
                    moveSpeed: 0.25f, regen: 0.6f, charge: 3.4f, scale: 1.1f,
                    ultimate: typeof(GiganticDestructionCharge), ultimateCost: 70f, ultimateName: "Gigantic Destruction",
                    ultimateText: "Fire a huge burning beam dealing " + Dmg(GiganticDestruction.Settings.DamagePerSecondFor(GiganticDestruction.Settings.pressCharge)) + " per second. Hold to keep it firing for Ki while you move slowly and aim it, and it explodes wherever it hits. The beam and its explosions " + FighterUtil.Utility("stun") + ".")
            };

            // Legendary forms crater you wherever you transform into them.
            float crater = 14f;
            // Each form for which BrolyForms.IsLegendary is true gets a transform crater that
            // grows by 5 in list order: the first legendary form gets 14, the second 19, the third
            // 24, and so on; the other forms keep their default.
            foreach (FormDef f in forms)
            {
                if (!BrolyForms.IsLegendary(f.abbreviation)) continue;
                f.transformCrater = crater;
                crater += 5f;
            }

            // Abbreviation-to-value map that the loop below copies into energyRegenBonus: LSSJ
            // gets 1, PRIMAL 3.5; BASE, SUPSSJ and SSJ are not listed and keep their default.
            var cinematicRaise = new Dictionary<string, float>
            {
                { "LSSJ", 1f }, { "LSSJ3", 1.5f }, { "LSSJ4", 2f },
                { "LBLSSJ4", 2.5f }, { "LSSJ5", 3f }, { "PRIMAL", 3.5f }
            };

            // framing done once for every form that can use it
            BrolyCinematics.TransformFull.keepInFrame = true;
            // Both rage cameras get the same framing so a larger body stays in shot; these are
            // shared cinematic objects, so the settings apply wherever they are used.
            foreach (var cam in new[] { BrolyCinematics.RageStill, BrolyCinematics.RageFirstTime })
            {
                cam.keepInFrameWhenBigger = true;
                cam.raisePerSize = 1.5f;
                cam.distanceMult = 1.15f;
                cam.distancePerSize = 1.5f;
            }
            foreach (FormDef f in forms)
            {
                // LSSJ keeps going when Ki runs out, and every other legendary form falls back to
                // LSSJ instead of reverting, so LSSJ is where the legendary forms land when Ki is
                // empty.
                if (f.abbreviation == "LSSJ")
                {
                    // holdingMastery: for LSSJ, its holding the form itself!
                    f.revertWhenEnergyEmpty = false;
                    f.holdMastery = BrolyPlugin.LegendaryHoldMastery.Value;
                    // The handler captures this iteration's f, since foreach gives each iteration
                    // its own variable, so changing the config setting at runtime updates LSSJ's
                    // holdMastery without rebuilding the forms.
                    BrolyPlugin.LegendaryHoldMastery.SettingChanged += (object sender, System.EventArgs args) => f.holdMastery = BrolyPlugin.LegendaryHoldMastery.Value;
                }
                else if (BrolyForms.IsLegendary(f.abbreviation)) f.energyEmptyForm = "LSSJ";
                // Only the six abbreviations in cinematicRaise match; every other form skips this
                // assignment.
                if (cinematicRaise.TryGetValue(f.abbreviation, out float regen)) f.energyRegenBonus = regen;
                // This check must come before the Contains("SSJ") branch because legendary
                // abbreviations such as LSSJ3 also contain SSJ; BASE matches neither branch and
                // gets no full transform.
                if (BrolyForms.IsLegendary(f.abbreviation))
                {
                    f.bodySize = 1.1913043f;   // shrink it
                    f.animationSuffix = "_Legendary";
                    f.animationVariant = 1f;
                    // LBLSSJ4, LSSJ5 and PRIMAL share the Limit Breaker animation with duration
                    // 5.85, release 2.67 and laugh 4.8, against 3, 1.63 and 3.75 for the other
                    // legendary forms.
                    if (f.abbreviation == "LBLSSJ4" || f.abbreviation == "LSSJ5" || f.abbreviation == "PRIMAL")
                    {
                        FullTransform(f, "Transform_LimitBreaker_Full", 5.85f, 2.67f, BrolyCinematics.TransformLimitBreakerFull, 4.8f); // not inside cinimatic or you cant laugh
                    }
                    else
                        FullTransform(f, "Transform_Legendary_Full", 3f, 1.63f, BrolyCinematics.TransformLegendaryFull, 3.75f);
                }
                else if (f.abbreviation.Contains("SSJ"))
                {
                    // Forms that contain SSJ but are not legendary use the _SSJ animations at
                    // variant 0.5 and the plain full transform with duration 5, release 2.5 and
                    // time 3.85.
                    f.animationSuffix = "_SSJ";
                    f.animationVariant = 0.5f;
                    FullTransform(f, "Transform_Full", 5f, 2.5f, BrolyCinematics.TransformFull, 3.85f);
                }
            }
            // Runs after the Form factory set PRIMAL's own transform sound, replacing it with
            // LSSJ5's, and turns off its aura.
            foreach (FormDef f in forms)
            {
                if (f.abbreviation != "PRIMAL") continue;
                f.transformSound = BrolyNames.SndTransform("LSSJ5");
                f.noAura = true;
            }
            // Applies to every form, the base form included, so each ends with transformShake 0.
            foreach (FormDef f in forms) f.transformShake = 0f; // using cinimatics, no longer need shakes. were only there because no cinimatics existed before i finished models (i think)

            return forms;
        }

        /// <summary>
        /// Fills the full-transform fields; only legendary forms get the laugh voice, yet
        /// transformVoiceFullTime is set for all, so a non-legendary form pairs that time with a
        /// null voice.
        /// </summary>
        private static void FullTransform(FormDef form, string animation, float duration, float releaseTime, FighterCinematic camera, float laughTime)
        {
            form.transformAnimationFull = animation;
            form.transformDurationFull = duration;
            form.transformReleaseTimeFull = releaseTime;
            form.transformCinematic = camera;
            form.transformVoiceFull = BrolyForms.IsLegendary(form.abbreviation) ? "Play_Broly_Laugh" : null;
            form.transformVoiceFullTime = laughTime;
        }

        /// <summary>
        /// Formats a damage coefficient as a whole percent in gold: Dmg(4f) gives "400% Damage" and
        /// Dmg(30f) gives "3000% Damage"; ultimate text uses this, while skill text uses
        /// FighterUtil.Damage.
        /// </summary>
        private static string Dmg(float coefficient) =>
            FighterUtil.ColorText($"{coefficient * 100f:0}% Damage", "#E5C962");

        /// <summary>
        /// Builds one transformable form. Aura, transform effect and sound are looked up by name
        /// from the abbreviation, and the ultimate icon from the ultimate name, so forms sharing an
        /// ultimate (LSSJ4 and PRIMAL, LBLSSJ4 and LSSJ5) share its icon. Only LBLSSJ4 passes
        /// extra, so it alone is left out of the default lineup.
        /// </summary>
        private static FormDef Form(string name, string abbr, Color color, int masteryToUnlock, float masteryCost, float drain,
            float damage, float armor, float moveSpeed, float regen, float charge, float scale, System.Type ultimate, float ultimateCost, string ultimateName, string ultimateText, bool extra = false)
        {
            return new FormDef
            {
                displayName = name,
                abbreviation = abbr,
                color = color,
                masteryToUnlock = masteryToUnlock,
                masteryExpCost = masteryCost,
                energyDrainPerSecond = drain,
                damageBonus = damage,
                armorBonus = armor,
                moveSpeedBonus = moveSpeed,
                regenBonus = regen,
                chargeSpeedMult = charge,
                modelScale = scale,
                auraEffect = BrolyAssets.Prefab(BrolyNames.FxAura(abbr)),
                transformEffect = BrolyAssets.Prefab(BrolyNames.FxTransform(abbr)),
                transformSound = BrolyNames.SndTransform(abbr),
                transformVoice = BrolyForms.IsLegendary(abbr) ? "Play_Broly_Legendary_Voice" : null,
                auraLoopSound = "Play_Broly_Aura_Loop",
                ultimateState = ultimate,
                ultimateEnergyCost = ultimateCost,
                ultimateName = ultimateName,
                ultimateDescription = ultimateText,
                ultimateIcon = BrolyAssets.Icon(BrolyNames.IconUltimate(ultimateName)),
                inDefaultLineup = !extra   // special forms stay hidden until you unlock them
            };
        }

        /// <summary>
        /// Each AddSkill call adds a variant to the given family: one primary, five secondaries,
        /// two utilities and three specials, added in the order written here.
        /// </summary>
        protected override void SetupSkills(SkillLocator locator, SkillFamily primary, SkillFamily secondary, SkillFamily utility, SkillFamily special)
        {
            AddSkill(primary, "COMBO", typeof(SavageCombo),
                "Savage Combo",
                "Lunge into a heavy 5-hit combo for " + FighterUtil.Damage(3f) + "-" + FighterUtil.Damage(6.5f) + ". Hits restore " + FighterUtil.Utility("Ki") + ".",
                "texSavageComboIcon", cost: 0f, mustKeyPress: false);

            // The Ki cost appears twice, once in the Cost text and once as the cost argument; they
            // are separate values, so changing one without the other makes the tooltip disagree
            // with the skill.
            AddSkill(secondary, "ERASER", typeof(EraserCannon),
                "Eraser Cannon",
                Cost(15f) + " Throw a green Ki sphere that explodes for " + FighterUtil.Damage(4f) + ".",
                "texEraserCannonIcon", cost: 15f, mustKeyPress: false, cooldown: 2f);

            // Only Gigantic Throw passes agile: true; every other skill takes AddSkill's default
            // of false.
            AddSkill(secondary, "GIGANTICTHROW", typeof(GiganticThrow),
                "Gigantic Throw",
                Cost(20f) + " " + FighterUtil.Utility("Grab") + " an enemy in one hand and hold them while you move or fly, ramming foes aside with a " + FighterUtil.Utility("stun") +
                " that hits harder the faster you go. Release to " + FighterUtil.Utility("throw") + " them where you aim: they plow through other enemies, " + FighterUtil.Utility("stunning") + " them and hurting both for " +
                FighterUtil.Damage(4f) + ", and explode when they hit the ground or a wall for " + FighterUtil.Damage(6f) + ".",
                "texGiganticThrowIcon", cost: 20f, mustKeyPress: true, agile: true, cooldown: 3f);

            AddSkill(secondary, "GIGANTICRAGE", typeof(GiganticRageLunge),
                "Gigantic Rage",
                Cost(20f) + " " + FighterUtil.Utility("Grab") + " an enemy, leap up and slam them into the ground 4 times for " + FighterUtil.Damage(2.5f) +
                " each. Hold to keep slamming. The last slam deals " + FighterUtil.Damage(7f) + " and " + FighterUtil.Utility("stuns") + ".",
                "texGiganticRageIcon", cost: 20f, mustKeyPress: true, cooldown: 6f);

            AddSkill(secondary, "GIGANTICSLAM", typeof(GiganticSlam),
                "Gigantic Slam",
                Cost(25f) + " " + FighterUtil.Utility("Grab") + " an enemy, leap up and drive them into the ground. The impact " + FighterUtil.Utility("explodes") + " for " +
                FighterUtil.Damage(12f) + " and " + FighterUtil.Utility("stuns") + ".",
                "texGiganticSlamIcon", cost: 25f, mustKeyPress: true, cooldown: 3f);

            AddSkill(secondary, "LARIATRUSH", typeof(LariatRush),
                "Lariat Rush",
                Cost(20f) + " Unleash a rush of blows for " + FighterUtil.Damage(2.7f) + " each that " + FighterUtil.Utility("stun") + ", aimed wherever you look. Hold to keep it going (" + FighterUtil.Utility("drains Ki") + "); release for a right straight that deals " + FighterUtil.Damage(6f) + " and " + FighterUtil.Utility("knocks back") + ".",
                "texLariatRushIcon", cost: 20f, mustKeyPress: true, cooldown: 1f);

            // Costs 0 Ki and passes no cooldown, so AddSkill's default of 0 applies.
            AddSkill(utility, "KICHARGE", typeof(BrolyKiCharge),
                "Ki Charge",
                "Hold to restore " + FighterUtil.Utility("Ki") + ". " + FighterUtil.Utility("Knocks back") + " enemies that get close.",
                "texBrolyKiChargeIcon", cost: 0f, mustKeyPress: false);

            AddSkill(utility, "BLASTERMETEOR", typeof(BlasterMeteor),
                "Blaster Meteor",
                "Gain " + FighterUtil.Utility("barrier") + " and " + FighterUtil.Utility("fill your Ki") + " inside a sphere, then spray Ki blasts in every direction for " + FighterUtil.Damage(2f) + " each. Hold to keep firing, draining Ki.",
                "texBlasterMeteorIcon", cost: 0f, mustKeyPress: true, cooldown: 12f);

            // The per-second figure is computed from OmegaBlaster.Settings at its press charge, so
            // the tooltip follows those settings instead of a fixed number.
            AddSkill(special, "OMEGA", typeof(OmegaBlasterCharge),
                "Omega Blaster",
                Cost(35f) + " Fire a massive " + FighterUtil.Utility("Stunning") + " beam for " + FighterUtil.Damage(OmegaBlaster.Settings.DamagePerSecondFor(OmegaBlaster.Settings.pressCharge)) + " per second. Hold to keep firing for Ki while you move slowly and aim it.",
                "texOmegaBlasterIcon", cost: 35f, mustKeyPress: true, cooldown: 6f);

            AddSkill(special, "GIGANTICEXPLOSION", typeof(GiganticExplosion),
                "Gigantic Explosion",
                Cost(30f) + " Gain " + FighterUtil.Utility("barrier") + " and erupt in a Ki dome for " + FighterUtil.Damage(6f) + ". Hold to keep it growing.",
                "texGiganticExplosionIcon", cost: 30f, mustKeyPress: true, cooldown: 8f);

            AddSkill(special, "GIGANTICNOVA", typeof(GiganticNovaCharge),
                "Gigantic Nova",
                Cost(50f) + " Charge a ball of Ki that keeps growing for as long as you hold, then hurl it for " + FighterUtil.Damage(10f) +
                "+. It plows through enemies, grinds into bosses before exploding, and leaves a " + FighterUtil.Utility("pillar of energy") + ".",
                "texGiganticNovaIcon", cost: 50f, mustKeyPress: true, cooldown: 5f);
        }

        /// <summary>
        /// Whole-number Ki cost in utility style: Cost(15f) gives "&lt;style=cIsUtility&gt;15
        /// Ki.&lt;/style&gt;".
        /// </summary>
        private string Cost(float amount) => $"<style=cIsUtility>{amount:0} Ki.</style>";

        /// <summary>
        /// Wraps CreateSkill with the icon loaded by name and interrupt priority Any for every
        /// skill; a skill that passes no cooldown gets 0.
        /// </summary>
        private void AddSkill(SkillFamily family, string key, System.Type state, string name, string description,
            string icon, float cost, bool mustKeyPress, bool agile = false, float cooldown = 0f)
        {
            FighterBodyBuilder.AddVariant(family, CreateSkill(key, state, name, description,
                BrolyAssets.Icon(icon), cost, mustKeyPress, agile, EntityStates.InterruptPriority.Any, cooldown));
        }

        /// <summary>
        /// Sound event names for shared fighter actions; swing, hit and footstep each list several
        /// event names joined by '|'.
        /// </summary>
        private readonly FighterAudio audio = new FighterAudio
        {
            meleeSwing = "Play_Broly_Swing_1|Play_Broly_Swing_2|Play_Broly_Swing_3",
            meleeHit   = "Play_Broly_Hit_1|Play_Broly_Hit_2|Play_Broly_Hit_3",
            kiChargeStart = "Play_Broly_KiCharge_Start",
            kiChargeLoop  = "Play_Broly_KiCharge_Loop",
            flightStart   = "Play_Broly_Flight_Start",
            flightLoop    = "Play_Broly_Flight_Loop",
            flightBoostStart = "Play_Broly_FlightBoost_Start",
            footstep = "Play_Broly_Footstep_1|Play_Broly_Footstep_2|Play_Broly_Footstep_3|Play_Broly_Footstep_4",
            jump     = "Play_Broly_Jump",
            powerDown = "Play_Broly_PowerDown",
        };
    }
}
