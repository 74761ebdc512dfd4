using System.Linq;
using FaintAnimeUtilities;
using RoR2;
using UnityEngine;
using Xunit;

namespace BrolyMod.Tests
{
    public class RageTests
    {
        static BrolyRageController Rage(Play play) => play.Get<BrolyRageController>();
        static EntityStates.EntityState BodyState(Play play) => EntityStateMachine.FindByCustomName(play.Broly.gameObject, "Body").state;
        static FighterHud.Meter Meter(Play play) => play.Get<FighterHud>().Meters.Single();
        static bool[] EyeCovers(Play play) => play.Broly.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name == "RageEyes").Select(t => t.gameObject.activeSelf).ToArray();
        static bool Posted(Play play, string sound) => AkSoundEngine.Posted.Any(p => p.name == sound && p.gameObject == play.Broly.gameObject);
        static bool Exists(string name) => Object.FindObjectsOfType<Transform>().Any(t => t.name == name);

        [Fact]
        public void HoldingTransformErupts()
        {
            // Below half: a message. The meter fills 1.5 a second and shows "hold F" from half.
            var play = new Play("hold transform 1");
            Assert.Equal("Your rage isn't high enough yet (0 / 50).", play.Get<FormController>().LastMessage);
            Assert.Equal("texPlaceholderSilhouette", Meter(play).portrait.texture.name);
            play.Run("wait 33", "show");
            Assert.Contains("rage 51% \"hold F\"", play.Output.ToString());

            // The first time in the run: variant 2, invincible, with its cinematic; the eyes light at 1.7 s.
            play.Run("hold transform 1");
            var state = Assert.IsType<RageActivateState>(BodyState(play));
            Assert.Equal(2, state.variant);
            Assert.True(play.Broly.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Same(BrolyCinematics.RageFirstTime, FighterCinematicCamera.Active.cinematic);
            Assert.DoesNotContain(true, EyeCovers(play));
            play.Run("wait 1.5");
            Assert.Equal(new[] { true, true }, EyeCovers(play));
            Assert.True(Exists("RageEyeFlash(Clone)"));
            Assert.False(Rage(play).IsActive);

            // At its release (3 s) rage turns on, with its bonuses.
            play.Run("wait 1.5", "show");
            var broly = play.Broly;
            Assert.True(Rage(play).IsActive);
            Assert.Equal("RAGE!", Meter(play).Label);
            Assert.Equal((65f, 16.9f, 1.1f, 5f), (broly.armor, broly.damage, broly.attackSpeed, broly.regen));
            Assert.Equal(4f, play.Get<EnergyController>().ExtraRegenPerSecond);
            Assert.Equal(100000f, broly.characterMotor.mass);
            var hurt = broly.GetComponent<SetStateOnHurt>();
            Assert.False(hurt.canBeStunned || hurt.canBeFrozen || hurt.canBeHitStunned);
            Assert.True(Posted(play, "Play_Broly_Rage_Start") && Posted(play, "Play_Broly_Rage_Loop"));
            Assert.True(Exists("RageEyeGlow(Clone)") && Exists("RageAura(Clone)"));

            // A stunning hit does not stun him; Gigantic Explosion's first pulse (12 m) reaches 16 m.
            broly.healthComponent.TakeDamage(new DamageInfo { damage = 1f, damageType = DamageType.Stun1s });
            Assert.True(broly.healthComponent.health < broly.healthComponent.fullHealth);
            play.Run("loadout special GIGANTICEXPLOSION", "spawn enemy 0 16", "hold special 0.1", "wait 1");
            Assert.IsNotType<EntityStates.StunState>(BodyState(play));
            Assert.Single(play.DamageTo(play.Enemy(0)));
        }

        [Fact]
        public void ServerChecksItsOwnMeter()
        {
            var play = new Play("wait 20");
            var rage = Rage(play);
            // The server refuses below half of its own meter whoever asks.
            rage.ServerActivate();
            Assert.False(rage.IsActive);

            // Hits he lands give 1 each (proc 1); health he loses gives 80 x the fraction lost.
            float before = rage.Rage;
            play.Run("spawn enemy 0 3", "hold primary 1", "wait 1");
            int hits = play.DamageTo(play.Enemy(0)).Count();
            Assert.True(hits > 0);
            Assert.InRange(rage.Rage - before, hits + 1.5f * 2.06f - 1f, hits + 1.5f * 2.06f + 1f);
            before = rage.Rage;
            for (int i = 0; i < 2; i++) play.Broly.healthComponent.TakeDamage(new DamageInfo { damage = 24f, damageType = DamageType.BypassArmor });
            play.Run("wait 0.02");
            Assert.InRange(rage.Rage - before, 16f - 1f, 16f + 1f); // 24 / 240 x 80 = 8 a hit

            // Between 50 and 60 a higher level keeps it shut: level 5 holds 120 and needs 60.
            Assert.InRange(rage.Rage, 50f, 59f);
            play.Broly.level = 5f;
            play.Run("wait 0.1", "hold transform 1");
            Assert.False(rage.IsActive);
            Assert.IsNotType<RageActivateState>(BodyState(play));
            Assert.Matches(@"Your rage isn't high enough yet \(\d+ / 60\)\.", play.Get<FormController>().LastMessage);
        }

        [Fact]
        public void DrainIsSlowerInLegendaryFormsAndEndsRage()
        {
            var play = new Play("setting Cinematics \"Full Cutscenes\" false");
            try
            {
                // Legendary Super Saiyan (3 taps once mastery 16 is reached): the meter fills 1.2 times as fast.
                play.Run("wait 34", "tap transform", "tap transform", "tap transform");
                var rage = Rage(play);
                Assert.Equal("LSSJ", play.Get<FormController>().CurrentForm.abbreviation);
                float before = rage.Rage;
                play.Run("wait 5");
                Assert.InRange(rage.Rage - before, 9f - 1f, 9f + 1f);

                // Without full cutscenes the eruption is variant 0 and releases at once.
                play.Run("hold transform 0.42");
                Assert.True(rage.IsActive);
                before = rage.Rage;
                play.Run("wait 3");
                Assert.InRange(before - rage.Rage, 16f - 1f, 16f + 1f); // 8 / 1.5 a second

                // Back in base form it drains 8 a second, and at zero it all comes off.
                play.Run("hold revert 1");
                Assert.Equal("BASE", play.Get<FormController>().CurrentForm.abbreviation);
                before = rage.Rage;
                play.Run("wait 2");
                Assert.InRange(before - rage.Rage, 16f - 1f, 16f + 1f);
                play.Run("wait 10");
                var broly = play.Broly;
                Assert.False(rage.IsActive);
                Assert.Equal((25f, 13f, 1f, 100f), (broly.armor, broly.damage, broly.attackSpeed, broly.characterMotor.mass));
                Assert.Equal(0f, play.Get<EnergyController>().ExtraRegenPerSecond);
                var hurt = broly.GetComponent<SetStateOnHurt>();   // as they were (the body can't be hit-stunned)
                Assert.Equal((true, true, false), (hurt.canBeStunned, hurt.canBeFrozen, hurt.canBeHitStunned));
                Assert.Equal(new[] { false, false }, EyeCovers(play));
                Assert.True(Posted(play, "Play_Broly_Rage_End"));
                Assert.False(Exists("RageAura(Clone)"));
                play.Run("loadout special GIGANTICEXPLOSION", "spawn enemy 0 16", "hold special 0.1", "wait 1");
                Assert.Empty(play.DamageTo(play.Enemy(0)));   // 12 m no longer reaches 16 m
            }
            finally { play.Run("setting Cinematics \"Full Cutscenes\" true"); }
        }

        [Fact]
        public void LaterEruptionsPickByStillness()
        {
            // After the first one (variant 2) has drained away, standing still 2 s picks variant 1
            // (its cinematic, no invincibility); moving picks variant 0.
            var play = new Play("wait 34", "hold transform 1", "wait 12");
            var rage = Rage(play);
            Assert.False(rage.IsActive);
            play.Run("wait 34", "hold transform 0.5");
            Assert.Equal(1, Assert.IsType<RageActivateState>(BodyState(play)).variant);
            Assert.Same(BrolyCinematics.RageStill, FighterCinematicCamera.Active.cinematic);
            Assert.False(play.Broly.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            play.Run("wait 12");
            Assert.False(rage.IsActive);
            play.Run("wait 34", "move 1 0", "hold transform 0.5", "move 0 0");
            Assert.Equal(0, Assert.IsType<RageActivateState>(BodyState(play)).variant);
            Assert.True(rage.IsActive);
        }
    }
}
