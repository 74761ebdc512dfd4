/*
 * Runs scripted Play sessions of the Broly body to check the three ki beams: which entity state is
 * active at given moments, the Ki they cost, the objects they spawn and the damage each enemy
 * takes. Play commands such as spawn, aim, tap, hold and wait drive a session, while Host.Step and
 * Stage.SetButton advance time or hold a button directly. BeamPlay supplies shared lookups and
 * ReachForm, which turns full cutscenes off to reach a transformed form. Every test that calls
 * ReachForm turns cutscenes back on in finally, and ReachForm does so itself if it fails.
 */
using System.Linq;
using FaintAnimeUtilities;
using GameHost;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace BrolyMod.Tests
{
    // Issue 5: the ki beams (Omega Blaster, Gigantic Destruction, Gigantic Cataclysm).
    public class BeamJobTests
    {
        [Fact]
        public void OmegaBlasterTapFiresAStunningBeamThatCratersTheGround()
        {
            var play = new Play("loadout special OMEGA", "spawn enemy 0 20", "spawn boss 0 40", "aim 0 -0.03 1", "tap special", "wait 0.5");
            Assert.Equal("OmegaBlasterCharge", BeamPlay.State(play));
            Assert.InRange(BeamPlay.Ki(play), 65f, 66f);                       // 35 Ki
            Assert.Empty(Play.Hits);

            play.Run("wait 0.6");                                                  // fired at 1 s
            Assert.Equal("OmegaBlasterFire", BeamPlay.State(play));
            Assert.Single(BeamPlay.Named("OmegaBlasterBeam(Clone)"));
            var crater = BeamPlay.Named("GroundCrater(Clone)").Single();        // where the beam meets the ground
            Assert.InRange(crater.position.z, 60f, 80f);
            Assert.True(AkSoundEngine.WasPosted("Play_Broly_OmegaBlaster_Fire"));

            play.Run("wait 1");
            Assert.Equal("FighterMainState", BeamPlay.State(play));
            Assert.Empty(BeamPlay.Named("OmegaBlasterBeam(Clone)"));
            // Both the enemy at 20 m and the boss at 40 m lie inside the tap's 70 + 25 × 1.5 =
            // 107.5 m range, so both are checked the same way.
            foreach (var enemy in play.Enemies)
            {
                // 5 hits a second for 0.75 s, each 20 x 13 / 5 at pressCharge 2.5.
                Assert.Equal(new[] { 52f, 52f, 52f, 52f }, play.DamageTo(enemy).Select(d => Mathf.Round(d * 10f) / 10f));
                Assert.Equal("StunState", BeamPlay.StateOf(enemy.gameObject));
            }
        }

        [Fact]
        public void GiganticDestructionInLssj4FiresTheRedBeamWithStunningImpactExplosions()
        {
            var play = BeamPlay.ReachForm(1, 38, 5, "LSSJ4");
            try
            {
                play.Run("spawn boss 0 20", "spawn enemy 10 24", "spawn enemy 13 24", "aim 0 -0.08 1", "tap ultimate", "wait 1.2");
                // 13 × 3.1 = 40.3, the per-hit base every expected value below is scaled from.
                float damage = 13f * 3.1f;                                          // LSSJ4: +210%
                Assert.Equal("GiganticDestructionFire", BeamPlay.State(play));
                Assert.Single(BeamPlay.Named("GiganticDestructionBeam_Red(Clone)"));
                var ground = BeamPlay.Named("GroundCrater(Clone)").Single(t => t.position.z > 5f).position;   // not his transform craters
                Assert.InRange(ground.z, 22f, 26f);

                // The beam: 5 hits a second of (11.43 + 5.71 x 1.5) / 5 x damage; the impact explosions
                // every 0.3 s: 3 x damage within 8 + 2 x 1.5 = 11 m of where it lands.
                var boss = play.DamageTo(play.Enemy(0)).ToList();
                // 11.43 + 5.71 × 1.5 = 19.995, so each beam hit is 40.3 × 19.995 / 5 ≈ 161.2. The
                // boss takes three of those plus two explosions of 3 × 40.3 = 120.9 within the 1.2
                // s.
                Assert.Equal(3, boss.Count(d => Mathf.Abs(d - damage * 19.995f / 5f) < 0.1f));
                Assert.Equal(2, boss.Count(d => Mathf.Abs(d - damage * 3f) < 0.1f));
                Assert.Contains(play.DamageTo(play.Enemy(1)), d => Mathf.Abs(d - damage * 3f) < 0.1f);
                // With the crater on the aim line near z 24, enemy 1 at x 10 is within 11 m and
                // takes an explosion and the stun; enemy 2 at x 13 is outside and takes nothing.
                Assert.Empty(play.DamageTo(play.Enemy(2)));
                Assert.Equal("StunState", BeamPlay.StateOf(play.Enemy(1).gameObject));
                // 22 is twice the 11 m explosion radius.
                Assert.Contains(BeamPlay.Named("GiganticExplosionDome_RedEffect2(Clone)"), t => t.localScale.x == 22f);
            }
            finally { BeamPlay.FullCutscenes(play, true); }
        }

        [Fact]
        public void GiganticCataclysmRoarsEruptsAndFiresItsBeam()
        {
            var play = BeamPlay.ReachForm(2, 55, 6, "LBLSSJ4");
            try
            {
                // 15.2 × 3.8 = 57.76 for damage dealt while the form multiplier applies; based
                // keeps 15.2 for after the form has dropped.
                float lb = (13f + 2.2f) * 3.8f, based = 13f + 2.2f;
                play.Run("spawn boss 0 12", "aim 0 -0.12 1", "tap ultimate", "wait 0.3");
                Assert.Equal("GiganticCataclysmCharge", BeamPlay.State(play));
                Assert.True(play.Broly.healthComponent.barrier > 200f);
                Assert.Single(BeamPlay.Named("BlasterMeteorSphere_Red(Clone)"));
                Assert.Equal("BASE", play.Get<FormController>().CurrentForm.abbreviation);   // 100 Ki spent: out of Ki

                play.Run("wait 1.7");                                                           // erupted at 1.6 s
                Assert.Single(BeamPlay.Named("GiganticExplosionDome(Clone)"));
                Assert.NotEmpty(Object.FindObjectsOfType<ProjectileController>());              // the blasts
                // 8 × 57.76 = 462.08 for the sphere and 2.5 × 57.76 = 144.4 for a pulse.
                var roar = play.DamageTo(play.Enemy(0)).ToList();
                Assert.Contains(roar, d => Mathf.Abs(d - 8f * lb) < 0.1f);                     // the sphere
                Assert.Contains(roar, d => Mathf.Abs(d - 2.5f * lb) < 0.1f);                   // a pulse

                play.Run("wait 0.9");                                                           // the beam at 2.8 s
                // The clock is at 0.3 + 1.7 + 0.9 = 2.9 s, just past the 2.8 s beam start.
                Assert.Equal("GiganticCataclysmBeam", BeamPlay.State(play));
                Play.Hits.Clear();
                play.Run("wait 1.5");
                Assert.Single(BeamPlay.Named("GiganticCataclysmBeam(Clone)"));
                // With the form back at BASE, the beam and its explosion use based: 4 × 15.2 =
                // 60.8, and 15.71 / 5 × 15.2 ≈ 47.8 per beam hit, at least six of them over the
                // 1.5 s.
                var beam = play.DamageTo(play.Enemy(0)).ToList();
                Assert.Contains(beam, d => Mathf.Abs(d - 4f * based) < 0.1f);                  // impact explosion
                Assert.True(beam.Count(d => d > 47.5f && d < 48.5f) >= 6);                      // 15.71 / 5 x damage at charge ~1
                play.Run("wait 0.4");
                Assert.Equal("GiganticCataclysmBeam", BeamPlay.State(play));                   // 2 s long
                play.Run("wait 0.4");
                // At 4.8 s the beam begun at 2.8 s is still running; by 5.2 s it has ended.
                Assert.Equal("FighterMainState", BeamPlay.State(play));
            }
            finally { BeamPlay.FullCutscenes(play, true); }
        }
    }

    public class BeamRuleTests
    {
        [Fact]
        public void TapFiresAtPressChargeAndHoldingChargesOnToFullRangeAndRadius()
        {
            // Ahead at 40 m; far ahead at 115 m; 3.8 m beside the line at 20 m.
            string[] setup = { "loadout special OMEGA", "spawn boss 0 40", "spawn enemy 0 115", "spawn enemy 3.8 20" };
            var tap = new Play(setup).Run("tap special", "wait 2");
            Assert.Equal(new[] { 52f, 52f, 52f, 52f }, tap.DamageTo(tap.Enemy(0)).Select(d => Mathf.Round(d * 10f) / 10f));
            // Range 70 + 25 × 1.5 = 107.5 m falls short of 115 m, and radius 2.2 + 0.5 × 1.5 =
            // 2.95 m falls short of 3.8 m.
            Assert.Empty(tap.DamageTo(tap.Enemy(1)));                           // range 70 + 25 x 1.5
            Assert.Empty(tap.DamageTo(tap.Enemy(2)));                           // radius 2.2 + 0.5 x 1.5

            // Held, it charges past pressCharge (1 a second after the 1 s wind-up) and fires at full charge 4.
            var held = new Play(setup).Run("hold special 3", "wait 1");
            // In these numbers the factor is the charge less 1 (1.5 at 2.5, 3 at 4). That gives 13
            // × (9.2 + 21.6) / 5 = 80.08 per hit, range 70 + 75 = 145 m and radius 2.2 + 1.5 = 3.7
            // m.
            Assert.All(held.DamageTo(held.Enemy(0)), d => Assert.Equal(13f * (9.2f + 7.2f * 3f) / 5f, d, 2));
            Assert.NotEmpty(held.DamageTo(held.Enemy(1)));                      // 145 m
            Assert.NotEmpty(held.DamageTo(held.Enemy(2)));                      // 3.7 m
        }

        [Fact]
        public void HoldingKeepsTheBeamGoingForKiSlowerAndSlowerUntilKiRunsOut()
        {
            // Moving along z while the button is held lets Speed measure how much the firing beam
            // slows the body.
            var play = new Play("loadout special OMEGA", "spawn boss 0 60", "move 0 1");
            Stage.SetButton("special", true);
            // 2.6 s with the button down carries the beam past its 1 s wind-up and into the fire
            // state.
            Host.Step(2.6f);
            Assert.Equal("OmegaBlasterFire", BeamPlay.State(play));
            // Speed advances the simulation 0.4 s itself, so every call also moves the clock and
            // spends Ki.
            float Speed() { float z = play.Broly.transform.position.z; Host.Step(0.4f); return (play.Broly.transform.position.z - z) / 0.4f; }
            float early = Speed();
            Host.Step(2f);
            // Ki is read before Speed runs, so the Ki check below spans exactly its 0.4 s: 0.4 ×
            // 19 = 7.6 Ki, 20 a second less 1 regained.
            float ki = BeamPlay.Ki(play), late = Speed();
            // Taking 8.5 as the unslowed speed, 20% slower is 6.8 and 70% slower is 8.5 × 0.3 =
            // 2.55.
            Assert.InRange(early, 5.5f, 7f);                                    // 20% slower at first
            Assert.Equal(8.5f * 0.3f, late, 1);                                 // 70% after 2 s
            Assert.Equal(ki - 0.4f * 19f, BeamPlay.Ki(play), 1);               // 20 Ki/s, 1 back
            Assert.Equal("OmegaBlasterFire", BeamPlay.State(play));

            Host.Step(3f);                                                       // Ki runs out while held
            Assert.Equal("FighterMainState", BeamPlay.State(play));
            Assert.InRange(BeamPlay.Ki(play), 0f, 3f);                           // regenerating since
            // The button stays down for another second after Ki ran out. An unchanged hit count
            // shows the beam does not restart while it is still held.
            int hits = Play.Hits.Count;
            Host.Step(1f);
            Stage.SetButton("special", false);
            Assert.Equal(hits, Play.Hits.Count);
        }

        [Fact]
        public void GiganticDestructionBurnsInPrimal()
        {
            var play = BeamPlay.ReachForm(3, 85, 8, "PRIMAL");
            try
            {
                // Primal drains 45 Ki/s: Ki charged full, enough is left after the 70 to still be Primal when it fires.
                play.Run("loadout utility KICHARGE", "hold utility 1.5", "tap ultimate", "wait 0.8");
                // The Primal beam with no red one shows the form was still Primal after 1.5 s of
                // Ki charging, the 70 Ki cost and 0.8 s more at 45 Ki a second.
                Assert.Equal("GiganticDestructionFire", BeamPlay.State(play));
                Assert.Single(BeamPlay.Named("GiganticDestructionBeam_Primal(Clone)"));
                Assert.Empty(BeamPlay.Named("GiganticDestructionBeam_Red(Clone)"));
            }
            finally { BeamPlay.FullCutscenes(play, true); }
        }

        [Fact]
        public void CataclysmBeamLastsTwoSecondsAndOneMoreAChargeLevel()
        {
            var play = new Play();
            // Entering the beam state directly with chargeMult 3 skips the charge-up, so only the
            // beam's own length is timed.
            EntityStateMachine.FindByCustomName(play.Broly.gameObject, "Body").SetNextState(new GiganticCataclysmBeam { chargeMult = 3f });
            play.Run("wait 4");
            // The parts sum to 4.1 s, so the state is still the beam at 4 s and has ended by 4.2
            // s.
            Assert.Equal("GiganticCataclysmBeam", BeamPlay.State(play));
            play.Run("wait 0.2");                                                // 0.1 s delay + 2 + 1 x 2
            Assert.Equal("FighterMainState", BeamPlay.State(play));
        }
    }

    static class BeamPlay
    {
        /// <summary>
        /// Looks up the state machine custom-named Body and returns the running state's type name,
        /// the string every state assertion compares against.
        /// </summary>
        public static string StateOf(GameObject body) => EntityStateMachine.FindByCustomName(body, "Body").state.GetType().Name;
        public static string State(Play play) => StateOf(play.Broly.gameObject);
        public static float Ki(Play play) => play.Get<EnergyController>().Current;
        /// <summary>
        /// Matches exact names, so the strings passed in carry the (Clone) suffix of instantiated
        /// objects.
        /// </summary>
        public static Transform[] Named(string name) => Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray();
        public static void FullCutscenes(Play play, bool on) => play.Run("setting Cinematics \"Full Cutscenes\" " + on);

        // Up the lineup as a player: mastery from time in base form (1 s a level), then `taps` quick
        // transforms (full cutscenes off). The stage gives no experience, so a run's level is set.
        public static Play ReachForm(int level, int mastery, int taps, string form)
        {
            var play = new Play("setting Cinematics \"Full Cutscenes\" false");
            // If anything here throws, the catch turns full cutscenes back on before rethrowing.
            // This is needed because the caller's try/finally only begins once a Play has been
            // returned.
            try
            {
                play.Broly.level = level;
                play.Run("wait " + mastery);
                for (int i = 0; i < taps; i++) play.Run("tap transform");
                // Fails here when the taps did not end in the expected form, before any caller
                // relies on that form.
                Assert.Equal(form, play.Get<FormController>().CurrentForm.abbreviation);
                return play;
            }
            catch { FullCutscenes(play, true); throw; }
        }
    }
}
