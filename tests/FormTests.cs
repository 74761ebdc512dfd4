/*
 * Plays Broly's forms, Ki, flight, barrier and form ultimates through input lines and checks the
 * results on the live body. Each test builds its Play through Start, which clears the recorded
 * sounds and puts the two shared settings ahead of the test's own lines. The helpers then read the
 * form controller, the "Body" state machine, the energy meter, the recorded hits, spawned clones
 * and posted sounds. Each test runs its lines in order, so every wait decides where a timed state
 * stands when the next assertion reads it.
 */
using System.Linq;
using FaintAnimeUtilities;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace BrolyMod.Tests
{
    // Forms, Ki, flight and the form ultimates, played from the start with input lines (level 1: damage 13,
    // armour 25; stand-in enemies have no armour). Mastery grows a level a second in base form.
    public class FormTests : System.IDisposable
    {
        /// <summary>
        /// Prefixes only: Start appends the value, so concatenating a bool gives "True" or "False"
        /// and the trailing space separates it from the setting's name.
        /// </summary>
        const string Cutscenes = "setting Cinematics \"Full Cutscenes\" ", Floor = "setting Balance \"Legendary Ki Floor Mastery\" ";
        /// <summary>
        /// One tap steps one form up the lineup; in FormsTransformUpDropOneAndReturnToBase three
        /// taps lead from base through SUPSSJ and SSJ to LSSJ.
        /// </summary>
        const string Up = "tap transform";

        // Both settings are shared by the whole run: each test says which it wants, and leaves the defaults.
        public void Dispose() { FaintAnimeUtilitiesPlugin.FullCutscenes.Value = true; BrolyPlugin.LegendaryHoldMastery.Value = 20; }
        /// <summary>
        /// The setting lines go first so they hold from the first frame, and the floor is set to 20
        /// explicitly rather than left to whatever an earlier test set.
        /// </summary>
        static Play Start(bool fullCutscenes, params string[] lines)
        {
            Random.InitState(3);
            // Posted reads a global record, so without this a sound posted in an earlier test
            // would satisfy this test's checks.
            AkSoundEngine.Clear();
            return new Play(new[] { Cutscenes + fullCutscenes, Floor + "20" }.Concat(lines).ToArray());
        }
        static string Form(Play p) => p.Get<FormController>().CurrentForm.abbreviation;
        /// <summary>
        /// Null when the machine has no state, so a comparison with a state name then fails instead
        /// of throwing.
        /// </summary>
        static string State(Play p) => EntityStateMachine.FindByCustomName(p.Broly.gameObject, "Body").state?.GetType().Name;
        static float Ki(Play p) => p.Get<EnergyController>().Current;
        /// <summary>
        /// Rounds each hit to two decimals so float noise doesn't break exact comparisons: a hit of
        /// 21.6667 compares as 21.67.
        /// </summary>
        static float[] To(Play p, CharacterBody victim) => p.DamageTo(victim).Select(d => Mathf.Round(d * 100f) / 100f).ToArray();
        /// <summary>
        /// Matches spawned copies only, by Unity's "(Clone)" suffix on instantiated objects, so the
        /// named template itself is never counted.
        /// </summary>
        static GameObject[] Named(string name) => Object.FindObjectsOfType<GameObject>().Where(g => g.name == name + "(Clone)").ToArray();
        static bool Posted(string sound) => AkSoundEngine.WasPosted(sound);
        /// <summary>
        /// Net change over one waited second, drain and regeneration together: draining 5 while
        /// regenerating 1 returns -4.
        /// </summary>
        static float KiPerSecond(Play p) { float ki = Ki(p); p.Run("wait 1"); return Ki(p) - ki; }

        [Fact]
        public void FormsTransformUpDropOneAndReturnToBase()
        {
            var p = Start(true, "wait 16");
            // With full cutscenes the tap starts the transformation state instead of switching at
            // once, so after 1 s the form still reads BASE.
            p.Run(Up, "wait 1");
            Assert.Equal(("BASE", "FighterTransformState"), (Form(p), State(p)));   // the full transform, released at 2.5 s
            var animator = p.Broly.modelLocator.modelTransform.GetComponent<Animator>();
            Assert.Equal("Transform_Full", animator.GetCurrentStateName(animator.GetLayerIndex("Body")));
            p.Run("wait 2");
            Assert.Equal("SUPSSJ", Form(p));
            Assert.True(Posted("Play_Broly_Transform_SUPSSJ") && Named("TransformBurst_SUPSSJ").Length == 1);
            Assert.Same(p.Broly.transform, Named("Aura_SUPSSJ").Single().transform.parent);
            // 16.25 is 1.25 times the base 13, and armour is 10 above the base 25.
            Assert.Equal((16.25f, 35f), (p.Broly.damage, p.Broly.armor));
            p.Run("wait 2.2");   // the drain waits for the transformation's end (5 s)
            Assert.Equal(-4f, KiPerSecond(p), 2);   // drains 5, regenerates 1
            // After the 1.2 s wait the second tap's transformation is still running, so the form
            // reads SSJ until the next 0.5 s passes.
            p.Run("wait 2", Up, "wait 5.5", Up, "wait 1.2");
            Assert.Equal("SSJ", Form(p));
            p.Run("wait 0.5");
            // Legendary: its crater, its voice, stats, Ki regen bonus; the laugh at 3.75 s.
            Assert.Equal("LSSJ", Form(p));
            Assert.Equal(14f, Named("GroundCrater").Single().transform.localScale.x);
            Assert.True(Posted("Play_Broly_Legendary_Voice") && !Posted("Play_Broly_Laugh"));
            // Damage is twice the base 13 and armour 40 above the base 25.
            Assert.Equal((26f, 65f, 2.2f), (p.Broly.damage, p.Broly.armor, p.Broly.regen));
            p.Run("wait 2.2");
            Assert.True(Posted("Play_Broly_Laugh"));
            Assert.Equal(-12f, KiPerSecond(p), 2);   // drains 14, regenerates 1 + 1
            // Moving up removes the previous form's aura.
            Assert.Empty(Named("Aura_SUPSSJ"));

            // A tap of revert steps down one form, while the hold below goes straight to base and
            // restores the base stats.
            p.Run("tap revert");
            Assert.Equal("SSJ", Form(p));
            Assert.True(Posted("Play_Broly_PowerDown"));
            p.Run("hold revert 0.6");
            Assert.Equal(("BASE", 13f, 25f), (Form(p), p.Broly.damage, p.Broly.armor));
            p.Run(Up);   // a second time in the run: at once
            Assert.Equal(("SUPSSJ", "FighterMainState"), (Form(p), State(p)));
        }

        [Fact]
        public void LockedFormsSayWhenTheyUnlockAndTheLimitBreakerJoinsOnceUnlocked()
        {
            // Cutscenes off, so a tap that succeeds switches at once; at 0 mastery it is refused
            // and only sets the message.
            var p = Start(false, Up);
            Assert.Equal("BASE", Form(p));
            Assert.Equal("Suppressed Super Saiyan unlocks at 4 mastery (0 now).", p.Get<FormController>().LastMessage);
            // At 54 mastery the lineup ends at LSSJ4, so the sixth tap is refused with the next
            // form's unlock message.
            p.Run("wait 54", Up, Up, Up, Up, Up, Up);
            Assert.Equal("LSSJ4", Form(p));   // LBLSSJ4 is not in the lineup below 55 mastery
            Assert.Equal("Legendary Super Saiyan 5 unlocks at 70 mastery (54 now).", p.Get<FormController>().LastMessage);
            // The extra second brings mastery to 55, and the same six taps from base now reach
            // LBLSSJ4.
            p.Run("hold revert 0.6", "wait 1", Up, Up, Up, Up, Up, Up);
            Assert.Equal("LBLSSJ4", Form(p));
        }

        [Fact]
        public void EmptyKiFallsBackToLegendaryOnceItsHoldMasteryIsReachedElseToBase()
        {
            // Four taps from base, then 7 s of drain empty the Ki.
            var p = Start(false, "wait 26", Up, Up, Up, Up, "wait 7");
            Assert.Equal(("BASE", "Out of Ki: back to Base Form."), (Form(p), p.Get<FormController>().LastMessage));   // LSSJ mastery 0 < 20

            // The setting changed while running holds from then on.
            p.Run(Floor + "0", "hold utility 5", Up, Up, Up, Up, "wait 7");
            // With the floor at 0, even LSSJ's mastery of 0 meets it, so empty Ki keeps him in
            // LSSJ.
            Assert.Equal("LSSJ", Form(p));
            p.Run("wait 2");
            Assert.Equal(("LSSJ", 0f, 1), (Form(p), Ki(p), p.Get<FormController>().GetMastery("LSSJ")));   // and stays there on empty Ki

            // Raising the floor takes hold within 0.1 s, with Ki still at 0.
            p.Run(Floor + "5", "wait 0.1");
            Assert.Equal("BASE", Form(p));   // LSSJ mastery 1 < 5
            p.Run("hold utility 5", Up, Up, "wait 15");
            Assert.Equal("BASE", Form(p));   // the other forms drop to base
        }

        [Fact]
        public void GiganticChargeCrouchesThenLungesAlongTheAim()
        {
            var p = Start(false, "wait 4", Up, "spawn enemy 0 12");
            float ki = Ki(p);
            p.Run("tap ultimate", "wait 0.5");
            // Still at z 0 half a second in: the crouch comes before the lunge moves him.
            Assert.Equal(("GiganticCharge", 0f), (State(p), p.Broly.transform.position.z));
            // A band rather than an exact cost, since Ki regenerates during the half second.
            Assert.InRange(ki - Ki(p), 30f, 32.5f);
            p.Run("wait 1");
            Assert.InRange(p.Broly.transform.position.z, 35f, 37f);   // 0.6 s at 60 m/s
            Assert.Equal(new[] { 21.67f }, To(p, p.Enemy(0)));   // 1.33 x 16.25
        }

        [Fact]
        public void GiganticRoarStunsAroundHimTenTimesAndStokesRage()
        {
            var p = Start(false, "wait 8", Up, Up, "spawn boss 0 8", "spawn enemy 0 30");
            var rage = p.Broly.GetComponent<BrolyRageController>();
            float before = rage.Rage;
            p.Run("tap ultimate", "wait 1");
            Assert.Equal("StunState", EntityStateMachine.FindByCustomName(p.Enemy(0).gameObject, "Body").state.GetType().Name);
            Assert.InRange(rage.Rage - before, 21f, 23f);   // 20, plus the passive gain and the first pulse's hit
            p.Run("wait 4");
            Assert.Equal(Enumerable.Repeat(23.4f, 10), To(p, p.Enemy(0)));   // 1.2 x 19.5 a pulse
            // The far enemy takes none of the pulses.
            Assert.Empty(To(p, p.Enemy(1)));
        }

        [Fact]
        public void GiganticMeteorExplodesAtTheFloatingOpener()
        {
            var p = Start(false, "wait 16", Up, Up, Up, "spawn boss 0 25", "spawn enemy 12 25", "spawn enemy 0 50");
            p.Run("tap ultimate", "wait 6");
            Assert.Equal(new[] { 780f }, To(p, p.Enemy(0)));   // 30 x 26
            Assert.Equal(new[] { 780f }, To(p, p.Enemy(1)));
            // Only enemies near the explosion are hit; the one at 50 takes nothing.
            Assert.Empty(To(p, p.Enemy(2)));
            Assert.True(Posted("Play_Broly_Meteor_Explode"));
        }

        [Fact]
        public void GiganticStompDivesFromTheAirAndStampsOnTheGround()
        {
            var p = Start(false, "wait 26", Up, Up, Up, Up, "spawn boss 0 30", "spawn enemy 0 90", "tap jump", "wait 0.3", "tap ultimate");
            // Tapping the ultimate while airborne starts the dive instead of the grounded move.
            Assert.Equal("GiganticStompDive", State(p));
            p.Run("wait 0.3");
            Assert.Equal(new[] { 780f }, To(p, p.Enemy(0)));   // landing: 24 x 32.5 in 81 m
            Assert.Single(Named("GroundCrater"), c => c.transform.localScale.x == 40.5f);

            p.Run("hold utility 5", "wait 0.5");
            // Hits is static and shared by the whole run, so clearing it here leaves only the
            // stamps for the next check.
            Play.Hits.Clear();
            p.Run("hold ultimate 1.2");
            Assert.Equal(new[] { 390f, 390f }, To(p, p.Enemy(0)));   // a stamp: 12 x 32.5 in 54 m
            Assert.Equal(2, Named("GroundCrater").Count(c => c.transform.localScale.x == 22.5f));
            Assert.InRange(p.Broly.transform.position.z, 1.3f, 1.7f);   // 2.1 m a 1.53 s walk cycle
            // The far enemy is untouched by the landing and by both stamps.
            Assert.Empty(To(p, p.Enemy(1)));
        }

        [Fact]
        public void FlightHoldsHimUpUntilKiRunsOut()
        {
            var p = Start(false, "hold jump 1");
            Assert.Equal(4.5f, p.Broly.transform.position.y, 1);
            Assert.True(Posted("Play_Broly_Flight_Start"));
            Assert.InRange(Ki(p), 96f, 97f);   // 6 Ki/s for 0.75 s
            p.Run("hold jump 25");
            // Holding jump for 25 s empties the Ki, so flight ends and he lands at y 0 despite the
            // held button.
            Assert.Equal(0f, p.Broly.transform.position.y);
            Assert.False(p.Get<FighterFlight>().IsFlying);
        }

        [Fact]
        public void RedFormsFireRedKiAndPrimalBurningKi()
        {
            // The first Eraser Cannon is fired in base form and the second in LSSJ4, so the two
            // fired names differ only by the red suffix.
            var p = Start(false, "loadout utility BLASTERMETEOR", "tap secondary", "wait 85", Up, Up, Up, Up, Up, "tap secondary", "wait 0.5");
            Assert.Equal("LSSJ4", Form(p));
            Assert.Equal(new[] { "FaintBrolyEraserCannonProjectile(Clone)", "FaintBrolyEraserCannonProjectileRed(Clone)" },
                ProjectileManager.Fired.Select(f => f.name));
            // Three more taps step from LSSJ4 up to PRIMAL, and the held utility fires the Primal
            // Blaster Meteor.
            p.Run(Up, Up, Up, "hold utility 1");
            Assert.Equal("PRIMAL", Form(p));
            Assert.Contains(ProjectileManager.Fired, f => f.name == "FaintBrolyBlasterMeteorProjectilePrimal(Clone)");
            Assert.NotNull(Named("BlasterMeteorSphere_Primal").Single().GetComponent<PrimalKiFire>());
        }

        [Fact]
        public void BarrierGrowsWithMasteryUpToThreeQuartersOfHealth()
        {
            var p = Start(false, "loadout utility BLASTERMETEOR", "loadout special GIGANTICEXPLOSION", "tap utility");
            Assert.InRange(p.Broly.healthComponent.barrier, 47.5f, 48f);   // 20% of 240
            // 30 s in base form adds 30 mastery before the special grants a barrier.
            p.Run("wait 30", "tap special");
            Assert.InRange(p.Broly.healthComponent.barrier, 119.5f, 120f);   // 20% + 30 mastery
            p.Run("wait 30", "tap utility");
            Assert.InRange(p.Broly.healthComponent.barrier, 179.5f, 180f);   // capped at 75%
        }
    }
}
