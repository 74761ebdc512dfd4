using EntityStates;
using FaintAnimeUtilities;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BrolyMod
{
    // The rage eruption: he stands still, the rage is released partway in, and
    // nothing short of death interrupts it.
    public class RageActivateState : FighterSkillState
    {
        // Three of it, by situation:
        //   0: the quick eruption -- no cinematic.
        //   1: he's been standing still a while (see PickVariant): the longer
        //      Still animation with a cinematic camera.
        //   2: the very first time: the full cinematic, invincible throughout.
        public int variant;

        /// <summary>
        /// The animation, duration, release and eyes tables are all indexed by variant; keep them
        /// the same length.
        /// </summary>
        private static readonly string[] Animations = { "Rage_Activate", "Rage_Activate_Still", "Rage_FirstTime" };
        // How long each variant holds him.
        private static readonly float[] Durations = { 0.6f, 1.85f, 3.1f };
        // Release is when the burst and the rage hit.
        private static readonly float[] ReleaseTimes = { 0f, 1.6f, 3f };

        // When the eyes light up -- at once for variant 0.
        private static readonly float[] EyesOnTimes = { 0f, 0.9f, 1.7f };
        // How long the eyes flash white when they turn on in the cinematics.
        private static readonly float[] EyeFlashTimes = { 0f, 0.55f, 1.1f };

        public bool quiet;
        private bool eyesFlashed;
        private bool released;
        private FighterCinematicCamera cinematicCamera;

        /// <summary>
        /// The variant is clamped on every read, so a bad value from the network plays as variant 0
        /// or 2 instead of throwing.
        /// </summary>
        public bool EyesOn { get { return fixedAge >= EyesOnTimes[Mathf.Clamp(variant, 0, EyesOnTimes.Length - 1)]; } }

        private float Duration { get { return Durations[Mathf.Clamp(variant, 0, Durations.Length - 1)]; } }

        // No full cutscenes: always the quick one. Otherwise the first time gets the
        // full cinematic, and standing still long enough gets the Still animation.
        public static int PickVariant(CharacterBody body)
        {
            if (!FighterCinematicCamera.FullCutscenesAllowed) return 0;
            if (FighterRunMemory.FirstTime(body, "Rage")) return 2;
            FormController forms = body ? body.GetComponent<FormController>() : null;
            return forms && forms.StillTime >= 2f ? 1 : 0;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // OnDeserialize must read these fields in the same order and types they are written
            // here.
            writer.Write(variant);
            writer.Write(quiet);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            variant = reader.ReadInt32();
            quiet = reader.ReadBoolean();
        }

        public override void OnEnter()
        {
            base.OnEnter();

            if (isAuthority)
            {
                DisableGravity();
                StopMovement();
            }

            if (Animator)
            {
                Animator.SetFloat("speedScale", 1f);
            }
            PlayAnim("Body", Animations[Mathf.Clamp(variant, 0, Animations.Length - 1)]);

            if (variant > 0)
            {
                // The buff runs 0.2 seconds past the state so the invincibility doesn't end a
                // moment before he can move.
                if (variant == 2 && NetworkServer.active)
                    characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, Duration + 0.2f);
                // The rumble lasts until the release time and then the release shake takes over.
                FighterUtil.ShakeOwnCamera(characterBody, 0.25f, ReleaseTimes[variant], 120f, 150f);
                FighterCinematic def = variant == 2
                    ? BrolyCinematics.RageFirstTime
                    : BrolyCinematics.RageStill;
                cinematicCamera = FighterCinematicCamera.Play(characterBody, def,
                    (characterDirection ? characterDirection.forward : transform.forward));
            }
        }

        // The eruption itself: voice, burst, shake -- and the server turns the rage on.
        private void Release()
        {
            released = true;
            if (!quiet)
            {
                FighterUtil.PlayVoice("Play_Broly_Rage_Voice", gameObject);
            }
            FighterUtil.PlaySound("Play_Broly_Rage_Start", gameObject);
            // In the primal form this red burst is skipped.
            if (!BrolyKi.IsPrimal(gameObject))  // the flash carries the gold -- see BrolyKi
                FighterUtil.SpawnLocal(BrolyAssets.Prefab("RageBurst"), transform.position, Quaternion.identity, duration: 3f);
            if (!quiet)  // cutscenes own the camera
                FighterUtil.ShakeOwnCamera(characterBody, variant == 2 ? 1.2f : 0.5f, 0.6f, 120f, 150f);

            if (NetworkServer.active)
            {
                BrolyRageController rage = GetComponent<BrolyRageController>();
                if (rage)
                {
                    rage.ServerActivate();
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Variant 0 releases at 0, so it goes off on the first tick.
            if (!released && fixedAge >= ReleaseTimes[Mathf.Clamp(variant, 0, ReleaseTimes.Length - 1)])
            {
                Release();
            }

            if (!eyesFlashed && variant > 0 && EyesOn)
            {
                eyesFlashed = true;

                BrolyRageController rage = GetComponent<BrolyRageController>();
                if (rage)
                {
                    rage.FlashEyes(EyeFlashTimes[Mathf.Clamp(variant, 0, EyeFlashTimes.Length - 1)]);
                }
            }

            if (!isAuthority) return;

            // Held still every tick on the authority; gravity is off, so he hangs in the air when
            // he erupts mid-jump.
            characterMotor.velocity = Vector3.zero;

            if (fixedAge >= Duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (!released)
            {
                Release();
            }
            if (cinematicCamera) cinematicCamera.Stop(0.6f);
            PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only death outranks this, so no skill or stun can cut the eruption.
            return InterruptPriority.Death;
        }
    }
}
