/*
 * Times both phases from fixedAge: 0.7s held still while turning toward the aim, then a lunge at
 * 60 units a second until 1.3s, about 36 units in all. The launch step plays animation, voice,
 * shake and trail on every instance. Only the authority locks the direction, drives the velocity
 * and deals the repeated hits. Armour of 80 is added on entry.
 */
using EntityStates;
using FaintAnimeUtilities;
using RoR2;
using UnityEngine;

namespace BrolyMod
{
    /// A crouch, then an armoured lunge along his aim, striking whatever it passes through.
    public class GiganticCharge : FighterSkillState
    {
        public const float EnergyCost = 30f;
        public const float DamageCoefficient = 4f;

        private const float CrouchTime = 0.7f;
        private const float LaunchTime = 0.6f;
        private const float Speed = 60f;
        private const float HitInterval = 0.1f;
        private const float HitRadius = 3.5f;

        /// <summary>
        /// Set only on the authority, at launch, and reused every lunge step, so the path is fixed
        /// from then on.
        /// </summary>
        private Vector3 direction;
        private bool launched;
        private float hitTimer;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnim("Body", "GiganticCharge_Crouch", 0.1f);
            FighterUtil.PlaySound("Play_Broly_Charge_Crouch", gameObject);
            AddArmor(80f);
            if (isAuthority)
            {
                DisableGravity();
                StopMovement();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The launch, once the crouch is over: the direction is locked in here.
            if (!launched && fixedAge >= CrouchTime)
            {
                launched = true;
                PlayAnim("Body", "GiganticCharge_Launch", 0.05f);
                FighterUtil.PlayVoice("Play_Broly_Charge_Launch", gameObject, 1f);
                FighterUtil.Shake(transform.position, 0.5f, 0.3f, 50f, 100f);
                FighterUtil.SpawnLocal(BrolyKi.Fx("GiganticChargeTrail", gameObject), transform.position,
                    transform.rotation, 1.1f, transform);
                if (isAuthority)
                {
                    direction = AimDirection;
                    // Only the horizontal part sets facing, so aiming up or down does not pitch
                    // the body.
                    characterDirection.forward = new Vector3(direction.x, 0f, direction.z);
                    ForceUnground();
                }
            }

            if (!isAuthority) return;

            if (!launched)
            {
                // Held in place while crouching, turning toward the aim.
                characterMotor.velocity = Vector3.zero;
                FaceAim(0.5f);
                return;
            }

            characterMotor.velocity = direction * Speed;
            ModelController?.SetBodyTilt(direction, 0.85f, true);

            // hitTimer starts at 0, so the first hit lands on the first lunge step, then one every
            // 0.1s, about six over the 0.6s lunge.
            hitTimer -= Time.fixedDeltaTime;
            if (hitTimer <= 0f)
            {
                hitTimer = HitInterval;
                // Centred one unit ahead along the lunge, the sphere pushes what it hits along the
                // lunge direction.
                HitSphere(transform.position + direction, HitRadius, 1.3333333f, 0.5f,
                    direction * 1500f, 0f, DamageType.Generic, BrolyContent.MeleeHitEffect);
            }

            // 1.3s is CrouchTime plus LaunchTime.
            if (fixedAge >= 1.3f)
            {
                // A little momentum carried out of the lunge.
                characterMotor.velocity = direction * 8f;
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            ModelController?.ClearBodyTilt();
            PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
