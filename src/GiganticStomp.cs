using System;
using UnityEngine;
using EntityStates;
using FaintAnimeUtilities;
using RoR2;

namespace BrolyMod
{
    public class GiganticStomp : FighterSkillState
    {
        public const float EnergyCost = 60f;
        public const float StompDamage = 12f;
        public const float LandDamage = 24f;

        public override void OnEnter()
        {
            base.OnEnter();

            // On the ground he goes straight into the stamping walk; in the air he dives first.
            if (!isAuthority) return;
            // Only the authority chooses the next state, so this state itself lasts no more than
            // one tick.
            if (characterMotor.isGrounded)
                outer.SetNextState(new GiganticStompWalk());
            else
                outer.SetNextState(new GiganticStompDive());
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        /// The crater, burst, sound and shake a stamp makes wherever it lands — and the ground point it landed on comes back, for the hit that follows. Shared by the landing and the grounded walk.
        public static Vector3 StompEffects(GameObject broly, Vector3 point, bool big)
        {
            // Ground is looked for starting 1 unit above the point, so a point sitting on the
            // surface is still found.
            FighterCrater.FindGround(point + Vector3.up, out var basePos, out var groundPos);
            FighterCrater.SpawnLocal(basePos, groundPos, big ? 40.5f : 22.5f, BrolyContent.Crater);

            // His own burst, set down where it hit, with its smaller parts kept small.
            var boom = FighterUtil.SpawnLocal(BrolyKi.Fx("GiganticRageSlamImpact", broly), basePos,
                Quaternion.identity, 2f);
            if (boom)
            {
                // The burst is scaled up 9 times. The children named in SmallBlastParts are set to
                // 0.5, so they end up at 4.5 rather than 9.
                boom.transform.localScale = Vector3.one * 9f;
                foreach (Transform child in boom.transform)
                    if (Array.IndexOf(SmallBlastParts, child.name) >= 0)
                        child.localScale = Vector3.one * 0.5f;
            }

            FighterUtil.PlaySound(big ? "Play_Broly_Stamp_Final" : "Play_Broly_Stamp", broly);
            FighterUtil.Shake(basePos, big ? 2.5f : 1.2f, big ? 0.4f : 0.3f, 30f, 100f);
            return basePos;
        }

        private static readonly string[] SmallBlastParts = { "dust", "rocks", "flare", "sparks" };
    }
}
