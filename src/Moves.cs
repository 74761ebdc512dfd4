/*
 * Holds three of the fighter's moves. SavageCombo only supplies a five-swing table and tuning
 * values to the shared melee combo base. GiganticRoar runs a wind-up and then a timed series of
 * area pulses, granting rage on the server. GiganticMeteor grows two ki balls at the palms on
 * every peer and throws the left one ahead to float. On the authority it then fires the right one
 * as a projectile timed to arrive where the floater is. Update moves the visuals; FixedUpdate
 * drives the releases, sounds and the projectile.
 */
using EntityStates;
using FaintAnimeUtilities;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace BrolyMod
{
    // Savage Fury: a five-swing punch combo ending in a heavy finisher.
    public class SavageCombo : MeleeComboState
    {
        /// <summary>
        /// Per-swing tuning. The fourth swing adds a 2200 upward force. The fifth is the heaviest
        /// (coefficient 6.5, radius 5), with a −800 downward force and a 0.35 comboWindow.
        /// </summary>
        private static readonly MeleeSwing[] swings =
        {
            new MeleeSwing { animationState = "Combo_1", animationClip = "Combo_1", hitTimes = new[] { 0.25f }, formHitTimes = new[] { 0.32f }, damageCoefficient = 3f, radius = 3.6f, forwardOffset = 1.2f, pushForce = 800f, hitPause = 0.07f,
                voiceSound = "Play_Broly_Combo_Voice_1|Play_Broly_Combo_Voice_2|Play_Broly_Combo_Voice_3|Play_Broly_Combo_Voice_4" },
            new MeleeSwing { animationState = "Combo_2", animationClip = "Combo_2", hitTimes = new[] { 0.24f }, formHitTimes = new[] { 0.33f }, damageCoefficient = 3f, radius = 3.6f, forwardOffset = 1.2f, pushForce = 900f, hitPause = 0.07f,
                voiceSound = "Play_Broly_Combo_Voice_1|Play_Broly_Combo_Voice_2|Play_Broly_Combo_Voice_3|Play_Broly_Combo_Voice_4" },
            new MeleeSwing { animationState = "Combo_3", animationClip = "Combo_3", hitTimes = new[] { 0.17f }, formHitTimes = new[] { 0.32f }, damageCoefficient = 4.4f, radius = 3.4f, forwardOffset = 1f, pushForce = 400f, hitPause = 0.06f },
            new MeleeSwing { animationState = "Combo_4", animationClip = "Combo_4", hitTimes = new[] { 0.26f }, formHitTimes = new[] { 0.26f }, damageCoefficient = 4f,   radius = 4f, forwardOffset = 1.2f, pushForce = 300f, upForce = 2200f, hitPause = 0.09f, shakeOnHit = 0.25f,
                voiceSound = "Play_Broly_Combo_Voice_1|Play_Broly_Combo_Voice_2|Play_Broly_Combo_Voice_3|Play_Broly_Combo_Voice_4" },
            new MeleeSwing {
                animationState = "Combo_5", animationClip = "Combo_5",
                hitTimes = new[] { 0.26f }, formHitTimes = new[] { 0.28f }, damageCoefficient = 6.5f, radius = 5f, forwardOffset = 1.5f,
                pushForce = 1500f, upForce = -800f, hitPause = 0.12f, shakeOnHit = 0.45f, comboWindow = 0.35f,
                voiceSound = "Play_Broly_Combo_Voice_1|Play_Broly_Combo_Voice_2|Play_Broly_Combo_Voice_3|Play_Broly_Combo_Voice_4"
            }
        };

        public const float BaseSpeed = 1f;          // normal form
        public const float LegendarySpeed = 1.07f;

        protected override MeleeSwing[] Swings => swings;
        // Normal form plays its clips at normal speed; the Legendary form's clips run 7% faster.
        protected override float AnimationSpeedMult => FormVersion("Body", "Combo_1") == "Combo_1" ? BaseSpeed : LegendarySpeed;
        protected override float ArmorWhileSwinging => 90f;
        protected override float EnergyGainPerHit => 0.08f;
        protected override float LungeSpeedGrounded => 24f;
        protected override float LungeSpeedAir => 12f;
        protected override float VoiceChance => 0.165f;
        protected override float VoiceCooldown => 4f;
    }

    public class GiganticRoar : FighterSkillState
    {
        public const float EnergyCost = 50f;
        public const float DamageCoefficient = 12f;
        public const float Radius = 25f;
        public const float RoarLength = 3.5f; // VO clip length
        private const float ClipStart = 0.9f; // skip the clip's crouch-up
        private const float WindUp = 0.7f; // first pulse
        private const float PulseInterval = 0.35f;
        /// <summary>
        /// Pulse k fires at 0.7 + 0.35·k seconds, so the tenth pulse (k = 9) lands at 3.85 s,
        /// before the 4.2 s Duration ends the state.
        /// </summary>
        private const int Pulses = 10;
        private const float Duration = 4.2f;
        // rage granted to the BrolyRageController per roar
        private const float RageGain = 20f;

        /// <summary>
        /// Guards the one-time roar, which triggers on the same tick as the first pulse.
        /// </summary>
        private bool roared;
        private int pulsesDone;

        public override void OnEnter()
        {
            base.OnEnter();
            // Starts the gesture 0.9 into its clip while the body layer idles.
            PlayAnimFrom("Gesture", "GiganticRoar_Move", ClipStart, 0.15f);
            PlayAnim("Body", "Idle", 0.15f);
            FighterUtil.Shake(transform.position, 0.25f, WindUp, 120f, 150f);
            AddArmor(100f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!roared && fixedAge >= WindUp)
            {
                roared = true;
                Roar();
            }
            // one ring and one area hit per pulse; the first pulse launches hardest
            while (pulsesDone < Pulses && fixedAge >= WindUp + pulsesDone * PulseInterval)
            {
                // The surrounding while catches up: if one tick spans several pulse times, every
                // missed pulse fires now, in order.
                bool first = pulsesDone == 0;
                FighterUtil.SpawnLocal(BrolyKi.Fx("GiganticRoarEffect", gameObject), transform.position, Quaternion.identity, 3f);
                // Only the authority deals the hit: a sphere of radius 25 times AreaMult at the
                // core. The first pulse applies an 800 upward force and 4000; later pulses apply
                // none and 300.
                if (isAuthority) HitSphere(characterBody.corePosition, Radius * AreaMult, 1.2f, 0.25f,
                    first ? Vector3.up * 800f : Vector3.zero, first ? 4000f : 300f, DamageType.Stun1s, null);
                pulsesDone++;
            }

            // Pulses and the roar run on every peer; only their hits, movement and the state change
            // are authority-only.
            if (!isAuthority) return;
            ProcessMovement();
            if (fixedAge >= Duration) outer.SetNextStateToMain();
        }

        private void Roar()
        {
            FighterUtil.PlayVoice("Play_Broly_Roar", gameObject);
            FighterUtil.Shake(transform.position, 0.8f, 1.2f, 50f, 200f);
            // Rage is granted only on the server, once per roar, and only if a BrolyRageController
            // is present.
            if (NetworkServer.active)
            {
                var rage = GetComponent<BrolyRageController>();
                if (rage) rage.ServerGainRage(RageGain);
            }
        }

        public override void OnExit()
        {
            PlayAnim("Gesture", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        /// <summary>
        /// Only Death-level interrupts end the roar early.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // Gigantic Meteor: a ki ball grows at each palm; the left one is thrown ahead to float,
    // then the right one is fired as a projectile that meets it there.
    public class GiganticMeteor : FighterSkillState
    {
        public const float EnergyCost = 90f;
        public const float DamageCoefficient = 30f;
        public const float BlastRadius = 18f;

        // phase timings, in 60 fps frames
        private const float F = 1f / 60f;
        /// <summary>
        /// At 60 frames per second the opener appears at about 0.43 s, reaches full size at 1.0 s
        /// and is released at about 2.12 s. The meteor appears at 3.33 s, is full at 4.0 s and
        /// fires at 4.9 s, and the state ends at about 6.17 s.
        /// </summary>
        private const float OpenerAppear = 26 * F, OpenerFull = 60 * F;
        private const float OpenerRelease = 127 * F;
        private const float MeteorAppear = 200 * F, MeteorFull = 240 * F;
        private const float MeteorRelease = 294 * F;
        private const float Duration = 370 * F;

        // the opener flies along the aim this far (stopping short of walls) and floats there
        private const float FloatDistance = 25f;
        private const float FloatTime = 1.2f;
        // speed of the fired meteor
        private const float ProjectileSpeed = 45f;

        private GameObject opener;
        private GameObject meteor;
        private bool openerThrown;
        private bool meteorThrown;
        private Vector3 floatStart, floatEnd;
        private float meetTime;
        private uint chargeSound;

        // a point past the hand, pushed out along the forearm
        private Vector3 Palm(bool left, float offset)
        {
            // Extends the lower-arm-to-hand direction past the hand by offset; if the two bone
            // positions coincide, the body's forward is used instead.
            var hand = left ? LeftHandPosition : RightHandPosition;
            var toHand = hand - BonePosition(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            return hand + (toHand.sqrMagnitude > 0.0001f ? toHand.normalized : transform.forward) * offset;
        }

        private Vector3 OpenerPosition => Palm(true, 0.45f);
        private Vector3 MeteorPosition => Palm(false, 0.45f);

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnim("Body", "GiganticMeteor", 0.1f);
            // Both balls are local visuals, spawned on every peer at zero scale.
            opener = SpawnBall("BlasterMeteorGhost", OpenerPosition);
            meteor = SpawnBall("GiganticMeteorGhost", MeteorPosition);
            AddArmor(100f);
            if (isAuthority) { DisableGravity(); StopMovement(); }
        }

        private GameObject SpawnBall(string name, Vector3 position)
        {
            var ball = FighterUtil.SpawnLocal(BrolyKi.Fx(name, gameObject), position, Quaternion.identity);
            if (ball) ball.transform.localScale = Vector3.zero; // Update() grows it
            return ball;
        }

        // Balls ride the palms and grow in until released; the thrown opener eases out to its
        // float point.
        public override void Update()
        {
            base.Update();
            if (!openerThrown) Hold(opener, OpenerPosition, OpenerAppear, OpenerFull);
            else if (opener)
            {
                // thrown: ease out toward the float point, gone once the meteor reaches it
                float t = Mathf.Clamp01((age - OpenerRelease) / FloatTime);
                // Ease-out cubic: halfway through the float time (t = 0.5) the opener is 1 − 0.125
                // = 87.5% of the way to its float point.
                float eased = 1f - (1f - t) * (1f - t) * (1f - t);
                opener.transform.position = Vector3.Lerp(floatStart, floatEnd, eased);
                // meetTime is set at meteor release from the projectile's flight time, so the
                // floater disappears as the projectile arrives.
                if (meteorThrown && age >= meetTime) Destroy(opener);
            }
            Hold(meteor, MeteorPosition, MeteorAppear, MeteorFull);
        }

        private void Hold(GameObject ball, Vector3 position, float appear, float full)
        {
            if (!ball) return;
            ball.transform.position = position;
            // InverseLerp clamps to 0..1, so the scale stays 0 before appear and 1 after full. For
            // example, the opener at 0.72 s is halfway, and SmoothStep gives a scale of 0.5.
            ball.transform.localScale = Vector3.one * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(appear, full, age));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // meteor charge sound, from its appearance until it is thrown
            if (!meteorThrown && chargeSound == 0 && fixedAge >= MeteorAppear)
                chargeSound = FighterUtil.PlaySound("Play_Broly_Meteor_Charge", gameObject);

            if (!openerThrown && fixedAge >= OpenerRelease)
            {
                openerThrown = true;
                floatStart = OpenerPosition;
                var dir = AimDirection;
                // Stops 1.5 short of any wall within 25 and never goes negative: a wall 10 away
                // gives a float distance of 8.5.
                float dist = Physics.Raycast(floatStart, dir, out var wall, FloatDistance, LayerIndex.world.mask)
                    ? Mathf.Max(0f, wall.distance - 1.5f) : FloatDistance;
                floatEnd = floatStart + dir * dist;
                FighterUtil.PlaySound("Play_Broly_BlasterMeteor_Fire", gameObject);
            }
            if (!meteorThrown && fixedAge >= MeteorRelease)
            {
                meteorThrown = true;
                // the meteor is fired at the floating opener and timed to reach it
                var start = MeteorPosition;
                // Aims at the opener's current position, which may still be easing, or at floatEnd
                // if the opener is gone.
                var target = opener ? opener.transform.position : floatEnd;
                // Flight time is distance over 45, floored at 0.05: 25 units gives about 0.56 s,
                // which also becomes the projectile's fuse.
                float flyTime = Mathf.Max(0.05f, Vector3.Distance(start, target) / ProjectileSpeed);
                meetTime = age + flyTime;
                if (meteor) Destroy(meteor);
                FighterUtil.StopSound(ref chargeSound);
                FighterUtil.PlaySound("Play_Broly_Meteor_Throw", gameObject);
                FighterUtil.PlayVoice("Play_Broly_Roar", gameObject, 0.5f);
                FighterUtil.Shake(transform.position, 0.6f, 0.6f, 50f, 100f);
                // Visuals, sounds and shake run on every peer; only the authority fires the
                // projectile.
                if (isAuthority)
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                    {
                        projectilePrefab = BrolyContent.GiganticMeteorProjectile.For(gameObject),
                        position = start,
                        rotation = Util.QuaternionSafeLookRotation(target - start),
                        fuseOverride = flyTime,
                        owner = gameObject,
                        damage = damageStat * DamageCoefficient,
                        force = 6000f,
                        crit = RollCrit(),
                        speedOverride = ProjectileSpeed
                    });
            }

            if (!isAuthority) return;
            // The caster stays rooted and keeps turning toward the aim for the whole cast.
            characterMotor.velocity = Vector3.zero;
            FaceAim(1f);
            if (fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Stops the charge sound if the state ends before the meteor is released.
            FighterUtil.StopSound(ref chargeSound);
            // if cast is cut short before release the overlays shouldn't survive the state
            if (opener) Destroy(opener);
            if (meteor) Destroy(meteor);
            PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
