using FaintAnimeUtilities;
using RoR2;
using UnityEngine;

namespace BrolyMod
{
    internal static class BrolyContent
    {
        public static BuffDef RageMeterBuff;
        public static BuffDef RageActiveBuff;

        // The explosive round and both meteors, each in its own form's colour.
        public static KiPair EraserCannonProjectile;
        public static KiPair GiganticMeteorProjectile;
        public static KiPair BlasterMeteorProjectile;

        // The nova ball, and the bursts it leaves behind.
        public static KiPair GiganticNovaProjectile;
        public static KiPair NovaExplosionEffect;
        public static KiPair NovaPillarEffect;

        // Cataclysm's beam, and what it does where it lands.
        public static KiPair BeamImpactEffect;
        public static KiPair BeamDomeEffect;
        // The same dome with its sound on it.
        public static KiPair BeamDomeSoundEffect;

        // The spark over anything the fists land on.
        public static GameObject MeleeHitEffect;
        // The same spark with no sound attached to it.
        public static GameObject MeleeHitEffectSilent;

        // The crater he leaves on the ground.
        public static FighterCrater.Style Crater;
        public const float CraterLifetime = 3f;

        public static void Init()
        {
            // The meter buff stacks and the active buff doesn't; the two bools differ only there,
            // so swapping them changes how each stacks.
            RageMeterBuff = FighterContent.CreateBuff("FaintBrolyRageMeter", new Color(0.4f, 1f, 0.3f), true, true);
            RageActiveBuff = FighterContent.CreateBuff("FaintBrolyRageActive", new Color(1f, 0.25f, 0.2f), false, true);

            // His own sparks, with one of three hit sounds.
            MeleeHitEffect = FighterContent.RegisterEffect(BrolyAssets.Prefab("MeleeHitSpark"), "Play_Broly_Hit_1|Play_Broly_Hit_2|Play_Broly_Hit_3", 3f);
            // Same prefab registered twice so one copy carries no sound; hits that shouldn't each
            // play a sound can use this one.
            MeleeHitEffectSilent = FighterContent.RegisterEffect(BrolyAssets.Prefab("MeleeHitSpark"), null, 3f);

            // Craters built from this style vanish after CraterLifetime seconds.
            Crater = FighterCrater.FromPrefab(BrolyAssets.Prefab("GroundCrater"), CraterLifetime);

            NovaExplosionEffect = Effect("GiganticNovaExplosion", "Play_Broly_Nova_Explode", 5f);
            NovaPillarEffect = Effect("GiganticNovaPillar", "Play_Broly_Nova_Pillar", 3f);
            BeamImpactEffect = Effect("GiganticBeamImpact", "Play_Broly_Beam_Impact", 2f);
            // The dome is registered twice from one prefab, once silent and once with the beam
            // impact sound, so only one of the two needs to play the sound.
            BeamDomeEffect = Effect("GiganticExplosionDome", null, 1f);
            BeamDomeSoundEffect = Effect("GiganticExplosionDome", "Play_Broly_Beam_Impact", 1f);
            // Without this the dome's own burst never stops being played.
            foreach (var fx in new[] { BeamDomeEffect.green, BeamDomeEffect.red, BeamDomeEffect.primal, BeamDomeSoundEffect.green, BeamDomeSoundEffect.red, BeamDomeSoundEffect.primal })
                if (fx && !fx.GetComponent<StopEmittingAfter>()) fx.AddComponent<StopEmittingAfter>().time = 0.35f;

            // Arguments after the names are collision radius, blast radius and lifetime, so the
            // eraser cannon is a 1 m round with a 21 m blast that lasts 4 s.
            EraserCannonProjectile = Projectile("FaintBrolyEraserCannonProjectile", "EraserCannonGhost", "EraserCannonExplosion", 1f, 21f, 4f, true, true, "Play_Broly_EraserCannon_Explode");
            GiganticMeteorProjectile = Projectile("FaintBrolyGiganticMeteorProjectile", "GiganticMeteorGhost", "GiganticMeteorExplosion", 3f, 18f, 6f, true, true, "Play_Broly_Meteor_Explode");
            // The blaster meteor is much smaller: a 0.6 m round with a 4.5 m blast and a 3 s life.
            BlasterMeteorProjectile = Projectile("FaintBrolyBlasterMeteorProjectile", "BlasterMeteorGhost", "BlasterMeteorExplosion", 0.6f, 4.5f, 3f, true, true, "Play_Broly_BlasterMeteor_Explode");

            // The nova ball doesn't explode on anything it touches; its own script
            // does the growing and the explosion.
            GiganticNovaProjectile = Projectile("FaintBrolyGiganticNovaProjectile", "GiganticNovaBall", null, 1f, 1f, 9999f, false, false);
            // The green nova gets its script with both flags left false, which is how it counts as
            // the plain form.
            GiganticNovaProjectile.green.AddComponent<GiganticNovaProjectile>();

            // The crater the eraser cannon, the meteor and the nova leave on the ground.
            foreach (var p in new[] { EraserCannonProjectile, GiganticMeteorProjectile })
                foreach (var part in new[] { p.green, p.red, p.primal })
                    CraterOnGround.AddTo(part.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>().impactEffect, Crater, 1.6f, 0f);
            // The nova leaves its crater from its explosion effect, since its projectile has no
            // impact effect of its own.
            foreach (var fx in new[] { NovaExplosionEffect.green, NovaExplosionEffect.red, NovaExplosionEffect.primal })
                CraterOnGround.AddTo(fx, Crater, 1f, 0f);

            // Red and Primal are given to this one's own components.
            GiganticNovaProjectile.red.AddComponent<GiganticNovaProjectile>().red = true;
            GiganticNovaProjectile.primal.AddComponent<GiganticNovaProjectile>().primal = true;

            FighterContent.RegisterState(typeof(GiganticThrowEnd));
            FighterContent.RegisterState(typeof(GiganticThrowHold));
            FighterContent.RegisterState(typeof(GiganticThrowLaunch));
            FighterContent.RegisterState(typeof(RageActivateState));
            FighterContent.RegisterState(typeof(GiganticRageLeap));
            FighterContent.RegisterState(typeof(GiganticRageDive));
            FighterContent.RegisterState(typeof(GiganticRageImpact));
            FighterContent.RegisterState(typeof(GiganticRageSlam));
            FighterContent.RegisterState(typeof(GiganticRageFinisher));
            FighterContent.RegisterState(typeof(GiganticSlamImpact));
            FighterContent.RegisterState(typeof(LariatRushEnd));
            FighterContent.RegisterState(typeof(OmegaBlasterFire));
            FighterContent.RegisterState(typeof(GiganticNovaThrow));
            FighterContent.RegisterState(typeof(GiganticStompDive));
            FighterContent.RegisterState(typeof(GiganticStompLand));
            FighterContent.RegisterState(typeof(GiganticStompWalk));
            FighterContent.RegisterState(typeof(GiganticDestructionFire));
            FighterContent.RegisterState(typeof(GiganticCataclysmBeam));
        }

        // The effect in each ki; Red falls back to the plain one where it has no Red prefab.
        private static KiPair Effect(string name, string sound, float lifetime)
        {
            // Primal has no fallback here, so a missing Primal prefab is passed on as it is.
            var fx = new KiPair();
            fx.green = FighterContent.RegisterEffect(BrolyAssets.Prefab(name), sound, lifetime);
            var red = BrolyAssets.Prefab(name + "_Red");
            // Red shares the green effect when there's no "_Red" prefab, so both entries can be
            // the same object.
            fx.red = red ? FighterContent.RegisterEffect(red, sound, lifetime) : fx.green;
            fx.primal = FighterContent.RegisterEffect(BrolyKi.PrimalFx(name), sound, lifetime);
            return fx;
        }

        // The round in its plain, Red and Primal forms, each with its own ghost and impact.
        private static KiPair Projectile(string name, string ghost, string impact, float collisionRadius, float blastRadius, float lifetime, bool explodeOnWorld = true, bool explodeOnEnemy = true, string impactSound = null)
        {
            return new KiPair {
                green = Show(name, ghost, impact, collisionRadius, blastRadius, lifetime, explodeOnWorld, explodeOnEnemy, impactSound, false, false),
                red = Show(name, ghost, impact, collisionRadius, blastRadius, lifetime, explodeOnWorld, explodeOnEnemy, impactSound, true, false),
                primal = Show(name, ghost, impact, collisionRadius, blastRadius, lifetime, explodeOnWorld, explodeOnEnemy, impactSound, false, true),
            };
        }

        private static GameObject Show(string name, string ghost, string impact, float collisionRadius, float blastRadius, float lifetime, bool explodeOnWorld, bool explodeOnEnemy, string impactSound, bool red, bool primal)
        {
            // Each form gets a projectile of its own name, e.g.
            // "FaintBrolyEraserCannonProjectileRed", so the three don't clash when registered.
            string shownName = primal ? name + "Primal" : red ? name + "Red" : name;
            // A null impact name gives a projectile with no impact effect, as with the nova.
            return FighterContent.CreateExplodingProjectile(shownName, BrolyKi.Fx(ghost, red, primal), impact == null ? null : BrolyKi.Fx(impact, red, primal), collisionRadius, blastRadius, lifetime, explodeOnWorld, explodeOnEnemy, impactSound);
        }
    }
}
