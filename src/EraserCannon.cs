/*
 * Throws one projectile along the aim while he is slowed. A ball effect follows the right hand and
 * grows in; the shot leaves at 52% of the animation length, and the state returns to main at 66%.
 * Fire runs on every instance for the sound and the ball's removal, but only the authority spawns
 * the projectile.
 */
using EntityStates;
using FaintAnimeUtilities;
using UnityEngine;
using RoR2;
using RoR2.Projectile;

namespace BrolyMod
{
    public class EraserCannon : FighterSkillState
    {
        public const float EnergyCost = 15f;
        public const float Cooldown = 2f;
        public const float DamageCoefficient = 4f;
        public const float BlastRadius = 21f;
        public const float ProjectileSpeed = 70f;
        private const float AnimSpeed = 1.92f;
        private const float FireFraction = 0.52f;
        private const float EndFraction = 0.66f;
        private const float SlowPercent = 50f;

        private float duration;
        private bool fired;
        private GameObject heldBall;

        public override void OnEnter()
        {
            base.OnEnter();
            allowHover = true;
            // The animation length at this speed; the fire and end points are fractions of it.
            duration = GetAnimationLength("EraserCannon", AnimSpeed, 3f, 1.3385416f);
            PlayAnim("Body", "EraserCannon", 0.05f);
            // The ball is in hand through the windup, swelling in over its first 0.2s.
            heldBall = FighterUtil.SpawnLocal(BrolyKi.Fx("EraserCannonGhost", gameObject), RightHandPosition, Quaternion.identity, -1f, null);
            AddSlow(SlowPercent);
            // Aim mode is kept 0.5s past the full animation length, beyond the state's own end at
            // 66%.
            if (isAuthority) StartAimMode(duration + 0.5f);
        }

        public override void Update()
        {
            base.Update();
            if (!heldBall) return;
            heldBall.transform.position = RightHandPosition;
            // Scale ramps from 0 to 1 over the first 0.2s of age (0.5 at 0.1s), then holds at 1.
            heldBall.transform.localScale = Vector3.one * Mathf.Clamp01(age / 0.2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The fired flag makes the shot happen once on each instance, on the first step past
            // the fire point.
            if (!fired && fixedAge >= duration * FireFraction)
            {
                fired = true;
                Fire();
            }
            if (!isAuthority) return;
            ProcessMovement();
            // Once the shot is out, other skills may cut the recovery short.
            if (fired && TryUseSkillsFromInput(true, false, true, true)) return;
            if (fixedAge >= duration * EndFraction) outer.SetNextStateToMain();
        }

        private void Fire()
        {
            if (heldBall) Destroy(heldBall);
            FighterUtil.PlaySound("Play_Broly_EraserCannon_Fire", gameObject);
            if (!isAuthority) return;
            var aim = GetAimRay();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = BrolyContent.EraserCannonProjectile.For(gameObject),
                position = RightHandPosition,
                rotation = Util.QuaternionSafeLookRotation(aim.direction),
                owner = gameObject,
                damage = damageStat * DamageCoefficient,
                force = 1500f,
                crit = RollCrit(),
                speedOverride = ProjectileSpeed,
            });
        }

        public override void OnExit()
        {
            // Clears the ball if the state ends before Fire has removed it.
            if (heldBall) Destroy(heldBall);
            PlayAnim("Body", "Idle", 0.25f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
