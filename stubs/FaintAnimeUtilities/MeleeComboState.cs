// Stand-in for the helper library FaintAnimeUtilities (small working replacement): MeleeComboState and
// MeleeSwing, a held melee combo that plays its swings in turn.
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace FaintAnimeUtilities
{
    // One swing of a combo. Times are seconds into the swing at speed 1.
    public class MeleeSwing
    {
        public string animationState, animationClip, voiceSound;
        public float[] hitTimes, formHitTimes;
        public float damageCoefficient, radius, forwardOffset, pushForce, upForce, hitPause, shakeOnHit, comboWindow;
    }

    // Plays Swings in turn while the key is held (wrapping after the last). Each swing lunges along the
    // aim (speed fading to zero at its first hit; none when an enemy is already close), hits at its hit times, pauses and shakes on a hit,
    // and after its last hit + comboWindow starts the next swing if the key is still held, else ends.
    public class MeleeComboState : FighterSkillState
    {
        protected virtual MeleeSwing[] Swings => new MeleeSwing[0];
        protected virtual float AnimationSpeedMult => 1f;
        protected virtual float ArmorWhileSwinging => 0f;
        // Fraction of max Ki gained per enemy hit.
        protected virtual float EnergyGainPerHit => 0f;
        protected virtual float LungeSpeedGrounded => 0f;
        protected virtual float LungeSpeedAir => 0f;
        protected virtual float VoiceChance => 0f;
        protected virtual float VoiceCooldown => 0f;

        // Next time (Time.time) each fighter may speak again; kept across combo presses.
        private static readonly Dictionary<GameObject, float> voiceReadyAt = new Dictionary<GameObject, float>();

        private MeleeSwing swing;
        private int index, nextHit;
        private float swingTime, pause, lungeSpeed;
        private float[] times;
        private Vector3 lungeDir;

        // The form's version of an animation: the name plus the current form's animationSuffix.
        protected string FormVersion(string layer, string animation)
        {
            var form = Forms ? Forms.CurrentForm : null;
            var suffix = form?.animationSuffix;
            return string.IsNullOrEmpty(suffix) ? animation : animation + suffix;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            allowHover = true;
            AddArmor(ArmorWhileSwinging);
            var swings = Swings;
            if (swings == null || swings.Length == 0)
            {
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            StartSwing(0);
        }

        private void StartSwing(int i)
        {
            var swings = Swings;
            index = i % swings.Length;
            swing = swings[index];
            swingTime = 0f;
            nextHit = 0;
            pause = 0f;
            var form = Forms ? Forms.CurrentForm : null;
            bool formAnim = form != null && !string.IsNullOrEmpty(form.animationSuffix);
            times = formAnim && swing.formHitTimes != null && swing.formHitTimes.Length > 0 ? swing.formHitTimes
                : swing.hitTimes ?? new float[0];

            PlayAnim("Body", FormVersion("Body", swing.animationState), 0.05f);
            FighterUtil.PlaySound(Audio?.meleeSwing, gameObject);
            TryVoice(swing.voiceSound);

            lungeDir = AimDirectionFlat;
            FaceAim();
            lungeSpeed = characterMotor && characterMotor.isGrounded ? LungeSpeedGrounded : LungeSpeedAir;
            // No lunge when an enemy is already well inside the swing's reach.
            if (FindEnemies(new[] { HitCenter() }, swing.radius * 0.5f).Count > 0) lungeSpeed = 0f;

            var fx = Survivor?.MeleeSwingEffect;
            if (fx) FighterUtil.SpawnLocal(fx, HitCenter(), Quaternion.LookRotation(lungeDir), 1f, transform);
        }

        private void TryVoice(string sound)
        {
            if (string.IsNullOrEmpty(sound) || VoiceChance <= 0f) return;
            voiceReadyAt.TryGetValue(gameObject, out var readyAt);
            if (Time.time < readyAt || Random.value >= VoiceChance) return;
            FighterUtil.PlayVoice(sound, gameObject);
            voiceReadyAt[gameObject] = Time.time + VoiceCooldown;
        }

        private Vector3 HitCenter()
        {
            var core = characterBody ? characterBody.corePosition : transform.position;
            return core + lungeDir * swing.forwardOffset;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || swing == null) return;
            float dt = Time.fixedDeltaTime;
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;

            if (pause > 0f)
            {
                pause -= dt;
                if (characterMotor) characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
                return;
            }

            swingTime += dt * Mathf.Max(0.1f, attackSpeedStat * AnimationSpeedMult);

            float firstHit = times.Length > 0 ? times[0] : 0f;
            float lunge = firstHit > 0f ? lungeSpeed * (1f - Mathf.Clamp01(swingTime / firstHit)) : 0f;
            if (characterMotor)
                characterMotor.velocity = new Vector3(lungeDir.x * lunge, characterMotor.velocity.y, lungeDir.z * lunge);

            while (nextHit < times.Length && swingTime >= times[nextHit])
            {
                nextHit++;
                Hit();
            }
            if (pause > 0f) return;

            if (nextHit >= times.Length && TryUseSkillsFromInput(false, true, true, true)) return;

            float end = (times.Length > 0 ? times[times.Length - 1] : 0f) + swing.comboWindow;
            if (swingTime < end) return;
            if (IsSkillKeyDown()) StartSwing(index + 1);
            else outer.SetNextStateToMain();
        }

        private void Hit()
        {
            var survivor = Survivor;
            int hits = HitSphere(HitCenter(), swing.radius, swing.damageCoefficient, 1f, Vector3.up * swing.upForce,
                swing.pushForce, DamageType.Generic, survivor?.MeleeHitEffect);
            if (hits <= 0) return;
            if (Energy && EnergyGainPerHit > 0f) Energy.Add(EnergyGainPerHit * Energy.Max * hits);
            FighterUtil.PlaySound(Audio?.meleeHit, gameObject);
            pause = swing.hitPause;
            if (swing.shakeOnHit > 0f) FighterUtil.Shake(transform.position, swing.shakeOnHit, 0.2f, 40f, 60f);
        }

        // The swing can't be cut before its hits land; in its recovery any skill may follow.
        public override InterruptPriority GetMinimumInterruptPriority()
            => times != null && nextHit < times.Length ? InterruptPriority.Skill : InterruptPriority.Any;
    }
}
