/*
 * A grab skill built as a chain of entity states: lunge, leap, dive, ground impact, three slams
 * with an optional energy-paid loop, and a finisher. The GiganticRage helpers move the victim on
 * the server, pick the grab target and shape the leap height. GiganticRageStateBase passes the
 * target, ground anchor and camera height from state to state through Next, and networks the
 * target. On entry each state turns on fall-damage immunity and a camera hold, and undoes both on
 * exit. In every held state the server eases the victim onto the right hand while the authority
 * drives movement and transitions, returning to the main state once the target is no longer alive.
 */
using BepInEx;
using FaintAnimeUtilities;
using EntityStates;
using EntityStates.Interactables.MSObelisk;
using KinematicCharacterController;
using RoR2;
using RoR2.Achievements;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;

namespace BrolyMod
{
    public static class GiganticRage
    {
        public const float EnergyCost = 20f;

        // Energy per extra slam; looping the chain back costs twice this.
        public const float EnergyPerExtraSlam = 4f;

        public const float Cooldown = 6f;
        public const float StunDuration = 2f;
        public const float LeapHeight = 2.7f;
        public const float SlamDamage = 2.5f;
        public const float FinisherDamage = 7f;

        /// <summary>
        /// Server only: snaps a carryable victim to a point and zeroes its velocity, using its
        /// character motor if it has one, otherwise its rigidbody.
        /// </summary>
        public static void ServerHoldVictim(GameObject victim, Vector3 position)
        {
            if (!NetworkServer.active || !victim) return;

            CharacterBody body = victim.GetComponent<CharacterBody>();
            if (!CanBeCarried(body)) return;

            if (body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.zero;
                // The true argument teleports without interpolation, so the victim does not
                // visibly slide between hold points.
                body.characterMotor.Motor.SetPosition(position, true);
            }
            else if (body.rigidbody)
            {
                body.rigidbody.velocity = Vector3.zero;
                body.rigidbody.position = position;
            }
        }

        /// <summary>
        /// Server only; bodies that cannot be carried are silently skipped.
        /// </summary>
        public static void ServerLaunchVictim(GameObject victim, Vector3 velocity)
        {
            if (!NetworkServer.active || !victim) return;

            CharacterBody body = victim.GetComponent<CharacterBody>();
            if (!CanBeCarried(body)) return;

            if (body.characterMotor)
            {
                // Unground for 0.1 s first so the motor does not snap back to the floor and cancel
                // an upward launch.
                body.characterMotor.Motor.ForceUnground(0.1f);
                body.characterMotor.velocity = velocity;
            }
            else if (body.rigidbody)
            {
                body.rigidbody.velocity = velocity;
            }
        }

        /// <summary>
        /// Returns the first qualifying body in OverlapSphere's order, not the nearest; the
        /// grabber, its team and dead bodies are skipped, and null means nothing was found.
        /// </summary>
        public static GameObject FindGrabTarget(GameObject grabber, TeamIndex team, Vector3 center, float radius)
        {
            foreach (Collider c in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask))
            {
                HurtBox hb = c.GetComponent<HurtBox>();
                if (!hb || !hb.healthComponent || hb.healthComponent.gameObject == grabber) continue;
                if (hb.teamIndex == team) continue;
                if (!hb.healthComponent.alive) continue;

                return hb.healthComponent.gameObject;
            }

            return null;
        }

        /// <summary>
        /// Requires a living body that has a motor or a rigidbody; the hold and launch helpers do
        /// nothing to anything else.
        /// </summary>
        public static bool CanBeCarried(CharacterBody body)
        {
            return body && body.healthComponent && body.healthComponent.alive
                   && (body.characterMotor || body.rigidbody);
        }

        // Grabbing a sleeping enemy yanks them around while their AI stays asleep; re-arm the
        // AI after the drag so it reacts like something just hit it.
        public static void ServerWakeAI(GameObject victim)
        {
            if (!NetworkServer.active || !victim) return;

            CharacterBody body = victim.GetComponent<CharacterBody>();
            if (!body || !body.master || !body.healthComponent || !body.healthComponent.alive) return;

            // Every BaseAI on the master drops its current enemy, acquires the nearest one,
            // discards its path and resets its state machine to main.
            foreach (RoR2.CharacterAI.BaseAI ai in body.master.GetComponents<RoR2.CharacterAI.BaseAI>())
            {
                if (!ai) continue;

                ai.currentEnemy.Reset();
                ai.ForceAcquireNearestEnemyIfNoCurrentEnemy();
                ai.broadNavigationAgent.InvalidatePath();

                EntityStateMachine esm = ai.GetComponent<EntityStateMachine>();
                if (esm) esm.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Unlike CanBeCarried, this needs no motor or rigidbody, so the chain keeps running on a
        /// living target that the hold simply cannot move.
        /// </summary>
        public static bool IsValidTarget(GameObject victim)
        {
            if (!victim) return false;

            CharacterBody body = victim.GetComponent<CharacterBody>();
            return body && body.healthComponent && body.healthComponent.alive;
        }

        /// <summary>
        /// WriteTarget and ReadTarget must stay paired. Each state writes the target right after
        /// the base data, so any subclass fields are serialized after it.
        /// </summary>
        public static void WriteTarget(NetworkWriter writer, GameObject target)
        {
            writer.Write(target);
        }

        public static GameObject ReadTarget(NetworkReader reader)
        {
            return reader.ReadGameObject();
        }

        /// <summary>
        /// Ease-out rise from 0 to 1 over the first 0.65 s, then a drop to 0.8 over 0.07 s, held at
        /// 0.8 after. For example, t = 0.325 gives r = 0.5 and 0.75, and t = 0.72 (the end of the
        /// leap) gives 0.8.
        /// </summary>
        public static float LeapCurve(float t)
        {
            if (t < 0.65f)
            {
                float r = t / 0.65f;
                return 1f - (1f - r) * (1f - r);
            }

            return Mathf.Lerp(1f, 0.8f, Mathf.Clamp01((t - 0.65f) / 0.07f));
        }
    }

    public abstract class GiganticRageStateBase : FighterSkillState
    {
        public GameObject target;
        public Vector3 anchor;
        public bool hasAnchor;

        /// <summary>Ground level for the camera lock.</summary>
        public float cameraGroundY;

        // True while a state still holds its target.
        protected virtual bool HoldingTarget => true;

        /// <summary>
        /// True only when this state turned the flag on itself, so OnExit never clears a fall
        /// immunity the body already had.
        /// </summary>
        private bool addedNoFallDamage;

        public override void OnEnter()
        {
            base.OnEnter();

            if (base.characterBody && (base.characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == CharacterBody.BodyFlags.None)
            {
                base.characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                addedNoFallDamage = true;
            }

            // The camera is held only on the authority, at cameraGroundY as passed in from the
            // previous state.
            if (base.isAuthority && base.ModelController && HoldsCamera)
                base.ModelController.HoldCameraHeight(cameraGroundY);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Keep the target marked as held.
            if (HoldingTarget) BrolyHeldVictim.Hold(target);
        }

        // Puts the target at the right hand, eased in from where it was grabbed; on the ground
        // it is kept from sinking below the floor.
        protected void HoldInHand(bool onGround)
        {
            // Runs only on the server, before the authority checks in each state's FixedUpdate.
            if (!NetworkServer.active || !target) return;

            Vector3 hand = base.RightHandPosition;
            Vector3 arm = hand - base.RightShoulderPosition;
            // The arm direction runs from shoulder to hand, falling back to straight down when the
            // two nearly coincide; while grabBlend is below 1, the point is lerped from where the
            // victim was grabbed.
            Vector3 point = GiganticThrow.SwingPoint(target, hand, arm.sqrMagnitude > 0.0001f ? arm.normalized : Vector3.down);
            if (grabBlend < 1f) point = Vector3.Lerp(grabFrom, point, grabBlend);

            CharacterBody body = target.GetComponent<CharacterBody>();
            if (onGround && body)
            {
                // footOffset is how far the victim's feet sit from its transform, so the clamp
                // keeps its feet no lower than the grabber's feet.
                float footOffset = body.footPosition.y - target.transform.position.y;
                point.y = Mathf.Max(point.y, base.characterBody.footPosition.y - footOffset);
            }

            GiganticRage.ServerHoldVictim(target, point);
        }

        protected virtual bool HoldsCamera => true;

        public override void OnExit()
        {
            if (addedNoFallDamage && base.characterBody)
                base.characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;

            if (base.isAuthority && base.ModelController) base.ModelController.ReleaseCameraHeight();

            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            GiganticRage.WriteTarget(writer, target);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            target = GiganticRage.ReadTarget(reader);
        }

        // Carries the target, anchor and camera over to the next state.
        protected T Next<T>(T next) where T : GiganticRageStateBase
        {
            // Every transition in the chain goes through this, so each new state starts with the
            // same victim, anchor and camera height, plus whatever CopyActivator carries.
            next.target = target;
            next.anchor = anchor;
            next.hasAnchor = hasAnchor;
            next.cameraGroundY = cameraGroundY;
            CopyActivator(this, next);
            return next;
        }

        protected void LandCamera()
        {
            if (!base.isAuthority) return;

            // Called on landing, so the camera holds at the height where the dive ended instead of
            // where the lunge began.
            cameraGroundY = MotorPosition.y;
            if (base.ModelController) base.ModelController.HoldCameraHeight(cameraGroundY);
        }

        /// <summary>
        /// The first call records the anchor; later calls zero the velocity and teleport back if
        /// the body has drifted more than 1 cm (a squared distance of 0.0001).
        /// </summary>
        protected void StayPut()
        {
            if (!hasAnchor)
            {
                anchor = MotorPosition;
                hasAnchor = true;
            }

            base.characterMotor.velocity = Vector3.zero;
            if ((MotorPosition - anchor).sqrMagnitude > 0.0001f) base.characterMotor.Motor.SetPosition(anchor, false);
        }

        // Where the target's body is now, or just ahead when it is gone.
        protected Vector3 TargetPosition
        {
            get
            {
                CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
                // With no body, slams land 2 m in front of the grabber.
                return body ? body.corePosition : transform.position + base.characterDirection.forward * 2f;
            }
        }

        // The first grip eases the target from where it was grabbed onto the hand.
        protected float grabBlend = 1f;
        /// <summary>
        /// grabBlend defaults to 1, meaning no easing; only the leap resets it to 0 and ramps it
        /// back up.
        /// </summary>
        protected Vector3 grabFrom;

        /// <summary>
        /// Sets the velocity that reaches the point in one fixed step: 0.5 m away at a 0.02 s step
        /// gives 25 m/s.
        /// </summary>
        protected void MoveTo(Vector3 point)
        {
            base.characterMotor.velocity = (point - MotorPosition) / Time.fixedDeltaTime;
        }

        /// <summary>
        /// Visuals, crater and sound play on every peer, but damage is dealt only on the authority.
        /// big switches the crater from 4.5 to 8, the hit radius from 4 to 7 (times AreaMult) and
        /// the force from 200 to 1500, and adds a camera shake.
        /// </summary>
        protected void SlamAt(Vector3 position, float damage, bool big)
        {
            FighterUtil.SpawnLocal(
                BrolyKi.Fx("GiganticRageSlamImpact", base.gameObject), position, Quaternion.identity, 2f, null);

            Vector3 groundPoint = default, groundNormal = default;
            if (FighterCrater.FindGround(position, out groundPoint, out groundNormal))
                FighterCrater.SpawnLocal(
                    groundPoint, groundNormal, big ? 8f : 4.5f, BrolyContent.Crater);

            FighterUtil.PlaySound(big ? "Play_Broly_Grab_Finisher" : "Play_Broly_Grab_Slam", base.gameObject, FighterSoundKind.Effect);

            if (big)
                FighterUtil.Shake(position, 0.7f, 0.5f, 50f, 100f);

            if (base.isAuthority)
                HitSphere(position, (big ? 7f : 4f) * base.AreaMult, damage, 1f, Vector3.zero, big ? 1500f : 200f, DamageType.Generic, BrolyContent.MeleeHitEffect);
        }

        protected void StunTarget(float duration)
        {
            // Server only, and only for targets whose SetStateOnHurt allows stuns.
            if (!NetworkServer.active || !GiganticRage.IsValidTarget(target)) return;

            SetStateOnHurt setStateOnHurt = target.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt && setStateOnHurt.canBeStunned) setStateOnHurt.SetStun(duration);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Once the victim is held, only death-level priority can interrupt the chain.
            return InterruptPriority.Death;
        }
    }

    // Runs in and grabs the first enemy it touches.
    public class GiganticRageLunge : FighterSkillState
    {
        /// <summary>
        /// If nothing is grabbed within 0.45 s, the lunge ends.
        /// </summary>
        private const float Duration = 0.45f;
        private const float Speed = 38f;
        private const float CarryFraction = 0.85f;
        private const float GrabRadius = 2.8f;

        private Vector3 direction;

        // The state that follows a grab.
        protected virtual GiganticRageStateBase AfterGrab(GameObject grabbed)
        {
            // The default follow-up is a leap of GiganticRage.LeapHeight; overrides can return
            // another state.
            return new GiganticRageLeap { target = grabbed, height = GiganticRage.LeapHeight };
        }

        public override void OnEnter()
        {
            base.OnEnter();

            base.PlayAnim("Body", "GiganticRage_Lunge", 0.1f);
            FighterUtil.PlayVoice("Play_Broly_Grab_Voice", base.gameObject, 0.6f);

            if (base.isAuthority)
            {
                // The direction is chosen only on the authority, which alone drives the motor
                // here.
                direction = base.AimDirection;

                // Heads straight for the tracked target, if there is one.
                HurtBox locked = base.Tracker ? base.Tracker.Target : null;
                if (locked) direction = (locked.transform.position - transform.position).normalized;

                // On the ground, or aiming down, the run stays flat.
                if (base.characterMotor.isGrounded || direction.y < 0f) direction.y = 0f;
                // A zero direction falls back to the facing.
                direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : base.characterDirection.forward;

                Vector3 flat = new Vector3(direction.x, 0f, direction.z);
                base.characterDirection.forward = flat;
                base.characterDirection.moveVector = flat;

                DisableGravity();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!base.isAuthority) return;

            base.characterMotor.velocity = direction * Speed;

            // First just ahead, then one frame's travel further.
            GameObject grabbed = GiganticRage.FindGrabTarget(base.gameObject, base.GetTeam(),
                                                             MotorPosition + direction * 1.5f,
                                                             GrabRadius)
                                 ?? GiganticRage.FindGrabTarget(base.gameObject, base.GetTeam(),
                                                                MotorPosition + direction * (1.5f + Speed * Time.fixedDeltaTime),
                                                                GrabRadius);
            if (grabbed)
            {
                base.characterMotor.velocity = Vector3.zero;

                GiganticRageStateBase next = AfterGrab(grabbed);
                // Only a leap gets momentum: 85% of the horizontal lunge speed, about 32.3 m/s.
                if (next is GiganticRageLeap leap)
                    leap.carry = new Vector3(direction.x, 0f, direction.z) * Speed * CarryFraction;
                // The camera height is set at the grab point before any leap.
                next.cameraGroundY = MotorPosition.y;

                CopyActivator(this, next);
                outer.SetNextState(next);
                return;
            }

            if (base.fixedAge < Duration) return;

            // Without a grab, the run keeps only 20% of its speed as it returns to main.
            base.characterMotor.velocity *= 0.2f;
            outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // The lunge is interruptible at Pain priority, unlike the held states that follow.
            return InterruptPriority.Pain;
        }
    }

    // Leaps up with the target in hand, sliding on the lunge's speed.
    public class GiganticRageLeap : GiganticRageStateBase
    {
        private const float Duration = 0.72f;
        private const float SlideTime = 1f;
        private const float GrabEaseTime = 0.15f;

        /// <summary>
        /// Peak rise in metres, scaled by LeapCurve.
        /// </summary>
        public float height;

        // Set to end the dive in GiganticSlamImpact instead of GiganticRageImpact.
        public bool slamOnly;

        /// <summary>The lunge's speed, carried through the leap into the dive.</summary>
        public Vector3 carry;
        private Vector3 start;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(height);
            writer.Write(slamOnly);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            height = reader.ReadSingle();
            slamOnly = reader.ReadBoolean();
        }

        public override void OnEnter()
        {
            base.OnEnter();

            base.PlayAnim("Body", "GiganticRage_Leap", 0.12f);
            AddArmor(80f);

            start = MotorPosition;
            // The existing anchor is cleared here.
            hasAnchor = false;   // re-anchored once landed

            // The target is eased from where it was onto the hand.
            if (target) grabFrom = target.transform.position;
            // Restarts the hand easing from the victim's current spot.
            grabBlend = 0f;

            if (base.isAuthority) DisableGravity();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // SmoothStep brings the victim fully onto the hand after 0.15 s.
            grabBlend = Mathf.SmoothStep(0f, 1f, fixedAge / GrabEaseTime);
            HoldInHand(false);

            if (!base.isAuthority) return;

            if (!GiganticRage.IsValidTarget(target))
            {
                outer.SetNextStateToMain();
                return;
            }

            base.ForceUnground();

            // Slide on the lunge's speed, easing out over SlideTime, and carry the rest into the dive.
            float t = Mathf.Min(fixedAge, SlideTime);
            // This is the distance covered by a speed that falls linearly from carry to zero over
            // SlideTime. At t = 0.72 it is 0.72 − 0.2592 = 0.4608, so about 14.9 m at 32.3 m/s.
            float slide = t - (t * t / (2f * SlideTime));
            Vector3 momentum = carry * slide;

            // At the 2.7 m leap height, the body peaks at 2.7 m and ends the leap at 2.16 m.
            MoveTo(start + momentum + Vector3.up * height * GiganticRage.LeapCurve(fixedAge));

            if (fixedAge >= Duration)
            {
                // The same linear decay continues into the dive: at 0.72 s, 28% of carry remains,
                // to fade over the last 0.28 s.
                Vector3 leftover = carry * Mathf.Max(0f, 1f - fixedAge / SlideTime);
                outer.SetNextState(Next(new GiganticRageDive { slamOnly = slamOnly, carry = leftover, carryTime = SlideTime - fixedAge }));
            }
        }
    }

    // Straight down - slide-speed carry bent round onto the way down.
    public class GiganticRageDive : GiganticRageStateBase
    {
        private const float Speed = 60f;
        /// <summary>
        /// A safety limit that ends the dive even if no ground is reached.
        /// </summary>
        private const float MaxTime = 3f;

        public bool slamOnly;
        public Vector3 carry;
        public float carryTime;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(slamOnly);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            slamOnly = reader.ReadBoolean();
        }

        public override void OnEnter()
        {
            base.OnEnter();

            base.PlayAnim("Body", "GiganticRage_Dive", 0.05f);
            AddArmor(80f);

            if (base.isAuthority)
            {
                DisableGravity();
                base.ForceUnground();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            HoldInHand(false);
            
            if (!base.isAuthority) return;

            // A slam-only dive carries on even after the target is gone.
            if (!GiganticRage.IsValidTarget(target) && !slamOnly)
            {
                outer.SetNextStateToMain();
                return;
            }

            // The leftover carry eases out over what remains of the slide.
            float scale = carryTime > 0f ? Mathf.Max(0f, 1f - fixedAge / carryTime) : 0f;
            base.characterMotor.velocity = Vector3.down * Speed + carry * scale;

            // The && binds first: landing counts only after 0.05 s, so ground contact at entry
            // does not end the dive at once, and the timeout ends it regardless.
            if (fixedAge > 0.05f && base.characterMotor.isGrounded || fixedAge >= MaxTime)
            {
                base.characterMotor.velocity = Vector3.zero;

                outer.SetNextState(slamOnly ? (EntityState) Next(new GiganticSlamImpact()) : Next(new GiganticRageImpact()));
            }
        }
    }

    // Lands and slams the foe into the ground, then starts the slam chain.
    public class GiganticRageImpact : GiganticRageStateBase
    {
        private const float Duration = 0.45f;
        private const float ImpactTime = 0.05f;

        private bool slammed;

        public override void OnEnter()
        {
            base.OnEnter();

            base.PlayAnim("Body", "GiganticRage_Impact", 0.03f);
            AddArmor(80f);
            // The camera is re-held at the landing height.
            LandCamera();

            if (base.isAuthority) DisableGravity();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The true argument keeps the victim from being pushed below the floor while on the
            // ground.
            HoldInHand(true);

            // Fires once at 0.05 s, before the authority check, so effects play on every peer.
            if (!slammed && fixedAge >= ImpactTime)
            {
                slammed = true;
                SlamAt(TargetPosition, GiganticRage.SlamDamage, false);
            }
            
            if (!base.isAuthority) return;

            // The first call here records the landing spot as the anchor.
            StayPut();

            if (!GiganticRage.IsValidTarget(target))
            {
                outer.SetNextStateToMain();
            }
            else if (fixedAge >= Duration)
                outer.SetNextState(Next(new GiganticRageSlam { slamIndex = 1 }));
        }
    }

    // Three slams in a row; holding the key after the third spends energy to loop back to the
    // second, otherwise the finisher follows.
    public class GiganticRageSlam : GiganticRageStateBase
    {
        private const float Duration = 0.367f;

        /// <summary>
        /// Runs from 1 to 3 and picks both the animation and the next step.
        /// </summary>
        public int slamIndex;
        private bool slammed;
        
        /// <summary>The first slam of the chain comes down a little later.</summary>
        private float ImpactTime => slamIndex == 1 ? 0.333f : 0.3f;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(slamIndex);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            slamIndex = reader.ReadInt32();
        }

        public override void OnEnter()
        {
            base.OnEnter();

            base.PlayAnim("Body", "GiganticRage_Slam" + slamIndex, 0.08f);
            AddArmor(80f);

            if (base.isAuthority) DisableGravity();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            HoldInHand(true);

            if (!slammed && fixedAge >= ImpactTime)
            {
                slammed = true;
                SlamAt(TargetPosition, GiganticRage.SlamDamage, false);
            }
            
            if (!base.isAuthority) return;

            StayPut();

            if (!GiganticRage.IsValidTarget(target))
            {
                outer.SetNextStateToMain();
            } 
            else if (fixedAge >= Duration)
            {
                // Slams 1 through 3 run in order. After the third, a held key with at least 8
                // energy pays 8 and returns to slam 2, so each loop buys two slams at 4 each.
                if (slamIndex < 3)
                {
                    outer.SetNextState(Next(new GiganticRageSlam { slamIndex = slamIndex + 1 }));
                    
                    return;
                }
                
                bool canPause = base.Energy && base.Energy.Current >= GiganticRage.EnergyPerExtraSlam * 2f;

                if (base.IsSkillKeyDown() && canPause)
                {
                    base.Energy.Add(-GiganticRage.EnergyPerExtraSlam * 2f);
                    outer.SetNextState(Next(new GiganticRageSlam { slamIndex = 2 }));
                }
                else
                {
                    outer.SetNextState(Next(new GiganticRageFinisher()));
                }
            }
        }
    }

    // A short hop and one last crush that stuns the foe.
    public class GiganticRageFinisher : GiganticRageStateBase
    {
        private const float Duration = 0.9f;
        private const float ImpactTime = 0.667f;
        private const float HopHeight = 1.2f;

        private bool impacted;
        private Vector3 start;

        public override void OnEnter()
        {
            base.OnEnter();

            base.PlayAnim("Body", "GiganticRage_Finisher", 0.08f);
            FighterUtil.PlayVoice("Play_Broly_Grab_Voice", base.gameObject, 1f);
            AddArmor(80f);

            // Hops from the anchor the slams held, so the finisher starts where they did.
            start = hasAnchor ? anchor : MotorPosition;

            if (base.isAuthority) DisableGravity();
        }

        private static float Hop(float t)
        {
            // Hop is 0 outside 0.233–0.667 s. It rises on a quarter sine to 1 at 0.567 s, then
            // falls linearly over 0.1 s: t = 0.4 gives sin(π/4) ≈ 0.707, about 0.85 m at HopHeight
            // 1.2.
            if (t < 0.233f || t > ImpactTime)
            {
                return 0f;
            }

            if (t < 0.567f)
            {
                return Mathf.Sin((t - 0.233f) / 0.334f * Mathf.PI * 0.5f);
            }

            return 1f - (t - 0.567f) / (ImpactTime - 0.567f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The floor clamp applies only from the impact on, so the victim can rise with the hop
            // before that.
            HoldInHand(fixedAge >= ImpactTime);

            if (!impacted && fixedAge >= ImpactTime)
            {
                // The crushing slam and the 2 s stun happen once, at 0.667 s.
                impacted = true;
                SlamAt(TargetPosition, GiganticRage.FinisherDamage, true);
                StunTarget(GiganticRage.StunDuration);
            }

            if (!base.isAuthority) return;

            // Ungrounding only while the hop is off the ground lets MoveTo lift the body.
            if (Hop(fixedAge) > 0f) base.ForceUnground();
            MoveTo(start + Vector3.up * HopHeight * Hop(fixedAge));

            if (fixedAge >= Duration)
            {
                base.characterMotor.velocity = Vector3.zero;

                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // Every exit, timed or not, returns the body to the idle animation.
            base.PlayAnim("Body", "Idle", 0.25f);

            base.OnExit();
        }
    }
}
