/*
 * Runs a held ki attack in phases timed by fixedAge. First comes a 0.8s charge, with a sphere
 * effect parented to the body. Then an opening burst of twelve projectiles spreads over 0.6s,
 * followed by a stream of twelve a second that drains energy until the key is released or energy
 * runs out, and finally 0.25s of end lag. OnEnter grants the barrier, adds energy and freezes
 * movement. FixedUpdate plays shake and sound on every instance, but only the authority fires and
 * ends the state; OnExit removes the sphere.
 */
using EntityStates;
using FaintAnimeUtilities;
using UnityEngine;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;

namespace BrolyMod
{
    public class BlasterMeteor : FighterSkillState
    {
        public const float EnergyCost = 0f;
        public const float Cooldown = 12f;
        public const float DamagePerBlast = 2f;
        public const float BlastRadius = 4.5f;
        public const int BlastCount = 12;
        public const float HoldDrainPerSecond = 15f;

        private const float SphereTime = 0.8f;   // the sphere holds at the start
        private const float BurstTime = 0.6f;    // first 12 blasts
        private const float HeldBlastsPerSecond = 12f;
        private const float FireSoundInterval = 0.6f;
        private const float EndLag = 0.25f;
        private const float BlastSpeed = 60f;

        private GameObject sphere;
        private int blastsFired;
        private float heldFireTimer;
        private float fireSoundTimer;
        /// <summary>
        /// Negative while still firing; set to fixedAge + EndLag on release, after which the
        /// authority only waits for that time and returns to main.
        /// </summary>
        private float endTime = -1f;
        private bool sphereBurst;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnim("Body", "BlasterMeteor", 0.1f);
            FighterUtil.PlaySound("Play_Broly_BlasterMeteor_Charge", gameObject);
            FighterUtil.PlayVoice("Play_Broly_BlasterMeteor_Voice", gameObject, 0.75f);
            sphere = FighterUtil.SpawnLocal(BrolyKi.Fx("BlasterMeteorSphere", gameObject), characterBody.corePosition, Quaternion.identity, -1f, transform);
            GrantBarrier(BrolyBarrier.GetAmount(characterBody));
            // Adds a full bar's worth (Energy.Max) on entry, so the held phase has energy to
            // drain.
            if (isAuthority && Energy) Energy.Add(Energy.Max);
            if (isAuthority)
            {
                DisableGravity();
                StopMovement();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The burst at 0.8s: the instant he starts firing.
            if (!sphereBurst && fixedAge >= SphereTime)
            {
                sphereBurst = true;
                FighterUtil.Shake(transform.position, 0.4f, 0.6f, 50f, 100f);
            }

            // The fire sound repeats every 0.6s while the blasts come.
            if (sphereBurst && endTime < 0f)
            {
                // fireSoundTimer starts at 0, so the first fire sound plays on the burst step
                // itself.
                fireSoundTimer -= Time.fixedDeltaTime;
                if (fireSoundTimer <= 0f)
                {
                    fireSoundTimer = FireSoundInterval;
                    FighterUtil.PlaySound("Play_Broly_BlasterMeteor_Fire", gameObject);
                }
            }
            // Everything above runs on every instance; holding still, firing and ending are the
            // authority's alone.
            if (!isAuthority) return;

            // Held still in the air throughout.
            characterMotor.velocity = Vector3.zero;

            // The lag after he lets go.
            if (endTime >= 0f)
            {
                if (fixedAge >= endTime) outer.SetNextStateToMain();
                return;
            }

            if (!sphereBurst) return;

            if (blastsFired < BlastCount)
            {
                // The opening burst, spread over BurstTime.
                var target = Mathf.Min(BlastCount,
                    Mathf.CeilToInt((fixedAge - SphereTime) / BurstTime * HeldBlastsPerSecond));
                while (blastsFired < target)
                {
                    FireBlast();
                    blastsFired++;
                }
                return;
            }

            // Held on: twelve blasts a second. Running out of energy counts as letting go.
            var emptied = Energy && Energy.Current <= 0f;
            if (!IsSkillKeyDown() || emptied)
            {
                endTime = fixedAge + EndLag;
                return;
            }

            // Drains 15 a second, scaled by CooldownScale, in per-step slices.
            if (Energy) Energy.Add(-HoldDrainPerSecond * CooldownScale * Time.fixedDeltaTime);
            heldFireTimer -= Time.fixedDeltaTime;
            // heldFireTimer starts at 0, so the first held step fires at once; the loop fires more
            // than one blast if a step is longer than 1/12s.
            while (heldFireTimer <= 0f)
            {
                heldFireTimer += 1f / HeldBlastsPerSecond;
                FireBlast();
            }
        }

        /// One blast, in a random direction out of his core.
        private void FireBlast()
        {
            var dir = UnityEngine.Random.onUnitSphere;
            var origin = characterBody.corePosition;
            // Starts 1.5 units out along the random direction, away from his core, for twice
            // damageStat; only called from the authority's part of FixedUpdate.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = BrolyContent.BlasterMeteorProjectile.For(gameObject),
                position = origin + dir * 1.5f,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = gameObject,
                damage = damageStat * BrolyMod.BlasterMeteor.DamagePerBlast,
                force = 600f,
                crit = RollCrit(),
                speedOverride = BlastSpeed,
            });
        }

        public override void OnExit()
        {
            // Removes the sphere spawned in OnEnter, whichever phase the state ends in.
            if (sphere) Destroy(sphere);
            PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
