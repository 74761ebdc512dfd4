/*
 * Drives scripted Play sessions of the Broly survivor and checks each skill by its effects: hits
 * read from Play.Hits, Ki from the EnergyController, the body's entity state name, and counts of
 * spawned objects and projectiles. Each test builds a Play from command strings such as loadout,
 * spawn, aim, tap, hold and wait. It then alternates p.Run steps with assertions, so the order of
 * runs and checks is the timeline. Buttons set through Stage.SetButton stay down across several
 * Run calls until released. SkillRuleTests reuses State, Ki and To from SkillTests through the
 * static import.
 */
using System.Linq;
using FaintAnimeUtilities;
using GameHost;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using static BrolyMod.Tests.SkillTests;

namespace BrolyMod.Tests
{
    // Broly's skills outside the beams, from the start with input lines (level 1: damage 13).
    public class SkillTests
    {
        /// <summary>
        /// Reads the state machine named "Body" and returns its current state's type name, or null
        /// when it has none, so tests compare states as plain strings.
        /// </summary>
        internal static string State(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body").state?.GetType().Name;
        /// <summary>
        /// Current Ki from the body's EnergyController; the tests treat a full bar as 100.
        /// </summary>
        internal static float Ki(Play p) => p.Get<EnergyController>().Current;
        // Damage of each hit on the victim, a crit counted at its base value.
        internal static float[] To(Play p, CharacterBody victim) => Play.Hits.Where(h => h.victimBody == victim)
            .Select(h => Mathf.Round(h.damageDealt / (h.damageInfo.crit ? 2f : 1f) * 100f) / 100f).ToArray();
        /// <summary>
        /// Counts GameObjects by exact name, so an instantiated prefab must be looked up with its
        /// "(Clone)" suffix.
        /// </summary>
        static int Named(string name) => Object.FindObjectsOfType<GameObject>().Count(g => g.name == name);
        /// <summary>
        /// Matches by name prefix, so clones of a projectile prefab count under the prefab's name.
        /// </summary>
        static int Fired(string name) => ProjectileManager.Fired.Count(g => g.name.StartsWith(name));

        /// <summary>
        /// Ki is lowered first so the restore from a hit shows below the cap; the longer hold then
        /// checks the swings' damage in turn.
        /// </summary>
        [Fact]
        public void SavageComboSwingsInTurnAndHitsRestoreKi()
        {
            var p = new Play("loadout primary COMBO", "spawn boss 0 3", "aim 0 0 1");
            // Drops Ki from 100 to 50, leaving room for a restore.
            p.Get<EnergyController>().Add(-50f);
            p.Run("hold primary 0.3");
            // A crit of 78 would be halved back to 39 by To, which also rounds every hit to
            // hundredths.
            Assert.Equal(new[] { 39f }, To(p, p.Enemy(0)));
            // With 100 as the maximum, 8% is 8, so Ki must pass 57.5, half a point below 58.
            Assert.True(Ki(p) > 50f + 0.08f * 100f - 0.5f, "a hit restores 8% Ki");
            p.Run("hold primary 2.5");
            // Take(5) checks only the first five swings, since more may land during the 2.5 s
            // hold.
            Assert.Equal(new[] { 39f, 39f, 57.2f, 52f, 84.5f }, To(p, p.Enemy(0)).Take(5));
        }

        /// <summary>
        /// Two enemies inside the blast each take 52 once, while the one 50 m away takes nothing.
        /// </summary>
        [Fact]
        public void EraserCannonExplodesOnEveryEnemyInItsBlastAndLeavesACrater()
        {
            var p = new Play("loadout secondary ERASER", "spawn enemy 0 20", "spawn enemy 8 24", "spawn enemy 0 50", "aim 0 0 1", "tap secondary");
            // From full Ki the cannon has spent 15; the upper 0.2 covers regeneration since the
            // tap.
            Assert.InRange(Ki(p), 85f, 85.2f);
            p.Run("wait 1");
            Assert.Equal(new[] { 52f }, To(p, p.Enemy(0)));
            Assert.Equal(new[] { 52f }, To(p, p.Enemy(1)));
            Assert.Empty(To(p, p.Enemy(2)));
            // Exactly one crater clone exists, so the single blast left a single crater.
            Assert.Equal(1, Named("GroundCrater(Clone)"));
        }

        /// <summary>
        /// The enemy at 5 m is grabbed, the one at 16 m is rammed on the way, and the one at 45 m
        /// is the throw's target.
        /// </summary>
        [Fact]
        public void GiganticThrowCarriesRamsFliesAndThrowsTheGrabbedEnemy()
        {
            var p = new Play("loadout secondary GIGANTICTHROW", "spawn enemy 0 5", "spawn enemy 0 16", "spawn enemy 2 45", "aim 0 0 1", "move 0 1");
            // Held directly instead of with "hold" so the grab lasts through the carry, the flight
            // and the aim until the button is released below.
            Stage.SetButton("secondary", true);
            p.Run("wait 1.2");
            var held = p.Enemy(0);
            Assert.Equal("GiganticThrowHold", State(p.Broly));
            Assert.True(Vector3.Distance(held.transform.position, p.Broly.transform.position) < 2f, "carried in his hand");
            // To's rounding to hundredths turns 16.575 into 16.58.
            Assert.Equal(new[] { 16.58f }, To(p, p.Enemy(1)));   // rammed at walking speed: 8.5 x 0.15 x 13
            p.Run("aim 0 1 1", "hold jump 0.8");
            Assert.Equal("GiganticThrowHold", State(p.Broly));
            Assert.True(held.transform.position.y > 5f, "flies with jump held, the enemy in hand");
            Assert.InRange(Ki(p), 76f, 78.5f);   // flight drains 6 Ki/s
            p.Run("move 0 0", "aim 0 0 1", "wait 1.5");
            Stage.SetButton("secondary", false);
            p.Run("wait 3");
            Assert.Equal(new[] { 52f, 78f }, To(p, p.Enemy(2)));   // touched, then the blast where it lands
            // A Unity component converts to false once it is gone, so the thrown enemy must no
            // longer carry BrolyThrownEnemy after landing.
            Assert.False(held.GetComponent<BrolyThrownEnemy>());

            // A second session with nothing in reach: the throw goes straight to its end state
            // within 0.4 s.
            p = new Play("loadout secondary GIGANTICTHROW", "tap secondary", "wait 0.4");
            Assert.Equal("GiganticThrowEnd", State(p.Broly));
        }

        [Fact]
        public void GiganticRageSlamsLoopsWhileHeldAndFinishesWithAStun()
        {
            var p = new Play("loadout secondary GIGANTICRAGE", "spawn boss 0 6", "aim 0 0 1", "hold secondary 3");
            // 100 minus 20 and 8 is 72, and the extra 3.2 allows for regeneration.
            Assert.InRange(Ki(p), 100f - 20f - 8f, 100f - 20f - 8f + 3.2f);
            p.Run("wait 1.5");
            // Six hits of 32.5 come before the 91 finisher.
            Assert.Equal(Enumerable.Repeat(32.5f, 6).Append(91f), To(p, p.Enemy(0)));   // impact, 3 slams, one loop of 2, finisher
            p.Run("wait 1.2");
            Assert.Equal("StunState", State(p.Enemy(0)));   // 1.8 s after the finisher
        }

        [Fact]
        public void GiganticSlamExplodesOnImpactAndStuns()
        {
            var p = new Play("loadout secondary GIGANTICSLAM", "spawn boss 0 6", "spawn enemy 8 20", "spawn enemy 0 40", "aim 0 0 1", "tap secondary", "wait 2");
            // Both the boss at 6 m and the enemy at 20 m take 156, while the one at 40 m lies
            // outside the blast.
            Assert.Equal(new[] { 156f }, To(p, p.Enemy(0)));
            Assert.Equal(new[] { 156f }, To(p, p.Enemy(1)));
            Assert.Empty(To(p, p.Enemy(2)));
            Assert.Equal("StunState", State(p.Enemy(0)));   // 2 s, longer than the blast's own 1 s stun
        }

        [Fact]
        public void LariatRushHitsDrainsWhileHeldAndEndsWithAKnockback()
        {
            var p = new Play("loadout secondary LARIATRUSH", "spawn enemy 0 11", "aim 0 0 1", "hold secondary 1.5");
            Assert.Equal("StunState", State(p.Enemy(0)));
            Assert.InRange(Ki(p), 74.5f, 76f);   // 20 Ki, then 15 Ki/s after 1.1 s
            p.Run("wait 1");
            Assert.Equal(new[] { 35.1f, 35.1f, 35.1f, 78f }, To(p, p.Enemy(0)));
            // The enemy started at z 11, so passing 20 means it was pushed at least 9 m.
            Assert.True(p.Enemy(0).transform.position.z > 20f, "knocked back");
        }

        [Fact]
        public void KiChargeFillsKiAndPushesCloseEnemiesOut()
        {
            var p = new Play("loadout utility KICHARGE", "spawn boss 0 3", "spawn enemy 2 0");
            // Leaves 40 Ki, and half a second of charging must add 10 to 11.
            p.Get<EnergyController>().Add(-60f);
            p.Run("hold utility 0.5");
            Assert.InRange(Ki(p), 40f + 10f, 40f + 11f);
            Assert.Equal(new[] { 3.25f, 3.25f }, To(p, p.Enemy(0)));   // pulses at 0 and 0.3 s
            // The enemy spawned only 2 m from Broly, at (2, 0).
            Assert.True(p.Enemy(1).transform.position.magnitude > 5f, "pushed out of the 5 m pulse");
        }

        [Fact]
        public void BlasterMeteorGrantsBarrierFillsKiAndBlastsMoreWhileHeld()
        {
            const string Blast = "FaintBrolyBlasterMeteorProjectile";
            // Four bosses ring Broly, 4 m away on each side.
            var p = new Play("loadout utility BLASTERMETEOR", "spawn boss 0 4", "spawn boss 0 -4", "spawn boss 4 0", "spawn boss -4 0");
            p.Get<EnergyController>().Add(-60f);
            p.Run("tap utility");
            Assert.InRange(p.Broly.healthComponent.barrier, 46f, 48f);   // 20% of 240 at mastery 0
            Assert.Equal(100f, Ki(p));
            p.Run("wait 2");
            // Twelve blasts fire within 2 s of a single tap.
            Assert.Equal(12, Fired(Blast));
            Assert.NotEmpty(Play.Hits);
            // Every recorded hit deals 26, compared to two decimals.
            Assert.All(Play.Hits, h => Assert.Equal(26f, h.damageDealt, 2));

            // Held for 2.4 s, the skill ends, and Broly is back in FighterMainState half a second
            // later.
            p = new Play("loadout utility BLASTERMETEOR", "hold utility 2.4", "wait 0.5");
            Assert.Equal("FighterMainState", State(p.Broly));
            Assert.InRange(Fired(Blast), 12 + 11, 12 + 13);   // 12 a second held after the opening 1.4 s
            // The tap refills Ki to 100 at the start, and the hold then costs 14 to 15.
            Assert.InRange(Ki(p), 100f - 15f, 100f - 14f + 0.6f);
        }

        [Fact]
        public void GiganticExplosionHitsThenPulsesAsTheDomeGrows()
        {
            var p = new Play("loadout special GIGANTICEXPLOSION", "spawn boss 0 8", "spawn boss 0 -25", "hold special 3.5");
            // The near boss takes one 78 hit, then nine pulses of 32.5.
            Assert.Equal(new[] { 78f }.Concat(Enumerable.Repeat(32.5f, 9)), To(p, p.Enemy(0)));
            Assert.Equal(Enumerable.Repeat(32.5f, 5), To(p, p.Enemy(1)));   // reached once the dome grew past 25 m
            Assert.InRange(p.Broly.healthComponent.barrier, 1f, 48f);
            Assert.InRange(Ki(p), 10f, 20f);
            p.Run("wait 0.5");
            Assert.Equal("FighterMainState", State(p.Broly));
        }

        [Fact]
        public void GiganticNovaChargesBurnsFusesOnABossAndLeavesAPillar()
        {
            var p = new Play("loadout special GIGANTICNOVA", "spawn boss 0 11", "spawn enemy -1.1 6", "aim 0 -0.2 1", "tap special", "wait 1.5");
            Assert.Equal("GiganticNovaCharge", State(p.Broly));   // at least 2 s of charge
            p.Run("wait 2");
            // Single fails unless the small enemy was burned exactly once before the explosion.
            float burn = To(p, p.Enemy(1)).Single();
            Assert.InRange(burn, 13f, 20f);   // a tenth of the ball's damage
            Assert.Equal(burn, To(p, p.Enemy(0)).First());
            Assert.Equal(0, Named("GiganticNovaPillar"));
            p.Run("wait 2.7");
            Assert.Equal(1, Named("GiganticNovaPillar"));
            var hits = To(p, p.Enemy(1));
            // Compared to one decimal place.
            Assert.Equal(burn * 10f, hits[1], 1);   // the explosion, at least 10 x 13
            Assert.Equal(burn * 0.6f, hits[2], 1);  // the pillar burns
        }
    }

    // The rules the skills rest on: Ki cost, armour and barrier, teams, interrupt priority.
    public class SkillRuleTests
    {
        /// <summary>
        /// Applies raw damage to Broly at his core with no attacker set, so only his own armour and
        /// barrier shape it.
        /// </summary>
        static void HitBroly(Play p, float damage, DamageType type = DamageType.Generic)
            => p.Broly.healthComponent.TakeDamage(new DamageInfo { damage = damage, damageType = type, position = p.Broly.corePosition });

        [Fact]
        public void TooLittleKiStartsNoSkill()
        {
            var p = new Play("loadout secondary GIGANTICSLAM", "loadout special GIGANTICNOVA");
            // 24.8 Ki is just below the 25 the slam spends.
            p.Get<EnergyController>().Add(24.8f - 100f);
            p.Run("tap secondary", "tap special");
            Assert.Equal("FighterMainState", State(p.Broly));
            // The refused taps spend nothing, and up to 0.2 is regeneration.
            Assert.InRange(Ki(p), 24.8f, 25f);
            p.Run("wait 0.2", "tap secondary");
            Assert.Equal("GiganticSlam", State(p.Broly));
            // After 0.2 s Ki reaches 25, and the slam starts and spends it, leaving 0 to 0.2.
            Assert.InRange(Ki(p), 0f, 0.2f);
        }

        [Fact]
        public void ArmourCutsDamageAndBarrierTakesItFirst()
        {
            var p = new Play("loadout primary COMBO", "spawn boss 0 3");
            var boss = p.Enemy(0);
            // Armour 100 halves incoming damage: 100 / (100 + 100).
            boss.baseArmor = 100f;
            boss.RecalculateStats();
            Stage.SetButton("primary", true);
            p.Run("wait 0.1");
            // Armour 115 lets 100 x 100 / 215 ≈ 46.51 through, leaving about 193.49 of 240.
            HitBroly(p, 100f);   // 25 armour + 90 while swinging
            Assert.Equal(240f - 100f * 100f / 215f, p.Broly.healthComponent.health, 2);
            p.Run("wait 0.3");
            Stage.SetButton("primary", false);
            // A swing of 39 against armour 100 deals 19.5.
            Assert.Equal(39f / 2f, To(p, boss)[0]);

            p = new Play("loadout special GIGANTICEXPLOSION", "tap special");
            float barrier = p.Broly.healthComponent.barrier;
            HitBroly(p, 25f);
            Assert.Equal(240f, p.Broly.healthComponent.health);
            // With armour 25, a hit of 25 becomes 25 x 100 / 125 = 20, taken entirely from the
            // barrier while health stays at 240.
            Assert.Equal(barrier - 20f, p.Broly.healthComponent.barrier, 2);
        }

        [Fact]
        public void AlliesAndBrolyAreNeverHit()
        {
            var p = new Play("loadout secondary ERASER", "loadout special GIGANTICEXPLOSION",
                "spawn enemy 0 20", "spawn enemy 3 20", "spawn enemy 0 5", "spawn enemy -3 3");
            var (enemy, close) = (p.Enemy(0), p.Enemy(3));
            // Two enemies are moved to the player team after spawning, which makes them allies.
            p.Enemy(1).teamComponent.teamIndex = p.Enemy(2).teamComponent.teamIndex = TeamIndex.Player;   // allies
            p.Run("aim 0 0 1", "tap secondary", "wait 2.2", "hold special 1");
            Assert.Equal(new[] { 52f }, To(p, enemy));   // the round flew past the ally to the enemy
            Assert.Equal(new[] { 52f, 78f }, To(p, close).Take(2));
            // Every hit must belong to one of the two enemies, so neither ally nor Broly appears.
            Assert.All(Play.Hits, h => Assert.Contains(h.victimBody, new[] { enemy, close }));
        }

        [Fact]
        public void SkillsYieldOnlyToHigherPriorities()
        {
            // A combo swing can't be cut before its hit; in its recovery another skill may follow.
            var p = new Play("loadout primary COMBO", "loadout secondary ERASER", "spawn boss 0 3", "aim 0 0 1");
            Stage.SetButton("primary", true);
            p.Run("wait 0.1");
            Stage.SetButton("secondary", true);
            // 0.06 s after the secondary press, the swing still holds the state.
            p.Run("wait 0.06");
            Assert.Equal("SavageCombo", State(p.Broly));
            p.Run("wait 0.3");
            Stage.SetButton("primary", false);
            Stage.SetButton("secondary", false);
            Assert.Equal("EraserCannon", State(p.Broly));
            // Only the combo's one hit has landed at this point.
            Assert.Single(p.DamageTo(p.Enemy(0)));

            // A stun cuts the Lariat Rush (Pain) but not the Gigantic Rage grab (Death).
            p = new Play("loadout secondary LARIATRUSH", "spawn boss 0 8");
            Stage.SetButton("secondary", true);
            p.Run("wait 0.3");
            // A 1 s stun lands 0.3 s into the rush.
            HitBroly(p, 1f, DamageType.Stun1s);
            p.Run("wait 0.04");
            Stage.SetButton("secondary", false);
            Assert.Equal("StunState", State(p.Broly));

            p = new Play("loadout secondary GIGANTICRAGE", "spawn boss 0 6", "tap secondary", "wait 1.5");
            Assert.Equal("GiganticRageSlam", State(p.Broly));
            HitBroly(p, 1f, DamageType.Stun1s);
            p.Run("wait 0.04");
            // StartsWith accepts any GiganticRage state, so the grab is shown to continue after
            // the stun.
            Assert.StartsWith("GiganticRage", State(p.Broly));
        }
    }
}
