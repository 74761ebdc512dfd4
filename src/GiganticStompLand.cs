using EntityStates;
using FaintAnimeUtilities;
using RoR2;
using UnityEngine;

namespace BrolyMod
{
    public class GiganticStompLand : FighterSkillState
    {
        private const float Radius = 81f;
        private const float GetUpTime = 0.45f;
        private const float Duration = 0.7f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnim("Body", "GiganticStomp_Land", 0.03f);
            // Armoured through the landing.
            AddArmor(100f);
            var point = GiganticStomp.StompEffects(gameObject, transform.position, big: true);
            // Centred 1 unit above the ground point, so the sphere is not cut through the floor.
            // Only the authority deals the hit; the effects play on every client.
            if (isAuthority) HitSphere(point + Vector3.up, Radius * AreaMult, GiganticStomp.LandDamage, 1f,
                Vector3.down * 2000f, 1500f, DamageType.Generic, BrolyContent.MeleeHitEffect);
            if (isAuthority) StopMovement();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // Horizontal motion is cleared, and only downward vertical speed is kept.
            characterMotor.velocity = new Vector3(0f, Mathf.Min(characterMotor.velocity.y, 0f), 0f);
            // From GetUpTime on, holding the key goes straight into the walk; otherwise the state
            // returns to main at Duration.
            if (fixedAge >= GetUpTime && IsSkillKeyDown()) outer.SetNextState(new GiganticStompWalk());
            else if (fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
