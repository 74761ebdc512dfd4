/*
 * Adds a repelling pulse to the ki charge: on the authority, every 0.3s a damaging sphere hits
 * around his core, with radius and force growing with the current form step.
 */
using UnityEngine;
using FaintAnimeUtilities;
using UnityEngine.Networking;
using RoR2;

namespace BrolyMod
{
    public class BrolyKiCharge : KiChargeState
    {
        /// Repels whatever is close while he charges, pulsing every
        /// PulseInterval; radius and force grow with his form.
        public const float BaseKnockbackRadius = 5f, KnockbackRadiusPerForm = 1f;
        public const float BaseKnockbackForce = 1800f, KnockbackForcePerForm = 600f;
        private const float PulseInterval = 0.3f;
        private const float PulseDamage = 0.25f;

        protected override string VoiceSound => "Play_Broly_KiCharge_Voice";

        private float pulseTimer;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            pulseTimer -= Time.fixedDeltaTime;
            if (pulseTimer > 0f) return;
            // pulseTimer starts at 0, so the first pulse comes on the first authority step. Form
            // step 2 gives radius 7 and force 3000, with an upward push of 450.
            pulseTimer = PulseInterval;
            var form = Forms ? Forms.CurrentStep : 0;
            var radius = BaseKnockbackRadius + KnockbackRadiusPerForm * form;
            var force = BaseKnockbackForce + KnockbackForcePerForm * form;
            HitSphere(characterBody.corePosition, radius, PulseDamage, 0f,
                Vector3.up * (force * 0.15f), force);
        }
    }
}
