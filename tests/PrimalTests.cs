using System;
using System.Linq;
using BepInEx.Logging;
using FaintAnimeUtilities;
using GameHost;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrolyMod.Tests
{
    public class PrimalTests
    {
        static readonly string[] Parts = { "Hair", "Eyes", "Chest", "Wrists", "Ankles", "Tail" };

        // Reaches Primal as a player does: 86 s of base-form mastery, then a tap per form (without the
        // full cutscenes, so each tap transforms at once); the setting is put back afterwards.
        static void InPrimal(Action<Play> check)
        {
            var play = new Play("setting Cinematics \"Full Cutscenes\" false", "loadout utility KICHARGE", "wait 86");
            try
            {
                for (int i = 0; i < 8; i++) play.Run("tap transform");
                Assert.Equal("PRIMAL", play.Get<FormController>().CurrentForm.abbreviation);
                check(play);
            }
            finally { play.Run("setting Cinematics \"Full Cutscenes\" true"); }
        }

        static ParticleSystem Fire(string name) => Object.FindObjectsOfType<ParticleSystem>().SingleOrDefault(p => p.name == name);
        static ParticleSystem[] KiFires(string name) => Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == name).ToArray();
        static float Rate(ParticleSystem ps) => ps.emission.rateOverTime.constant;

        // Keeps a button down while `check` looks, as a player holding it.
        static void Holding(string button, float seconds, Action check)
        {
            Stage.SetButton(button, true);
            Host.Step(seconds);
            check();
            Stage.SetButton(button, false);
            Host.Step(0.1f);
        }

        [Fact]
        public void PrimalBurnsOnTheBodyAndOnItsKi() => InPrimal(play =>
        {
            // Flames on each part of the model, on the Greater Wisp's fire, found once.
            play.Run("wait 0.5");
            var model = play.Broly.modelLocator.modelTransform;
            foreach (var part in Parts)
            {
                var fire = Fire("PrimalFire_" + part);
                Assert.Same(model, fire.transform.parent);
                Assert.True(fire.isEmitting, part + " emitting");
                Assert.True(fire.particleCount > 0, part + " has flames");
                Assert.StartsWith(fire.shape.skinnedMeshRenderer.name.Split('_')[0], part == "Chest" || part == "Wrists" || part == "Ankles" ? "Emit" : part);
                Assert.Equal("matGreaterWispFire", fire.GetComponent<ParticleSystemRenderer>().sharedMaterial.name.Split(' ')[0]);
            }
            Assert.Single(ManualLogSource.Lines, l => l.Contains("Wisp fire: using Fire with matGreaterWispFire"));

            // An Eraser Cannon shot: the ball in his hand and the shot's ghost burn, fitted to the ball
            // (refitted each 0.2 s as it swells in); their fire outlives them by the template's lifetime
            // (0.8 s) + 0.5 s. The shot's explosion burns too.
            play.Run("aim 0 -0.5 1", "hold secondary 0.1", "wait 0.15");
            var held = Fire("PrimalKiFire_EraserCannonGhost_Primal(Clone)");
            Assert.True(held.isEmitting, "the held ball burns");
            Assert.Equal((ParticleSystemShapeType.Sphere, 0.5f), (held.shape.shapeType, held.shape.radius));
            play.Run("wait 0.3");
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "EraserCannonGhost_Primal(Clone)");
            var lingering = KiFires("PrimalKiFire_EraserCannonGhost_Primal(Clone)");
            Assert.Equal(2, lingering.Length);
            Assert.All(lingering, f => Assert.False(f.isEmitting));
            Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name.StartsWith("PrimalKiFire_EraserCannonExplosion_Primal") && p.isEmitting);
            play.Run("wait 1.3");
            Assert.Empty(KiFires("PrimalKiFire_EraserCannonGhost_Primal(Clone)"));

            // Leaving Primal: they stop emitting and what is out burns out.
            play.Run("hold revert 1");
            Assert.All(Parts, p => Assert.False(Fire("PrimalFire_" + p).isEmitting));
            play.Run("wait 1");
            Assert.All(Parts, p => Assert.Equal(0, Fire("PrimalFire_" + p).particleCount));
        });

        [Fact]
        public void FlamesGrowWithRageAndKiCharging() => InPrimal(play =>
        {
            // Hair: 60 a second (the wisp's 40 x 1.5), sizes 0.275-0.55; tint (0.6, 0.9, 1) brightened.
            // Eyes: 16 a second, flare 1.
            var hair = Fire("PrimalFire_Hair");
            var eyes = Fire("PrimalFire_Eyes");
            var material = hair.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            void Expect(float hairRate, float eyesRate, float hairSize, float brightness)
            {
                Assert.Equal(hairRate, Rate(hair), 2);
                Assert.Equal(eyesRate, Rate(eyes), 2);
                Assert.Equal(hairSize, hair.main.startSize.constantMax, 3);
                Assert.Equal(0.9f * brightness, material.GetColor("_TintColor").g, 3);
            }
            Expect(60f, 16f, 0.55f, 1f);
            Holding("utility", 0.5f, () => Expect(60f * 1.8f * 1.6f, 16f * 1.8f, 0.55f * 1.35f * 1.6f, 1.6f));   // Ki charging: strength 1
            play.Run("hold transform 0.5", "wait 0.5");   // the eruption (variant 0) takes 0.6 s
            Assert.True(play.Get<BrolyRageController>().IsActive);
            Expect(60f * 1.8f * 1.6f, 16f * 1.8f, 0.55f * 1.35f * 1.6f, 1.6f);                                     // rage: strength 1
            Holding("utility", 0.5f, () => Expect(60f * 2.6f * 1.9f, 16f * 2.6f, 0.55f * 1.6f * 1.9f, 2.2f));     // both: flare x1.5

            // The rage eyes are white in Primal.
            var covers = play.Broly.modelLocator.modelTransform.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "RageEyes").ToArray();
            Assert.Equal(2, covers.Length);
            Assert.All(covers, r => Assert.Equal("matBrolyRageEyesPrimal", r.sharedMaterial.name));
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "RageEyeGlow_Primal(Clone)");
        });

        [Fact]
        public void KiFireFitsASphereOrABox()
        {
            new Play();
            var ball = Object.Instantiate(BrolyKi.PrimalFx("EraserCannonGhost"));
            Host.Step(0.02f);
            var fire = Fire("PrimalKiFire_" + ball.name);
            Assert.True(fire.isEmitting);
            // A 1 m cube is near enough round: a sphere of radius 0.5, 4 pi r^2 x 5 flames a second,
            // flame size 0.45 (the wisp's 1.2-2.4 scaled by 0.45 / 2.4), travel scaled alike.
            Assert.Equal((ParticleSystemShapeType.Sphere, 0.5f), (fire.shape.shapeType, fire.shape.radius));
            Assert.Equal(Mathf.PI * 5f, Rate(fire), 3);
            Assert.Equal(0.45f, fire.main.startSize.constantMax, 3);
            Assert.Equal(3f * 0.45f / 2.4f, fire.main.startSpeed.constant, 3);

            // Stretched to 0.4 x 0.4 x 2 it is a box 0.9 its size, 3.52 m^2 x 5 = 17.6 a second, flames
            // at the 0.2 floor; refitted within 0.2 s, travel rescaled (not compounded).
            ball.transform.localScale = new Vector3(0.4f, 0.4f, 2f);
            Host.Step(0.22f);
            Assert.Equal(ParticleSystemShapeType.Box, fire.shape.shapeType);
            Assert.True(fire.shape.scale == new Vector3(0.36f, 0.36f, 1.8f));
            Assert.Equal(17.6f, Rate(fire), 3);
            Assert.Equal(0.2f, fire.main.startSize.constantMax, 3);
            Assert.Equal(3f * 0.2f / 2.4f, fire.main.startSpeed.constant, 3);

            // Scaled to almost nothing: no flames.
            ball.transform.localScale = Vector3.one * 0.01f;
            Host.Step(0.22f);
            Assert.Equal(0f, Rate(fire));
        }
    }
}
