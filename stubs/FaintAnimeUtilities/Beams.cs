// Stand-in for the helper library FaintAnimeUtilities (small working replacement): BeamSettings,
// BeamChargeState and BeamFireState, the charged, sustained ki beams.
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace FaintAnimeUtilities
{
    // What a beam does. "Per charge" values add (charge - 1) times their amount; charge is 1 or more.
    public class BeamSettings
    {
        public string chargeAnimLayer, chargeAnimation;
        public float minChargeTime;
        public bool fireOnPress;
        public float pressCharge;
        public float sustainDrainPerSecond, aimTurnSpeed;
        public bool moveWhileFiring;
        public float firingSlowStart, firingSlowEnd, firingSlowBuildTime, chargeArmor, chargeSlowPercent;
        public GameObject chargeEffect;
        public HandPosition chargeEffectPosition;
        public string chargeSound, chargeStartSound, chargeVoice;

        public string fireAnimLayer, fireAnimation;
        public float fireDelay, duration, durationPerCharge;
        public float baseRange, rangePerCharge, baseRadius, radiusPerCharge, damagePerSecond, damagePerSecondPerCharge;
        public int hitsPerSecond = 5;
        public float procCoefficient = 1f, force;
        public HandPosition firePosition;
        public float fireForwardOffset;
        public GameObject beamEffect;
        public FighterCrater.Style groundCraters;
        public GameObject registeredHitEffect, registeredHitEffectSilent;
        public float hitSoundInterval;
        public bool stunOnHit;
        public string fireSound, fireVoice;
        public float shakeAmplitude;

        public float impactExplosionRadius, impactExplosionRadiusPerCharge, impactExplosionDamage, impactExplosionInterval;
        public GameObject impactExplosionEffect, impactExplosionSoundEffect;
        public float impactExplosionSoundInterval, impactExplosionEffectScale = 1f;
        public bool impactExplosionStuns;

        // Damage coefficient per second at a charge level.
        public float DamagePerSecondFor(float charge) => damagePerSecond + damagePerSecondPerCharge * (charge - 1f);
    }

    // The charge. The beam can't fire before minChargeTime (the wind-up). Charge is 1 at minChargeTime
    // (pressCharge with fireOnPress, so a tap fires at pressCharge) and grows by ChargePerSecond x
    // FormChargeSpeed while the key is held, up to MaxCharge; it fires on release (at minChargeTime at the
    // earliest) or at full charge, when holding on keeps the fired beam going. Charging: chargeAnimation,
    // chargeEffect at the hand position, chargeArmor, chargeSlowPercent.
    public class BeamChargeState : FighterSkillState
    {
        public const float MaxCharge = 4f;
        public const float ChargePerSecond = 1f;

        protected virtual BeamSettings Settings => null;
        protected virtual BeamFireState CreateFireState() => new BeamFireState();

        private float charge = 1f;
        private bool released, handedOver;
        private GameObject effect;
        private HandPosition effectAt;
        private uint loopSound;

        public override void OnEnter()
        {
            base.OnEnter();
            var s = Settings;
            if (!BeamStart(s)) return;
            charge = s.fireOnPress ? Mathf.Max(1f, s.pressCharge) : 1f;
            PlayAnim(s.chargeAnimLayer, s.chargeAnimation, 0.1f);
            AddArmor(s.chargeArmor);
            AddSlow(s.chargeSlowPercent);
            FighterUtil.PlaySound(s.chargeStartSound, gameObject);
            loopSound = FighterUtil.PlaySound(s.chargeSound, gameObject);
            if (!string.IsNullOrEmpty(s.chargeVoice)) FighterUtil.PlayVoice(s.chargeVoice, gameObject);
            effectAt = s.chargeEffectPosition;
            if (s.chargeEffect)
                effect = FighterUtil.SpawnLocal(s.chargeEffect, HandPoint(effectAt), Quaternion.LookRotation(AimDirection), -1f, null);
        }

        public override void Update()
        {
            base.Update();
            if (effect) effect.transform.position = HandPoint(effectAt);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var s = Settings;
            if (s == null || !isAuthority || handedOver) return;
            ProcessMovement();
            FaceAim();
            if (!IsSkillKeyDown()) released = true;
            if (fixedAge < s.minChargeTime) return;
            if (!released && charge < MaxCharge)
            {
                charge = Mathf.Min(MaxCharge, charge + ChargePerSecond * FormChargeSpeed * Time.fixedDeltaTime);
                if (charge < MaxCharge) return;
            }
            var fire = CreateFireState();
            fire.chargeMult = charge;
            CopyActivator(this, fire);
            handedOver = true;
            outer.SetNextState(fire);
        }

        public override void OnExit()
        {
            FighterUtil.StopSound(ref loopSound);
            if (effect) Destroy(effect);
            var s = Settings;
            if (!handedOver && s != null) PlayAnim(s.chargeAnimLayer, s.chargeAnimLayer == "Body" ? "Idle" : "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }

    // The beam. After fireDelay it runs from firePosition (+fireForwardOffset along the beam) for
    // duration + durationPerCharge x (charge - 1) seconds, and on past that while the key is held and Ki
    // lasts, draining sustainDrainPerSecond. It turns toward the aim at aimTurnSpeed deg/s (0 = locked),
    // stops where it meets the world, and hitsPerSecond times a second hits every enemy in it.
    public class BeamFireState : FighterSkillState
    {
        public float chargeMult = 1f;

        protected virtual BeamSettings Settings => null;

        private Vector3 dir, origin, groundPoint, groundNormal, lastCrater;
        private float length, radius, hitTimer, explosionTimer;
        private float lastHitSound = float.NegativeInfinity, lastExplosionSound = float.NegativeInfinity;
        private bool firing, onGround, hasCrater;
        private GameObject beam;
        private uint loopSound;

        private float Charge => Mathf.Max(1f, chargeMult);

        public override void OnEnter()
        {
            base.OnEnter();
            var s = Settings;
            if (!BeamStart(s)) return;
            dir = AimDirection;
            PlayAnim(s.fireAnimLayer, s.fireAnimation, 0.05f);
            if (isAuthority && !s.moveWhileFiring) StopMovement();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var s = Settings;
            if (s == null) return;
            float dt = Time.fixedDeltaTime;
            float c = Charge;

            if (s.aimTurnSpeed > 0f) dir = Vector3.RotateTowards(dir, AimDirection, s.aimTurnSpeed * Mathf.Deg2Rad * dt, 0f).normalized;
            float active = fixedAge - s.fireDelay;
            if (isAuthority) Move(s, Mathf.Max(0f, active));
            if (active < 0f) return;

            if (!firing) StartFiring(s);
            UpdateGeometry(s);

            hitTimer -= dt;
            if (hitTimer <= 0f)
            {
                hitTimer += 1f / Mathf.Max(1, s.hitsPerSecond);
                if (hitTimer <= 0f) hitTimer = dt;
                HitTick(s, c);
            }
            if (onGround && s.impactExplosionRadius > 0f)
            {
                explosionTimer -= dt;
                if (explosionTimer <= 0f)
                {
                    explosionTimer = Mathf.Max(0.05f, s.impactExplosionInterval);
                    Explode(s, c);
                }
            }

            if (!isAuthority) return;
            float total = s.duration + s.durationPerCharge * (c - 1f);
            if (active < total) return;
            bool sustain = IsSkillKeyDown() && Energy && Energy.Current > 0f;
            if (sustain) Energy.Add(-s.sustainDrainPerSecond * dt);
            if (!sustain || Energy.Current <= 0f) outer.SetNextStateToMain();
        }

        // Faces along the beam; walks slowed from firingSlowStart% to firingSlowEnd% over firingSlowBuildTime.
        private void Move(BeamSettings s, float firingTime)
        {
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (characterDirection && flat.sqrMagnitude > 0.0001f)
            {
                characterDirection.forward = flat.normalized;
                characterDirection.moveVector = flat.normalized;
            }
            if (!characterMotor) return;
            if (!s.moveWhileFiring || !inputBank)
            {
                characterMotor.moveDirection = Vector3.zero;
                return;
            }
            float t = s.firingSlowBuildTime > 0f ? Mathf.Clamp01(firingTime / s.firingSlowBuildTime) : 1f;
            float slow = Mathf.Lerp(s.firingSlowStart, s.firingSlowEnd, t);
            characterMotor.moveDirection = inputBank.moveVector * Mathf.Clamp01(1f - slow / 100f);
        }

        private void StartFiring(BeamSettings s)
        {
            firing = true;
            UpdateGeometry(s);
            loopSound = FighterUtil.PlaySound(s.fireSound, gameObject);
            if (!string.IsNullOrEmpty(s.fireVoice)) FighterUtil.PlayVoice(s.fireVoice, gameObject);
            if (s.beamEffect) beam = FighterUtil.SpawnLocal(s.beamEffect, origin, Quaternion.LookRotation(dir), -1f, null);
            PlaceBeam();
            if (s.shakeAmplitude > 0f) FighterUtil.Shake(origin, s.shakeAmplitude * 2f, 0.4f, 40f, length + 30f);
        }

        // Range and radius at this charge; the beam ends where a world raycast meets it.
        private void UpdateGeometry(BeamSettings s)
        {
            float c = Charge;
            origin = HandPoint(s.firePosition) + dir * s.fireForwardOffset;
            float range = Mathf.Max(0f, s.baseRange + s.rangePerCharge * (c - 1f));
            radius = Mathf.Max(0.1f, s.baseRadius + s.radiusPerCharge * (c - 1f));
            onGround = Physics.Raycast(origin, dir, out var hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            length = onGround ? hit.distance : range;
            if (onGround)
            {
                groundPoint = hit.point;
                groundNormal = hit.normal;
            }
        }

        // The beam prefab is taken as 1 m long along +z with a 1 m radius: scaled to (radius, radius, length).
        private void PlaceBeam()
        {
            if (!beam) return;
            beam.transform.position = origin;
            beam.transform.rotation = Quaternion.LookRotation(dir);
            beam.transform.localScale = new Vector3(radius, radius, length);
        }

        public override void Update()
        {
            base.Update();
            PlaceBeam();
        }

        // One hit on every enemy body in the capsule (spheres of the beam's radius along it, a radius apart).
        private void HitTick(BeamSettings s, float c)
        {
            if (s.shakeAmplitude > 0f) FighterUtil.Shake(origin, s.shakeAmplitude, 0.25f, 30f, length + 30f);
            if (onGround && s.groundCraters != null && (!hasCrater || (groundPoint - lastCrater).magnitude >= radius))
            {
                FighterCrater.SpawnLocal(groundPoint, groundNormal, radius * 2f, s.groundCraters);
                lastCrater = groundPoint;
                hasCrater = true;
            }
            if (!isAuthority) return;

            int steps = Mathf.Max(1, Mathf.CeilToInt(length / radius));
            var points = new Vector3[steps + 1];
            for (int i = 0; i <= steps; i++) points[i] = origin + dir * (length * i / steps);
            var victims = FindEnemies(points, radius);
            if (victims.Count == 0) return;

            bool crit = RollCrit();
            float damage = s.DamagePerSecondFor(c) / Mathf.Max(1, s.hitsPerSecond) * damageStat;
            var type = s.stunOnHit ? DamageType.Stun1s : DamageType.Generic;
            foreach (var victim in victims)
            {
                var at = victim.body ? victim.body.corePosition : victim.transform.position;
                Deal(victim, damage, crit, s.procCoefficient, dir * s.force, type, at);
                var fx = s.registeredHitEffectSilent;
                if (fixedAge - lastHitSound >= s.hitSoundInterval || !fx)
                {
                    fx = s.registeredHitEffect ? s.registeredHitEffect : fx;
                    lastHitSound = fixedAge;
                }
                if (fx) EffectManager.SimpleImpactEffect(fx, at, -dir, true);
            }
        }

        // A blast where the beam meets the ground, with its dome effect (the sounding one now and then).
        private void Explode(BeamSettings s, float c)
        {
            float r = s.impactExplosionRadius + s.impactExplosionRadiusPerCharge * (c - 1f);
            if (isAuthority)
                new BlastAttack
                {
                    attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                    baseDamage = damageStat * s.impactExplosionDamage, baseForce = s.force, bonusForce = Vector3.zero,
                    position = groundPoint, radius = r, falloffModel = BlastAttack.FalloffModel.None,
                    procCoefficient = s.procCoefficient, crit = RollCrit(), damageColorIndex = DamageColorIndex.Default,
                    damageType = s.impactExplosionStuns ? DamageType.Stun1s : DamageType.Generic,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();

            var fx = s.impactExplosionEffect;
            if (fixedAge - lastExplosionSound >= s.impactExplosionSoundInterval || !fx)
            {
                fx = s.impactExplosionSoundEffect ? s.impactExplosionSoundEffect : fx;
                lastExplosionSound = fixedAge;
            }
            float scale = r * (s.impactExplosionEffectScale > 0f ? s.impactExplosionEffectScale : 1f);
            if (fx) EffectManager.SpawnEffect(fx, new EffectData { origin = groundPoint, scale = scale }, true);
        }

        public override void OnExit()
        {
            FighterUtil.StopSound(ref loopSound);
            if (beam) Destroy(beam);
            var s = Settings;
            if (s != null) PlayAnim(s.fireAnimLayer, s.fireAnimLayer == "Body" ? "Idle" : "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(chargeMult);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            chargeMult = reader.ReadSingle();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
