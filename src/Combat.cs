/*
 * Drives an enemy body that has been thrown, plus the two-state Lariat rush move. BrolyThrownEnemy
 * is configured by Setup. On each server physics tick it pins the body's horizontal velocity to
 * the throw and strikes and knocks each enemy it passes once. It then ends in Explode, which fires
 * a blast, may leave a crater and removes the component. LariatRush moves the fighter and hits on
 * a timer while energy drains, then hands off to LariatRushEnd, which holds still for one
 * launching swing before returning to the main state.
 */
using System.Collections.Generic;
using EntityStates;
using FaintAnimeUtilities;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace BrolyMod
{
    // Hand-caught variant: this enemy was picked up and thrown at someone. Flies straight,
    // knocks everything it touches, detonates on contact radius / death / terrain / fuse.
    public class BrolyThrownEnemy : MonoBehaviour
    {
        /// <summary>
        /// Blast radius for terrain impact, grounding and fuse expiry; when the thrown body dies,
        /// DeathRadius and contact damage are used instead.
        /// </summary>
        private const float Radius = 9.1f;
        private const float DeathRadius = 4.5f;
        private const float CraterSize = 8f;
        /// <summary>
        /// Fuse: counted in seconds since Setup; if no wall, ground or death has ended the flight
        /// by then, the body detonates where it is.
        /// </summary>
        private const float MaxFlightTime = 2.5f;
        private const float ArmTime = 0.12f; // ignore own throw position for a beat
        /// <summary>
        /// Added to the body's own radius (floored at 0.5) to give the reach used when looking for
        /// enemies to strike.
        /// </summary>
        private const float EnemyContactRange = 1.2f;
        private const float KnockSpeed = 26f;

        private GameObject attacker;
        /// <summary>
        /// Stays Player when the attacker is missing or has no TeamComponent; hurtboxes on this
        /// team are never struck.
        /// </summary>
        private TeamIndex attackerTeam = TeamIndex.Player;
        private float damage;
        private float contactDamage;
        private bool crit;
        private float age;
        private Vector3 flight; // flat, horizontal flight direction * speed
        private CharacterBody body;
        /// <summary>
        /// Health components already struck during this flight, so each enemy is hit and knocked at
        /// most once.
        /// </summary>
        private readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();

        /// <summary>
        /// Call after AddComponent: Awake has already cached the body, and resetting age and the
        /// struck set makes each flight start from zero even if the component is reused.
        /// </summary>
        public void Setup(GameObject attacker, float damage, float contactDamage, bool crit, Vector3 flight)
        {
            this.attacker = attacker;
            this.damage = damage;
            this.contactDamage = contactDamage;
            this.crit = crit;
            this.flight = flight;
            var team = attacker ? attacker.GetComponent<TeamComponent>() : null;
            if (team) attackerTeam = team.teamIndex;
            age = 0;
            struck.Clear();
        }

        private void Awake() => body = GetComponent<CharacterBody>();

        // Flat bullet: constant horizontal velocity, `velocity.y` kept so KinematicCharacterMotor
        // keeps the body glued to the ground (this is an enemy with a gravity motor).
        private void FixedUpdate()
        {
            // The throw is simulated only on the server; anywhere else, or once the body or its
            // health component is gone, the component removes itself.
            if (!NetworkServer.active || !body || !body.healthComponent)
            {
                Destroy(this);
                return;
            }
            // A body that is already dead, even inside the arm window, detonates at its core with
            // the small death radius and contact damage.
            if (!body.healthComponent.alive) { Explode(body.corePosition, Vector3.up, false, DeathRadius, contactDamage); return; }
            age += Time.fixedDeltaTime;
            // During the first 0.12 s nothing else runs: no velocity override, contact check or
            // terrain check, so the starting position triggers nothing.
            if (age < ArmTime) return;

            var pos = body.corePosition;
            var radius = Mathf.Max(0.5f, body.radius);

            // horizontal velocity = locked flight, vertical left to the physics motor
            if (body.characterMotor) body.characterMotor.velocity = new Vector3(flight.x, body.characterMotor.velocity.y, flight.z);
            else if (body.rigidbody) body.rigidbody.velocity = new Vector3(flight.x, body.rigidbody.velocity.y, flight.z);
            // Read back after the write so vel carries the motor's own vertical speed; it drives
            // the knock direction, the effect orientation and the terrain sweep.
            var vel = body.characterMotor ? body.characterMotor.velocity : body.rigidbody ? body.rigidbody.velocity : flight;

            // knock any enemy within reach onward along the thrown path (each body only once)
            foreach (var enemy in EnemiesInReach(pos, radius + EnemyContactRange))
            {
                // Recorded before damage so the enemy is excluded from later ticks even if the hit
                // below does nothing.
                struck.Add(enemy);
                var hit = enemy.body ? enemy.body.corePosition : enemy.transform.position;
                Hit(enemy, contactDamage, hit);
                Knock(enemy.body, vel);
                // Runs once per enemy struck, so passing through three enemies in one tick costs
                // the thrown body three contact hits.
                Hit(body.healthComponent, contactDamage, pos); // recoil — the thrown body takes impact too
                if (BrolyContent.MeleeHitEffect) EffectManager.SimpleImpactEffect(BrolyContent.MeleeHitEffect, Vector3.Lerp(pos, hit, 0.5f), -vel, true);
            }
            // Recoil may have killed the thrown body this tick; if so it detonates with the death
            // radius instead of flying on.
            if (!body.healthComponent.alive) { Explode(pos, Vector3.up, false, DeathRadius, contactDamage); return; }

            // terrain impact
            float step = vel.magnitude * Time.fixedDeltaTime + 0.3f;
            // Sweeps ahead by one tick of travel plus 0.3: at 40 units/s with a 0.02 s step, step
            // = 0.8 + 0.3 = 1.1. Speeds of 0.1 or less skip the sweep. A wall hit takes precedence
            // over grounding, and grounding takes precedence over the fuse.
            if (vel.sqrMagnitude > 0.01f && Physics.SphereCast(pos, radius * 0.8f, vel.normalized, out var hitInfo, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                Explode(hitInfo.point, hitInfo.normal, true, Radius, damage);
            else if (body.characterMotor && body.characterMotor.isGrounded)
            {
                // A grounded motor counts as landing: the blast goes to the point and normal that
                // FighterCrater.FindGround reports, with full damage and radius.
                Vector3 gp = default, gn = default;
                FighterCrater.FindGround(pos, out gp, out gn);
                Explode(gp, gn, true, Radius, damage);
            }
            else if (age >= MaxFlightTime) Explode(pos, Vector3.up, false, Radius, damage);
        }

        /// <summary>
        /// Collects live health components on hurtboxes in range that are off the attacker's team,
        /// are not the thrown body and were not struck before; found.Contains drops repeats from
        /// bodies with several hurtboxes.
        /// </summary>
        private List<HealthComponent> EnemiesInReach(Vector3 center, float range)
        {
            var found = new List<HealthComponent>();
            foreach (var c in Physics.OverlapSphere(center, range, LayerIndex.entityPrecise.mask))
            {
                var box = c.GetComponent<HurtBox>();
                if (!box || !box.healthComponent || box.teamIndex == attackerTeam) continue;
                var h = box.healthComponent;
                if (h == body.healthComponent || !h.alive || struck.Contains(h) || found.Contains(h)) continue;
                found.Add(h);
            }
            return found;
        }

        /// <summary>
        /// Deals one stunning hit credited to the attacker, then raises the global on-hit and
        /// on-hit-all events so item effects trigger as they do for a normal attack; dead or
        /// missing targets are skipped.
        /// </summary>
        private void Hit(HealthComponent health, float amount, Vector3 point)
        {
            if (!health || !health.alive) return;
            var d = new DamageInfo
            {
                attacker = attacker, inflictor = attacker, damage = amount, crit = crit, position = point,
                procCoefficient = 1f, damageType = DamageType.Stun1s, damageColorIndex = DamageColorIndex.Default
            };
            health.TakeDamage(d);
            GlobalEventManager.instance.OnHitEnemy(d, health.gameObject);
            GlobalEventManager.instance.OnHitAll(d, health.gameObject);
        }

        // Flat launch along the thrown direction (shallow up so it doesn't ground).
        private static void Knock(CharacterBody other, Vector3 velocity)
        {
            // Champion bodies are never knocked, only damaged.
            if (!other || other.isChampion) return;
            var flat = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // Flat direction tilted up by 0.4 and rescaled to 26: a throw along +X gives about
            // (24.1, 9.7, 0). A purely vertical velocity flattens to zero, which leaves a
            // straight-up launch at 26.
            var v = (flat.normalized + Vector3.up * 0.4f).normalized * KnockSpeed;
            if (other.characterMotor)
            {
                // Ungrounding first lets the upward part of the force lift a grounded target
                // instead of being lost to ground contact.
                other.characterMotor.Motor.ForceUnground();
                other.characterMotor.ApplyForce(v * other.characterMotor.mass, true, false);
            }
            else if (other.rigidbody)
            {
                other.rigidbody.AddForce(v, ForceMode.VelocityChange);
            }
        }

        private void Explode(Vector3 position, Vector3 normal, bool hitTerrain, float radius, float blastDamage)
        {
            // Every blast radius is scaled by the attacker's area multiplier, and the scaled value
            // also sets the impact effect's scale.
            radius *= FighterUtil.AreaMult(attacker);
            // No falloff, so everything inside the radius takes full damage; the attacker itself
            // is excluded.
            var blast = new BlastAttack
            {
                attacker = attacker, inflictor = attacker, teamIndex = attackerTeam, baseDamage = blastDamage,
                baseForce = 2200f, bonusForce = Vector3.up * 800f, position = position,
                radius = radius, falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f, crit = crit, damageColorIndex = DamageColorIndex.Default,
                damageType = DamageType.Stun1s, attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            blast.Fire();

            // Stops the body dead at the blast point.
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            else if (body.rigidbody) body.rigidbody.velocity = Vector3.zero;

            var impactEffect = BrolyContent.BeamImpactEffect.For(attacker);
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = position, scale = radius }, true);
            if (hitTerrain) FighterCrater.SpawnNetworked(position, normal, CraterSize, BrolyContent.Crater);
            GiganticRage.ServerWakeAI(gameObject);
            // Removes only this component; the body stays in play.
            Destroy(this);
        }
    }

    // Broly's Lariat: a held rush that hits repeatedly and drains energy, ending in a finisher.
    public class LariatRush : FighterSkillState
    {
        public const float EnergyCost = 20f;
        public const float Cooldown = 1f;
        public const float RushDrainPerSecond = 15f;
        public const float RushHitDamage = 2.7f;
        public const float RushHitInterval = 0.15f;
        private const float RushAnimSpeed = 0.8f;

        public const float FinisherDamage = 6f;
        private const float MinTime = 1.1f;
        private const float MoveSpeed = 7f;
        private const float HitRadius = 3f;
        /// <summary>
        /// Counts down to the next rush hit; because it starts at zero, the first hit lands on the
        /// first authority tick.
        /// </summary>
        private float hitTimer;
        private uint loopSound;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnim("Body", "LariatRush", 0.05f);
            // Slows the rush animation; OnExit restores speedScale to 1 on every exit path.
            if (Animator) Animator.SetFloat("speedScale", RushAnimSpeed);
            loopSound = FighterUtil.PlaySound("Play_Broly_LariatRush_Loop", gameObject);
            AddArmor(40f);
            // Gravity is turned off only on the authority, which is also the only side that writes
            // the velocity each tick.
            if (isAuthority) DisableGravity();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            var forward = AimDirectionFlat;
            characterDirection.forward = forward;
            // On the ground the rush stays level; in the air it follows the full aim, so it can
            // climb or dive.
            var move = isGrounded ? forward : AimDirection;
            characterMotor.velocity = move * MoveSpeed;

            hitTimer -= Time.fixedDeltaTime;
            if (hitTimer <= 0f)
            {
                hitTimer = RushHitInterval;
                // The hit centre sits 1.8 ahead (3 − 1.2) and 0.8 up, so the radius-3 sphere
                // reaches about 4.8 in front of the fighter.
                HitSphere(transform.position + forward * (HitRadius - 1.2f) + Vector3.up * 0.8f, HitRadius, RushHitDamage, 0.5f,
                    move * 300f, 0f, DamageType.Stun1s, BrolyContent.MeleeHitEffect);
            }

            // For the first 1.1 s the rush cannot end and costs no energy.
            if (fixedAge < MinTime) return;
            if (Energy) Energy.Add(-RushDrainPerSecond * Time.fixedDeltaTime);
            // After that, energy drains at 15 per second. Releasing the key, running out of energy
            // or having no Energy component at all moves on to the finisher.
            bool holding = IsSkillKeyDown() && Energy && Energy.Current > 0f;
            if (!holding) outer.SetNextState(new LariatRushEnd());
        }

        public override void OnExit()
        {
            // Stops the loop whether the rush ended normally or was interrupted.
            FighterUtil.StopSound(ref loopSound);
            if (Animator) Animator.SetFloat("speedScale", 1f);
            base.OnExit();
        }

        /// <summary>
        /// Interrupts of Pain priority or stronger can cut the rush short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }

    // The Lariat's finisher: one heavy swing that launches whatever it hits.
    public class LariatRushEnd : FighterSkillState
    {
        private const float Duration = 0.75f;
        private const float HitTime = 0.28f;
        private const float Knockback = 4500f;
        /// <summary>
        /// Makes sure the single finisher swing fires only once.
        /// </summary>
        private bool hit;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnim("Body", "LariatRush_End", 0.06f);
            FighterUtil.PlayVoice("Play_Broly_LariatRush_Voice", gameObject);
            if (isAuthority)
            {
                DisableGravity();
                characterMotor.velocity = Vector3.zero;
                // The facing set here is later read back as the swing direction.
                characterDirection.forward = AimDirectionFlat;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // Zeroed again on every tick to hold the fighter in place for the whole swing.
            characterMotor.velocity = Vector3.zero;

            if (!hit && fixedAge >= HitTime)
            {
                hit = true;
                var forward = characterDirection.forward;
                // Hits 2.2 ahead and 0.8 up with radius 3.5; the force is the forward direction
                // tilted up by 0.3, left unnormalised and scaled by 4500.
                HitSphere(transform.position + forward * 2.2f + Vector3.up * 0.8f, 3.5f, LariatRush.FinisherDamage, 1f,
                    (forward + Vector3.up * 0.3f) * Knockback, 0f, DamageType.Generic, BrolyContent.MeleeHitEffect);
                FighterUtil.Shake(transform.position, 0.5f, 0.3f, 50f, 100f);
            }

            // After 0.75 s control returns to the main state.
            if (fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            PlayAnim("Body", "Idle", 0.2f);
            base.OnExit();
        }
    }
}
