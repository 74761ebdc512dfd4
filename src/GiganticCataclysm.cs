/*
 * Runs a charged area skill that ends in a beam. The charge state roars first, erupts a damaging
 * sphere at 1.6s and poses at 1.85s. From 2.8s it grows a charge multiplier while spending energy.
 * Once erupted, it pulses the sphere and sprays random projectiles. Releasing the key or running
 * out of energy after 2.8s passes the multiplier to the beam state. Beam settings are built on
 * first use for each of three visual variants and cached in static fields. Their hit and impact
 * effects and sounds are taken from GiganticDestruction's matching variant.
 */
using EntityStates;
using FaintAnimeUtilities;
using R2API;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace BrolyMod
{
    public static class GiganticCataclysm
    {
        public const float EnergyCost = 100f;
        /// <summary>
        /// The multiplier starts at 1, so it can add at most 3 charge levels to any per-charge
        /// value.
        /// </summary>
        public const float MaxChargeMult = 4f;
        public const float RoarTime = 1.6f;
        public const float PoseTime = 1.85f;
        /// <summary>
        /// This is both the earliest moment the charge state can leave for the beam and the moment
        /// the multiplier starts to grow.
        /// </summary>
        public const float MinTime = 2.8f;

        public const float SphereDamage = 8f;
        public const float SpherePulseDamage = 2.5f;
        public const float SphereRadius = 16f;
        /// <summary>
        /// Added for each level above 1. At multiplier 4 the sphere reaches 16 + 6 * 3 = 34 before
        /// AreaMult.
        /// </summary>
        public const float SphereRadiusPerCharge = 6f;
        /// <summary>
        /// Spent through an accumulator, so one blast comes every 1/16 = 0.0625s of fixed time.
        /// </summary>
        public const float BlastsPerSecond = 16f;
        public const float BlastDamage = 3f;

        /// <summary>
        /// Filled lazily by Beam, one cache per variant.
        /// </summary>
        private static BeamSettings green, red, primal;

        /// <summary>
        /// The primal check comes first, so a fighter that is both primal and red gets the primal
        /// beam.
        /// </summary>
        public static BeamSettings Beam(GameObject fighter) => BrolyKi.IsPrimal(fighter)
            ? primal ?? (primal = BuildBeam(false, true))
            : BrolyKi.IsRed(fighter)
                ? red ?? (red = BuildBeam(true, false))
                : green ?? (green = BuildBeam(false, false));

        /// <summary>
        /// Only the effect objects and sounds depend on the flags. Primal borrows from
        /// GiganticDestruction.Burning, and the others borrow from GiganticDestruction.Get(isRed),
        /// so both skills share impact visuals and sounds.
        /// </summary>
        private static BeamSettings BuildBeam(bool isRed, bool isPrimal)
        {
            var b = isPrimal ? GiganticDestruction.Burning : GiganticDestruction.Get(isRed);

            return new()
            {
                fireAnimLayer = "Body",
                fireAnimation = "GiganticDestruction_Fire",
                fireDelay = 0.1f,
                duration = 2f,
                durationPerCharge = 1f,
                baseRange = 100f,
                rangePerCharge = 25f,
                baseRadius = 3.5f,
                radiusPerCharge = 0.6f,
                damagePerSecond = 15.71f,
                damagePerSecondPerCharge = 7.14f,
                hitsPerSecond = 5,
                procCoefficient = 0.6f,
                force = 2000f,
                firePosition = HandPosition.Chest,
                fireForwardOffset = 0.8f,
                beamEffect = BrolyKi.Fx("GiganticCataclysmBeam", isRed, isPrimal),
                groundCraters = BrolyContent.Crater,
                registeredHitEffect = b.registeredHitEffect,
                registeredHitEffectSilent = b.registeredHitEffectSilent,
                hitSoundInterval = b.hitSoundInterval,
                stunOnHit = true,
                fireSound = b.fireSound,
                fireVoice = "Play_Broly_Cataclysm_Voice",
                shakeAmplitude = 0.6f,
                impactExplosionRadius = 12f,
                impactExplosionRadiusPerCharge = 3f,
                impactExplosionDamage = 4f,
                impactExplosionInterval = 0.25f,
                impactExplosionEffect = b.impactExplosionEffect,
                impactExplosionSoundEffect = b.impactExplosionSoundEffect,
                impactExplosionSoundInterval = b.impactExplosionSoundInterval,
                impactExplosionEffectScale = b.impactExplosionEffectScale,
                impactExplosionStuns = true,
            };
        }
    }

    public class GiganticCataclysmCharge : FighterSkillState
    {
        private const float PulseInterval = .3f;

        private GameObject barrier;
        private GameObject dome;
        private uint chargeSound;
        /// <summary>
        /// One-shot flags that keep the eruption and the pose from repeating on later ticks.
        /// </summary>
        private bool erupted, posed;
        private float pulseTimer, blastTimer;
        /// <summary>
        /// Starts at 1, so Radius starts at the base SphereRadius.
        /// </summary>
        private float chargeMult = 1f;

        /// <summary>
        /// Example: at multiplier 2.5 the radius is 16 + 6 * 1.5 = 25, then scaled by AreaMult.
        /// </summary>
        private float Radius => (GiganticCataclysm.SphereRadius + GiganticCataclysm.SphereRadiusPerCharge * (chargeMult - 1f)) * AreaMult;

        public override void OnEnter()
        {
            base.OnEnter();

            PlayAnim("Body", "GiganticRoar", .1f);
            chargeSound = FighterUtil.PlaySound("Play_Broly_Cataclysm_Charge", gameObject);

            // Lifetime -1 and the transform parent keep this visual on the body until OnExit
            // destroys it.
            barrier = FighterUtil.SpawnLocal(BrolyKi.Fx("BlasterMeteorSphere", gameObject),
                                             characterBody.corePosition, Quaternion.identity, -1f, transform);
            GrantBarrier(BrolyBarrier.GetAmount(characterBody, 1.5f));

            if (isAuthority)
            {
                DisableGravity();
                StopMovement();
            }
        }

        public override void Update()
        {
            base.Update();

            // The dome is rescaled every frame because Radius keeps growing with chargeMult, and
            // its scale is a diameter, hence the factor of 2.
            if (dome) dome.transform.localScale = Vector3.one * Radius * 2f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Runs on every instance, so the sound, shake and dome appear everywhere. Erupt itself
            // limits damage to the authority.
            if (!erupted && fixedAge >= GiganticCataclysm.RoarTime) Erupt();

            if (!posed && fixedAge >= GiganticCataclysm.PoseTime)
            {
                posed = true;
                PlayAnim("Body", "GiganticDestruction_Charge", .2f);
                FighterUtil.PlaySound("Play_Broly_BlasterMeteor_Charge", gameObject);
            }

            // This reads no input. It is true only after MinTime, below the cap, and while energy
            // remains or the body has no Energy component.
            bool keyHeld = fixedAge >= GiganticCataclysm.MinTime
                           && chargeMult < GiganticCataclysm.MaxChargeMult
                           && (!Energy || Energy.Current > 0f);
            // The growth runs before the authority return, so remote copies also grow the dome. At
            // FormChargeSpeed 1 the rate is 0.75 per second, so going from 1 to 4 takes 4s.
            if (keyHeld) chargeMult = Mathf.Min(GiganticCataclysm.MaxChargeMult,
                                                chargeMult + Time.fixedDeltaTime * FormChargeSpeed * .75f);

            if (!isAuthority) return;

            // Velocity is zeroed every tick to pin the caster in place for the whole charge.
            characterMotor.velocity = Vector3.zero;
            FaceAim();

            // Energy drains only while the multiplier grows. The rate is 20/s at 1 and rises to 20
            // + 30 * 3 = 110/s near 4.
            if (keyHeld && Energy) Energy.Add(-(20f + 30f * (chargeMult - 1f)) * Time.fixedDeltaTime);
            if (erupted)
            {
                // Erupt primes pulseTimer, so the first pulse lands 0.3s after the eruption hit.
                pulseTimer -= Time.fixedDeltaTime;
                if (pulseTimer <= 0f)
                {
                    pulseTimer = PulseInterval;
                    HitSphere(characterBody.corePosition, Radius, GiganticCataclysm.SpherePulseDamage, .5f,
                              Vector3.zero, 1000f);
                }

                blastTimer -= Time.fixedDeltaTime;
                // blastTimer starts at 0, so a blast fires on the first tick after eruption. The
                // loop catches up if one step spans several 0.0625s periods.
                while (blastTimer <= 0f)
                {
                    blastTimer += 1f / GiganticCataclysm.BlastsPerSecond;
                    FireBlast();
                }
            }

            bool outOfKi = Energy && Energy.Current <= 0f;

            // The beam state receives the accumulated multiplier; once the multiplier reaches 4,
            // only releasing the key or emptying the energy ends the charge.
            if (fixedAge >= GiganticCataclysm.MinTime && (!IsSkillKeyDown() || outOfKi))
                outer.SetNextState(new GiganticCataclysmBeam { chargeMult = chargeMult });
        }

        private void Erupt()
        {
            erupted = true;
            FighterUtil.PlaySound("Play_Broly_Cataclysm_Release", gameObject);
            FighterUtil.Shake(transform.position, 1.5f, 1f, 60f, 300f);

            dome = FighterUtil.SpawnLocal(BrolyKi.Fx("GiganticExplosionDome", gameObject),
                                          characterBody.corePosition, Quaternion.identity);
            if (dome) dome.transform.localScale = Vector3.one * Radius * 2f;

            // Remote instances stop here, so the eruption damage is applied once, by the
            // authority.
            if (!isAuthority) return;

            // The eruption hit deals 8x damage with 3000 force, against 2.5x and 1000 force for
            // each later pulse.
            HitSphere(characterBody.corePosition, Radius, GiganticCataclysm.SphereDamage, 1f,
                      Vector3.zero, 3000f, registeredEffect: BrolyContent.MeleeHitEffect);
            pulseTimer = PulseInterval;
        }

        private void FireBlast()
        {
            // Directions cover the whole sphere, including downward, and each blast spawns 2 units
            // out from the core.
            Vector3 dir = Random.onUnitSphere;
            ProjectileManager.instance.FireProjectile(new()
            {
                projectilePrefab = BrolyContent.BlasterMeteorProjectile.For(gameObject),
                position = characterBody.corePosition + dir * 2f,
                rotation = RoR2.Util.QuaternionSafeLookRotation(dir),
                owner = gameObject,
                damage = damageStat * GiganticCataclysm.BlastDamage,
                force = 800f,
                crit = RollCrit(),
                speedOverride = 70f,
            });
        }

        /// <summary>
        /// The barrier and dome do not carry over into the beam state, so ending the charge by any
        /// path removes them.
        /// </summary>
        public override void OnExit()
        {
            FighterUtil.StopSound(ref chargeSound);
            if (barrier) Destroy(barrier);
            if (dome) Destroy(dome);
            base.OnExit();
        }

        /// <summary>
        /// Only interrupts at Death priority can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class GiganticCataclysmBeam : BeamFireState
    {
        protected override BeamSettings Settings => GiganticCataclysm.Beam(gameObject);
    }
}
