/*
 * Defines the Omega Blaster beam as three BeamSettings objects (green, red and primal) that are
 * built on first use and then cached. Two thin states plug these settings into the shared beam
 * charge and fire states. Both states resolve their settings through OmegaBlaster.For on every
 * access, so the variant follows the fighter's current primal or red status. The charge state
 * creates the fire state itself.
 */
using FaintAnimeUtilities;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace BrolyMod
{
    // Omega Blaster: a charged ki beam fired forward and sustained while held, in green, red
    // and primal variants.
    public static class OmegaBlaster
    {
        public const float EnergyCost = 35f;
        public const float Cooldown = 6f;

        /// <summary>
        /// Each is null until first requested, then built once and reused by every later call.
        /// </summary>
        private static BeamSettings green, red, primal;
        public static BeamSettings Settings => Get(false);

        public static BeamSettings Get(bool isRed)
        {
            // The ?? assignment builds a variant only on first use.
            return isRed
                ? red ?? (red = Build(true, false))
                : green ?? (green = Build(false, false));
        }

        public static BeamSettings For(GameObject fighter)
        {
            // Primal takes precedence over red, and the primal build ignores the red flag.
            return BrolyKi.IsPrimal(fighter)
                ? primal ?? (primal = Build(false, true))
                : Get(BrolyKi.IsRed(fighter));
        }

        private static BeamSettings Build(bool isRed, bool isPrimal)
        {
            // Only the two effect lookups differ between variants; every number and sound is
            // shared. The effects are looked up when a variant is first built, not on each use.
            return new BeamSettings
            {
                chargeAnimLayer = "Gesture",
                chargeAnimation = "OmegaBlaster_Charge",
                minChargeTime = 1f,
                fireOnPress = true,
                pressCharge = 2.5f,
                sustainDrainPerSecond = 20f,
                aimTurnSpeed = 540f,
                moveWhileFiring = true,
                firingSlowStart = 20f,
                firingSlowEnd = 70f,
                firingSlowBuildTime = 2f,
                chargeArmor = 40f,
                chargeSlowPercent = 60f,
                chargeEffect = BrolyKi.Fx("OmegaBlasterCharge", isRed, isPrimal),
                chargeEffectPosition = HandPosition.Center,
                chargeSound = "Play_Broly_OmegaBlaster_Charge",
                chargeStartSound = "Play_Broly_BlasterMeteor_Charge",
                chargeVoice = "Play_Broly_OmegaBlaster_Voice",

                fireAnimLayer = "Gesture",
                fireAnimation = "OmegaBlaster_Fire",
                duration = 0.75f,
                baseRange = 70f,
                rangePerCharge = 25f,
                baseRadius = 2.2f,
                radiusPerCharge = 0.5f,
                damagePerSecond = 9.2f,
                damagePerSecondPerCharge = 7.2f,
                hitsPerSecond = 5,
                procCoefficient = 0.6f,
                force = 1200f,
                firePosition = HandPosition.Center,
                fireForwardOffset = 0.7f,

                beamEffect = BrolyKi.Fx("OmegaBlasterBeam", isRed, isPrimal),
                groundCraters = BrolyContent.Crater,
                registeredHitEffect = BrolyContent.MeleeHitEffect,
                registeredHitEffectSilent = BrolyContent.MeleeHitEffectSilent,
                hitSoundInterval = 3f,
                stunOnHit = true,
                fireSound = "Play_Broly_OmegaBlaster_Fire",
                shakeAmplitude = 0.3f
            };
        }
    }

    public class OmegaBlasterCharge : BeamChargeState
    {
        protected override BeamSettings Settings => OmegaBlaster.For(gameObject);
        /// <summary>
        /// The beam charge base gets its follow-up fire state from here.
        /// </summary>
        protected override BeamFireState CreateFireState() => new OmegaBlasterFire();
    }

    public class OmegaBlasterFire : BeamFireState
    {
        protected override BeamSettings Settings => OmegaBlaster.For(gameObject);
    }
}
