using System.Collections.Generic;
using EntityStates;
using FaintAnimeUtilities;
using R2API;
using RoR2.Skills;
using RoR2.Projectile;
using UnityEngine;

namespace BrolyMod
{
    public static class GiganticNova
    {
        public const float EnergyCost = 50f;
        public const float MinChargeTime = 2f;
        public const float ChargePerSecond = 1f;
        public const float BaseFormGrowth = .11f;
        public const float TopFormGrowth = .55f;
        public const float DrainPerSecond = 25f;
        public const float ExtraDrainPerCharge = 35f;
        public const float BaseDamage = 10f, DamagePerCharge = 15f;
        public const float Cooldown = 5f;
        public const float PassThroughFraction = .1f;
        public const float PassThroughInterval = .25f;
        public const float BaseCollisionRadius = 3f, BaseExplosionRadius = 18f;
        public const float BossFuseMin = 3f, BossFuseMax = 5f, BossDriftSpeed = .6f;
        public const float MinChargeSpeed = 11f, MaxChargeSpeed = 5f;
        /// <summary>
        /// SpeedFor and BossFuseFor are lerped over [1, SlowestCharge]; a chargeMult above 5 pushes
        /// their t past 1, and Mathf.Lerp clamps it.
        /// </summary>
        public const float SlowestCharge = 5f;              // chargeMult at the MaxChargeSpeed end (mult range is [1, 5])
        public const float StartScale = .175f, HandGap = .5f;
        public const float Lifetime = 30f;
        public const float PillarDuration = 1.5f, PillarTickInterval = .25f, PillarDamagePerTick = .06f, PillarHeight = 40f;

        /// <summary>
        /// Ball scale grows 0.75 per charge level: charge 1 gives 0.175, charge 3 gives 1.675.
        /// </summary>
        public static float ScaleFor(float charge) => StartScale + .75f * (charge - 1f);

        /// <summary>
        /// The blast scale is 1 at StartScale and grows two thirds as fast as the ball; scale 1.675
        /// gives 2.0.
        /// </summary>
        public static float BlastScaleFor(float scale) =>
            1f + (scale - StartScale) * (2f / 3f);

        /// 11m/s at the weakest charge, 5m/s at SlowestCharge.
        public static float SpeedFor(float charge) => Mathf.Lerp(MinChargeSpeed, MaxChargeSpeed, (charge - 1f) / (SlowestCharge - 1f));

        /// <summary>
        /// Zoom stays at 1 until 3 * scale passes 1 (scale about 0.33); scale 1.675 gives 1 + 0.35
        /// * 4.025, about 2.41.
        /// </summary>
        public static float CameraZoomFor(float scale) => 1f + .35f * Mathf.Max(0f, 3f * scale - 1f);    // magnifies once past the resting ball
        public static float CameraRiseFor(float scale) => .5f * (PillarDuration + 3f * scale);

        /// <summary>
        /// Damage coefficient: 10 at charge 1, 25 at charge 2, 70 at charge 5.
        /// </summary>
        public static float DamageFor(float charge) => BaseDamage + DamagePerCharge * (charge - 1f);
        public static float ChargeFor(float scale) => 1f + (scale - StartScale) / .75f;                // inverse of ScaleFor

        /// Growth rate scales with the current form: +.11/s in the first form, up to +.55/s in the last.
        public static float FormGrowth(FormController forms)
        {
            int count = forms && forms.Forms != null ? forms.Forms.Count : 0;
            // With one form or none the base rate is used; with five forms, index 2 gives
            // Lerp(0.11, 0.55, 0.5) = 0.33/s.
            return count > 1 ? Mathf.Lerp(BaseFormGrowth, TopFormGrowth, forms.CurrentFormIndex / (count - 1f)) : BaseFormGrowth;
        }
        public static float BossFuseFor(float scale) => Mathf.Lerp(BossFuseMin, BossFuseMax, (ChargeFor(scale) - 1f) / (SlowestCharge - 1f));

        /// <summary>
        /// These static tables are keyed by owner GameObject and only overwritten or removed, never
        /// cleared.
        /// </summary>
        static readonly Dictionary<GameObject, float> lastScaleByOwner = new Dictionary<GameObject, float>();
        public static void SetScale(GameObject owner, float scale) { if (owner) lastScaleByOwner[owner] = scale; }
        public static float GetScale(GameObject owner) => owner && lastScaleByOwner.TryGetValue(owner, out float s) ? s : 1f;

        static readonly Dictionary<GameObject, GameObject> heldBallByOwner = new Dictionary<GameObject, GameObject>();
        public static void SetHeldBall(GameObject owner, GameObject ball)
        {
            DropHeldBall(owner);                                                     // release never leaves two in your hand
            if (owner && ball) heldBallByOwner[owner] = ball;
        }
        public static void DropHeldBall(GameObject owner)
        {
            if (owner && heldBallByOwner.TryGetValue(owner, out GameObject b))
            { if (b) Object.Destroy(b); heldBallByOwner.Remove(owner); }
        }

        /// The same hang-off-the-hand placement the charge ball is drawn at — exposed so the throw ball
        /// can be redrawn in exactly the same spot on every client (it's a local-sphere effect).
        public static Vector3 BallOffset(Vector3 leftHand, Vector3 centre, float scale)
            => leftHand - centre + Vector3.up * (HandGap + 3f * scale);
    }

    public class GiganticNovaCharge : FighterSkillState
    {
        float chargeMult = 1f;                                            // 1..SlowestCharge; ball size = 0.175m + .75m per level
        GameObject ball; uint chargeSound; bool throwing;

        Vector3 BallPosition => characterBody.corePosition + GiganticNova.BallOffset(LeftHandPosition, characterBody.corePosition, GiganticNova.ScaleFor(chargeMult));

        public override void OnEnter()
        {
            base.OnEnter();
            allowHover = true;
            PlayAnim("Body", "GiganticNova_Charge", .15f);
            chargeSound = FighterUtil.PlaySound("Play_Broly_Nova_Charge", gameObject);
            FighterUtil.PlaySound("Play_Broly_BlasterMeteor_Charge", gameObject);
            FighterUtil.PlayVoice("Play_Broly_Nova_Voice", gameObject, .6f);

            ball = FighterUtil.SpawnLocal(BrolyKi.Fx("GiganticNovaBall", gameObject), BallPosition, Quaternion.identity);
            AddArmor(60f);
            AddSlow(60f);
        }

        public override void Update()
        {
            base.Update();
            if (ball)
            {
                // Re-anchor every frame so it follows your hand as you turn and move; ramped in over the first 0.5s.
                ball.transform.position = BallPosition;
                ball.transform.localScale = Vector3.one * GiganticNova.ScaleFor(chargeMult) * Mathf.Clamp01(age / .5f);
            }
            // Magnified camera: grows with the charge.
            if (isAuthority && ModelController)
            {
                float s = GiganticNova.ScaleFor(chargeMult);
                ModelController.SetExtraCameraZoom(GiganticNova.CameraZoomFor(s));
                ModelController.SetCameraRise(GiganticNova.CameraRiseFor(s));
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            ProcessMovement();
            StartAimMode(1f, false);
            bool moving = inputBank.moveVector.sqrMagnitude > .01f;
            if (Energy && Energy.Current > 0f)
            {
                // Growth is halved while moving; standing still in the first form adds about 0.11
                // charge per second before FormChargeSpeed.
                chargeMult += Time.fixedDeltaTime * GiganticNova.ChargePerSecond
                              * GiganticNova.FormGrowth(Forms) * FormChargeSpeed
                              * (moving ? .5f : 1f);                       // slower charge while moving
                // The drain rises with charge: 25/s at charge 1, 25 + 35 * 4 = 165/s at charge 5,
                // before CooldownScale.
                float drain = GiganticNova.DrainPerSecond + GiganticNova.ExtraDrainPerCharge * (chargeMult - 1f);
                Energy.Add(-drain * CooldownScale * Time.fixedDeltaTime);
            }
            bool outOfKi = Energy && Energy.Current <= 0f;
            // Throw only after a real charge — a bare tap can't fire off the startup frames — even if the key is let go early or ki runs dry.
            if (fixedAge >= GiganticNova.MinChargeTime && (!IsSkillKeyDown() || outOfKi))
            {
                throwing = true;
                // Only the authority reaches this handoff, so remote copies get chargeMult through
                // serialization and work out ballOffset for themselves.
                outer.SetNextState(new GiganticNovaThrow
                {
                    chargeMult = chargeMult,
                    ballOffset = BallPosition - characterBody.corePosition,   // where the ball is drawn now, so release has no pop
                });
            }
        }

        public override void OnExit()
        {
            FighterUtil.StopSound(ref chargeSound);
            if (ball) Destroy(ball);
            // On a throw the camera reset is left to the throw state, so the zoom holds until that
            // state exits.
            if (!throwing && isAuthority && ModelController) ResetCamera(ModelController);   // cancelled early
            base.OnExit();
        }

        public static void ResetCamera(FighterModelController model)
        {
            model.SetExtraCameraZoom(1f);
            model.SetCameraRise(0f);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class GiganticNovaThrow : FighterSkillState
    {
        const float Duration = .7f, ReleaseTime = .25f;
        public Vector3 ballOffset;                          // ball's offset from the caster at release — handed off from the charge ball so it doesn't snap
        bool thrown;

        // Carried from the charge state.
        public float chargeMult = 1f;

        /// <summary>
        /// Only chargeMult is serialized; ballOffset is not sent, which is why remote copies
        /// rebuild it in OnEnter.
        /// </summary>
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(chargeMult);
        }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            chargeMult = reader.ReadSingle();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            float scale = GiganticNova.ScaleFor(chargeMult);
            GiganticNova.SetScale(gameObject, scale);

            PlayAnim("Body", "GiganticNova_Throw", .05f);
            if (isAuthority) StopMovement();

            // Remote copies derive where the ball left the hand from their own hand position.
            if (!isAuthority) ballOffset = GiganticNova.BallOffset(LeftHandPosition, characterBody.corePosition, scale);

            // Swap the held charge prop for a same-size local ball at the release position.
            GameObject heldBall = FighterUtil.SpawnLocal(BrolyKi.Fx("GiganticNovaBall", gameObject), characterBody.corePosition + ballOffset, Quaternion.identity);
            if (heldBall) heldBall.transform.localScale = Vector3.one * scale;
            // Registering the ball drops any earlier held ball for this owner first, so one owner
            // never holds two.
            GiganticNova.SetHeldBall(gameObject, heldBall);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The projectile is fired only by the authority at ReleaseTime; every copy plays the
            // throw sound and shake.
            if (!thrown && fixedAge >= ReleaseTime)
            {
                thrown = true;
                FighterUtil.PlaySound("Play_Broly_Nova_Throw", gameObject);
                FighterUtil.Shake(transform.position, .4f, .4f, 50f, 100f);
                if (isAuthority)
                    ProjectileManager.instance.FireProjectile(
                        new FireProjectileInfo
                        {
                            projectilePrefab = BrolyContent.GiganticNovaProjectile.For(gameObject),
                            position = characterBody.corePosition + ballOffset,
                            rotation = RoR2.Util.QuaternionSafeLookRotation(AimDirection),
                            owner = gameObject,
                            damage = damageStat * GiganticNova.DamageFor(chargeMult),
                            force = 5000f,
                            crit = RollCrit(),
                            speedOverride = GiganticNova.SpeedFor(chargeMult)
                        });
            }
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            PlayAnim("Body", "Idle", .2f);
            if (isAuthority && ModelController) GiganticNovaCharge.ResetCamera(ModelController);   // magnified camera snaps back at the release, same as cancels
            // The local release ball is removed on exit whether or not the projectile was fired.
            GiganticNova.DropHeldBall(gameObject);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
