/*
 * Sustains a damaging dome around the caster while the skill key is held. After a 0.25s wind-up,
 * the dome eases out over 0.3s from a 2.6 burst bubble to the current radius. It then grows by 8
 * per second up to 32. The first damage lands when the dome is fully open, followed by pulses
 * every 0.3s while energy drains. Release after 0.5s or an empty energy pool starts a finish phase
 * that stops growth, damage and drain and returns to the main state 0.3s later. Update places the
 * dome and camera zoom from the same eased radius that FixedUpdate uses for hits.
 */
using EntityStates;
using FaintAnimeUtilities;
using UnityEngine;

namespace BrolyMod
{
    public class GiganticExplosion : FighterSkillState
    {
        public const float EnergyCost = 30f;
        public const float Cooldown = 8f;
        public const float StartDamage = 6f;
        public const float PulseDamage = 2.5f;
        public const float StartRadius = 12f;
        const float BurstRadius = 2.6f, ExpandTime = .3f;
        public const float MaxRadius = 32f;
        const float CraterSize = 20f;
        /// <summary>
        /// Starts at 0, so the first crater is attempted on the eruption tick.
        /// </summary>
        float nextCrater;
        const float GrowthPerSecond = 8f, PulseInterval = .3f, DrainPerSecond = 20f;
        const float MinDuration = .5f, WindUp = .25f;

        GameObject dome;
        /// <summary>
        /// The radius starts at 12 and only grows once the 0.3s ease-out has finished.
        /// </summary>
        float pulseTimer, radius = StartRadius;
        bool erupted, finishing;
        float finishTime;
        uint loopSound;
        float eruptTime;
        bool burstHit;

        /// <summary>
        /// Example: a radius of 12 gives 1 + 0.075 * 12 = 1.9, and a radius of 32 gives 3.4.
        /// </summary>
        static float CameraZoomFor(float domeRadius) => 1f + .075f * domeRadius;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnim("Body", "GiganticExplosion", .1f);
            FighterUtil.PlayVoice("Play_Broly_GiganticExplosion_Voice", gameObject, 1f);
            GrantBarrier(BrolyBarrier.GetAmount(characterBody, 1f));
            if (ModelController) ModelController.SetStraining(true);
            if (isAuthority) { DisableGravity(); StopMovement(); }
        }

        // Current visual/damage radius: eases out from the burst bubble as the dome opens up.
        float CurrentRadius
        {
            get
            {
                // The curve is a quadratic ease-out. At t = 0.5 the weight is 1 - 0.25 = 0.75,
                // giving 2.6 + 9.4 * 0.75 = 9.65 before AreaMult.
                float t = Mathf.Clamp01((fixedAge - eruptTime) / ExpandTime);
                return Mathf.Lerp(BurstRadius, radius, 1f - (1f - t) * (1f - t)) * AreaMult;
            }
        }

        public override void Update()
        {
            base.Update();
            if (dome)
            {
                // The dome follows the core position every frame, unlike Cataclysm's dome, which
                // stays where it spawned.
                dome.transform.position = characterBody.corePosition;
                dome.transform.localScale = Vector3.one * CurrentRadius * 2f;

                // Magnified camera: grows with the ball.
                if (isAuthority && ModelController) ModelController.SetExtraCameraZoom(CameraZoomFor(CurrentRadius));
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Runs on every instance, so all copies spawn their own dome, loop sound and shake.
            if (!erupted && fixedAge >= WindUp)
            {
                erupted = true;
                eruptTime = fixedAge;
                dome = FighterUtil.SpawnLocal(BrolyKi.Fx("GiganticExplosionDome", gameObject), characterBody.corePosition, Quaternion.identity);
                if (dome) dome.transform.localScale = Vector3.one * CurrentRadius * 2f;
                loopSound = FighterUtil.PlaySound("Play_Broly_GiganticExplosion_Loop", gameObject);
                FighterUtil.Shake(transform.position, 1f, .6f, 50f, 200f);
            }

            // Craters bloom while the ball swells (every 1.5s, at the 20m crater size).
            if (erupted && !finishing && fixedAge >= nextCrater)
            {
                nextCrater = fixedAge + 1.5f;
                Vector3 foot = characterBody.footPosition;
                Vector3 g = default, up = default;
                // A crater spawns only when ground is found less than 3 units below the feet, so
                // casting high in the air leaves none.
                if (FighterCrater.FindGround(foot, out g, out up) && foot.y - g.y < 3f)
                    FighterCrater.SpawnLocal(g, up, CraterSize * AreaMult, BrolyContent.Crater);
            }

            if (erupted && !finishing && fixedAge - eruptTime >= ExpandTime)
                radius = Mathf.Min(MaxRadius, radius + GrowthPerSecond * Time.fixedDeltaTime);

            // Past this point only the authority applies damage, drains energy and decides when to
            // finish.
            if (!isAuthority || !erupted) return;
            characterMotor.velocity = Vector3.zero;

            if (!burstHit)
            {
                // Hold fire until the ball has swollen out of its own blast bubble, then thump.
                if (fixedAge - eruptTime < ExpandTime) return;
                burstHit = true;
                // The opening hit deals 6x damage at the full eased radius. Later pulses deal 2.5x
                // and start 0.3s after it.
                Pulse(StartDamage);
                pulseTimer = PulseInterval;
            }

            if (finishing)
            {
                // The finish phase waits one ExpandTime and skips drain, pulses and the release
                // check.
                if (fixedAge >= finishTime + ExpandTime) outer.SetNextStateToMain();
                return;
            }

            // CooldownScale multiplies the base drain of 20 per second.
            if (Energy) Energy.Add(-DrainPerSecond * CooldownScale * Time.fixedDeltaTime);

            pulseTimer -= Time.fixedDeltaTime;
            if (pulseTimer <= 0f) { pulseTimer = PulseInterval; Pulse(PulseDamage); }

            bool outOfKi = Energy && Energy.Current <= 0f;
            // This check is reached only after the burst hit at about 0.55s, so that is the
            // earliest real finish even though MinDuration is 0.5.
            if (fixedAge >= MinDuration && (!IsSkillKeyDown() || outOfKi))
            {
                finishing = true;
                finishTime = fixedAge;
            }
        }

        void Pulse(float damage)
        {
            // Once the ease-out is done, CurrentRadius equals radius times AreaMult, so pulses
            // track the growing dome.
            HitSphere(characterBody.corePosition, CurrentRadius, damage, .5f, Vector3.zero, 1500f,
                      registeredEffect: BrolyContent.MeleeHitEffect);
        }

        public override void OnExit()
        {
            FighterUtil.StopSound(ref loopSound);
            if (dome) Destroy(dome);
            // Reset the magnified camera and straining-pose flag.
            if (ModelController) { ModelController.SetStraining(false); if (isAuthority) ModelController.SetExtraCameraZoom(1f); }
            PlayAnim("Body", "Idle", .2f);
            base.OnExit();
        }

        /// <summary>
        /// Only interrupts at Death priority can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
