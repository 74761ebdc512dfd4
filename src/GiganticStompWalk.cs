using EntityStates;
using FaintAnimeUtilities;
using RoR2;
using UnityEngine;

namespace BrolyMod
{
    /// The walk he is locked into while stamping. Every stamp is its own crater and its own hit, at the point the foot comes down.
    public class GiganticStompWalk : FighterSkillState
    {
        private const float Radius = 54f;
        /// Ground covered per stamp.
        private const float StepLength = 1.05f;
        private const float DrainPerSecond = 12f;
        private const float SprintMult = 1.3f;

        /// <summary>
        /// The two points in the walk cycle, as fractions of it, where a foot comes down.
        /// </summary>
        private readonly static float[] Slams = { 0.20652173f, 0.70652175f };

        private float pace = 1f;

        /// Length of one walk cycle at normal pace, in seconds.
        private float cycle;
        private float animSpeed;
        /// Walk cycles played so far.
        private float loops;
        private int stomps;

        /// How many stamps should have landed by now — one per slam point in every full cycle, plus those already passed in the current one.
        private int StompsDue()
        {
            int full = Mathf.FloorToInt(loops);
            float part = loops - full;
            int due = full * Slams.Length;
            foreach (var time in Slams) if (part >= time) due++;
            return due;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            cycle = GetAnimationLength("GiganticStomp_Walk", 1f, 3f, 1.5333333f);
            // The animator's own speedScale is read once, so pace multiplies it instead of
            // replacing it.
            animSpeed = Animator ? Animator.GetFloat("speedScale") : 1f;
            PlayAnim("Body", "GiganticStomp_Walk", 0.1f);
            FighterUtil.PlayVoice("Play_Broly_Stamp_Voice", gameObject, 0.5f);
            // Armoured while he walks.
            AddArmor(100f);
            StopMovement();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // A tap of sprint toggles the faster pace.
            if (isAuthority && inputBank.sprint.justPressed) characterBody.isSprinting = !characterBody.isSprinting;

            // Eased rather than switched.
            pace = Mathf.MoveTowards(pace, characterBody.isSprinting ? SprintMult : 1f, Time.fixedDeltaTime * 3f);
            if (Animator) Animator.SetFloat("speedScale", animSpeed * pace);
            // Sprinting speeds up the animation and the stamp schedule together, so the feet and
            // the hits stay matched.
            loops += Time.fixedDeltaTime * pace / cycle;

            // Every stamp that has come due happens, wherever the body is, so a burst of lag catches up rather than losing them.
            while (stomps < StompsDue())
            {
                var facing = characterDirection.forward;
                var side = Vector3.Cross(Vector3.up, facing);
                var point = transform.position + facing * (StepLength * 0.5f)
                    + side * (stomps % 2 == 0 ? 0.25f : -0.25f);
                var ground = GiganticStomp.StompEffects(gameObject, point, big: false);
                if (isAuthority) HitSphere(ground + Vector3.up, Radius * AreaMult, GiganticStomp.StompDamage, 1f,
                    Vector3.up * 600f, 1200f, DamageType.Generic, BrolyContent.MeleeHitEffect);
                stomps++;
            }
            if (!isAuthority) return;

            var forward = AimDirectionFlat;
            // Ground covered per second: the steps of one cycle, at the current pace.
            float speed = StepLength * Slams.Length / cycle * pace;
            FaceAim(0f);
            characterMotor.moveDirection = Vector3.zero;
            // Moved only by the walk itself, never rising.
            characterMotor.velocity = new Vector3(0f, Mathf.Min(characterMotor.velocity.y, 0f), 0f);
            // He moves through root motion, not velocity, which was cleared above.
            characterMotor.rootMotion += forward * (speed * Time.fixedDeltaTime);

            if (Energy) Energy.Add(-DrainPerSecond * CooldownScale * Time.fixedDeltaTime);
            var emptied = Energy && Energy.Current <= 0f;
            // The first stamp always lands; only after it do letting go or running out of energy
            // end the walk.
            if (stomps > 0 && (!IsSkillKeyDown() || emptied)) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
