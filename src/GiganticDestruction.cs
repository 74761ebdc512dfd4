/*
 * Builds and caches the settings for a chargeable beam in three visual variants and binds a charge
 * state and a fire state to them. Both states resolve settings through For on each access, which
 * checks primal first and then red. Burning and Get are also read by GiganticCataclysm for shared
 * impact effects and sounds.
 */
using EntityStates;
using FaintAnimeUtilities;
using R2API;
using UnityEngine;

namespace BrolyMod
{
    public static class GiganticDestruction
    {
        public const float EnergyCost = 70f;

        private static BeamSettings green;
        private static BeamSettings red;
        private static BeamSettings primal;

        public static BeamSettings Settings => Get(false);

        /// <summary>
        /// Red and default settings are cached separately, each built on first request.
        /// </summary>
        public static BeamSettings Get(bool isRed) => isRed
            ? red ?? (red = Build(true, false))
            : green ?? (green = Build(false, false));

        /// <summary>
        /// Built with isRed false, so the primal look does not depend on red.
        /// </summary>
        public static BeamSettings Burning => primal ?? (primal = Build(false, true));

        /// <summary>
        /// Primal takes precedence over red, matching GiganticCataclysm.Beam's order.
        /// </summary>
        public static BeamSettings For(GameObject fighter) => BrolyKi.IsPrimal(fighter) ? Burning : Get(BrolyKi.IsRed(fighter));

        /// <summary>
        /// Only chargeEffect, beamEffect, impactExplosionEffect and impactExplosionSoundEffect vary
        /// with the flags. All timing, damage and range values are shared by every variant.
        /// </summary>
        private static BeamSettings Build(bool isRed, bool primal) => new()
        {
            chargeAnimLayer = "Gesture",
            chargeAnimation = "GiganticDestruction_ChargeMove",
            minChargeTime = 0.75f,
            fireOnPress = true,
            pressCharge = 2.5f,
            sustainDrainPerSecond = 25f,
            aimTurnSpeed = 540f,
            moveWhileFiring = true,

            firingSlowStart = 25f,
            firingSlowEnd = 75f,
            firingSlowBuildTime = 2f,
            chargeArmor = 60f,

            chargeSlowPercent = 60f,
            chargeEffect = BrolyKi.Fx("GiganticDestructionCharge", isRed, primal),
            chargeEffectPosition = HandPosition.Chest,

            chargeSound = "Play_Broly_Destruction_Charge",

            chargeStartSound = "Play_Broly_BlasterMeteor_Charge",
            chargeVoice = "Play_Broly_Destruction_Voice",
            fireAnimLayer = "Gesture",
            fireAnimation = "GiganticDestruction_FireMove",

            duration = 0.75f,
            baseRange = 80f,
            rangePerCharge = 20f,

            baseRadius = 2.6f,
            radiusPerCharge = 0.4f,

            damagePerSecond = 11.43f,
            damagePerSecondPerCharge = 5.71f,
            hitsPerSecond = 5,
            procCoefficient = 0.6f,
            force = 1500f,

            firePosition = HandPosition.Chest,
            fireForwardOffset = 0.8f,
            beamEffect = BrolyKi.Fx("GiganticDestructionBeam", isRed, primal),

            groundCraters = BrolyContent.Crater,

            registeredHitEffect = BrolyContent.MeleeHitEffect,
            registeredHitEffectSilent = BrolyContent.MeleeHitEffectSilent,
            hitSoundInterval = 3f,
            stunOnHit = true,
            fireSound = "Play_Broly_Destruction_Fire",
            shakeAmplitude = 0.4f,

            impactExplosionRadius = 8f,
            impactExplosionRadiusPerCharge = 2f,
            impactExplosionDamage = 3f,
            impactExplosionInterval = 0.3f,
            impactExplosionEffect = BrolyContent.BeamDomeEffect.Get(isRed, primal),
            impactExplosionSoundEffect = BrolyContent.BeamDomeSoundEffect.Get(isRed, primal),
            impactExplosionSoundInterval = 3f,
            impactExplosionEffectScale = 2f,
            impactExplosionStuns = true,
        };
    }

    public class GiganticDestructionCharge : BeamChargeState
    {
        protected override BeamSettings Settings => GiganticDestruction.For(gameObject);
        /// <summary>
        /// This is the state the charge hands off to when firing.
        /// </summary>
        protected override BeamFireState CreateFireState() => new GiganticDestructionFire();
    }

    public class GiganticDestructionFire : BeamFireState
    {
        protected override BeamSettings Settings => GiganticDestruction.For(gameObject);
    }
}
