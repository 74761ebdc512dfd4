/*
 * Drives him straight down at 60 units a second on the authority, with 100 armour, then switches
 * to the landing state once grounded or after 3s.
 */
using EntityStates;
using FaintAnimeUtilities;
using UnityEngine;

namespace BrolyMod
{
    public class GiganticStompDive : FighterSkillState
    {
        private const float Speed = 60f;
        private const float MaxTime = 3f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnim("Body", "GiganticStomp_Dive", 0.1f);
            FighterUtil.PlayVoice("Play_Broly_Stamp_Voice", gameObject);
            // Armoured on the way down.
            AddArmor(100f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            characterMotor.velocity = Vector3.down * Speed;
            // Grounding is ignored for the first 0.05s; the 3s cap lands him anyway after at most
            // about 180 units of fall.
            if ((fixedAge > 0.05f && characterMotor.isGrounded) || fixedAge >= MaxTime)
                outer.SetNextState(new GiganticStompLand());
        }

        /// The drop is committed to; nothing knocks him out of it before he lands.
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
