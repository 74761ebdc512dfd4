/*
 * Turns a fired ball into a projectile whose size follows a scale read from its owner. Once the
 * owner is known, the projectile releases the owner's held ball and scales its ghost to match. On
 * the server it blasts a small sphere every 0.25 s along its path. It detonates when its sphere
 * overlaps world geometry that is not part of a character, or when a fuse runs out; that fuse
 * starts the first time it overlaps an enemy champion. Explode fires the full blast and leaves a
 * GiganticNovaPillar, which for 1.5 s blasts a column of spheres above that point and then
 * destroys itself.
 */
using BepInEx;
using FaintAnimeUtilities;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BrolyMod
{
    // The projectile itself - carries the resolved scale and the boss fuse.
    public class GiganticNovaProjectile : MonoBehaviour
    {
        /// <summary>
        /// The contact radius grows linearly with scale: at scale 2 it is 6 m, and the in-flight
        /// trickle blast uses 1.5 times that, 9 m.
        /// </summary>
        private float CollisionRadius => 3f * scale;

        private ProjectileController controller;
        private ProjectileDamage projectileDamage;
        /// <summary>
        /// Stays 1 until Update finds the owner; the overlap checks and Explode use whatever value
        /// is set by then.
        /// </summary>
        private float scale = 1f;
        /// <summary>
        /// A negative value means no fuse is running; FixedUpdate sets it on the first boss contact
        /// and counts it down.
        /// </summary>
        private float bossFuse = -1f;

        /// <summary>
        /// Together with primal, picks which variant of the explosion and pillar effects is
        /// spawned.
        /// </summary>
        public bool red;
        public bool primal;
        private GameObject owner;

        private float passThroughTimer;
        private bool exploded;
        private ProjectileSimple simple;

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();

            // Every collider on the projectile and its children is removed, so only the overlap
            // queries in FixedUpdate decide impact, not physics contacts.
            foreach (Collider c in GetComponentsInChildren<Collider>())
                Object.Destroy(c);

            simple = GetComponent<ProjectileSimple>();
            if ((bool) simple)
            {
                // updateAfterFiring lets the later change to desiredForwardSpeed take effect while
                // the projectile is already flying.
                simple.lifetime = 30f;
                simple.updateAfterFiring = true;
            }
        }

        private void Update()
        {
            // Retried every frame until the controller reports an owner; only then are the scale
            // and the held-ball release applied.
            if (!owner)
            {
                owner = controller ? controller.owner : null;

                if (!owner) return;

                scale = GiganticNova.GetScale(owner);

                // Once fired, the ball is no longer held.
                GiganticNova.DropHeldBall(owner);
            }

            // The ghost visual follows the scale too.
            if ((bool) controller && (bool) controller.ghost)
                controller.ghost.gameObject.transform.localScale = Vector3.one * scale;
        }

        private void FixedUpdate()
        {
            // Damage and detonation run only on the server, and wait for the owner so that team,
            // scale and area multiplier are known; once exploded is set nothing here runs again.
            if (!(NetworkServer.active && !exploded) || !owner) return;

            // Deal a trickle of damage to whatever overlaps as it flies.
            passThroughTimer -= Time.fixedDeltaTime;
            // The timer starts at 0, so the first trickle fires on the first server tick, then
            // every 0.25 s at 10% of the projectile damage with proc 0.25.
            if (passThroughTimer <= 0f)
            {
                passThroughTimer = 0.25f;
                Blast(transform.position, CollisionRadius * 1.5f, projectileDamage.damage * 0.1f, 0.25f);
            }

            // The terrain check comes before the boss check, so reaching the ground detonates at
            // once even while a fuse is still counting.
            if (TouchingTerrain())
            {
                Explode();
                return;
            }

            // Touching a boss starts a short fuse, then it detonates.
            if (bossFuse < 0f && TouchingBoss())
            {
                // The fuse length comes from the scale, and the bossFuse < 0 test keeps a running
                // fuse from being restarted by later contact.
                bossFuse = GiganticNova.BossFuseFor(scale);
                
                // The closing burst is slower than the first flight.
                if (simple) simple.desiredForwardSpeed = 0.6f;
            }

            if (bossFuse >= 0f)
            {
                bossFuse -= Time.fixedDeltaTime;
                if (bossFuse <= 0f) Explode();
            }
        }

        // Overlap the world layer every fixed frame; anything that is not a character counts as terrain.
        private bool TouchingTerrain()
        {
            // Triggers are ignored, and any world-layer collider without a CharacterBody above it
            // counts as terrain.
            Collider[] hits = Physics.OverlapSphere(transform.position, CollisionRadius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

            foreach (Collider c in hits)
                if (!c.GetComponentInParent<CharacterBody>())
                    return true;

            return false;
        }

        // Looks for an enemy HurtBox whose body is a champion.
        private bool TouchingBoss()
        {
            // Hurtboxes on the owner's team or without a HealthComponent are skipped; the first
            // enemy champion found ends the search.
            TeamIndex team = TeamComponent.GetObjectTeam(owner);

            foreach (Collider c in Physics.OverlapSphere(transform.position, CollisionRadius, LayerIndex.entityPrecise.mask))
            {
                HurtBox hb = c.GetComponent<HurtBox>();
                if (!hb || hb.teamIndex == team || !hb.healthComponent) continue;

                CharacterBody body = hb.healthComponent.body;
                if (body && body.isChampion) return true;
            }

            return false;
        }

        private void Explode()
        {
            // Set before anything else so FixedUpdate stops at once, although Destroy only takes
            // effect at the end of the frame.
            exploded = true;

            // With a blast scale and area multiplier of 1 this is 18 m, and the pillar then burns
            // in 9 m spheres.
            float radius = 18f * GiganticNova.BlastScaleFor(scale) * FighterUtil.AreaMult(owner);
            Vector3 at = transform.position;

            FighterUtil.SpawnNetworkedEffect(BrolyContent.NovaExplosionEffect.Get(red, primal), at, radius);

            // The main blast deals the full projectile damage with proc 1.
            Blast(at, radius, projectileDamage.damage, 1f);

            // The pillar of the same colour rises from the blast point, and burns what is in it for a moment.
            GameObject pillarObj = new GameObject("GiganticNovaPillar");
            pillarObj.transform.position = at;

            GiganticNovaPillar pillar = pillarObj.AddComponent<GiganticNovaPillar>();
            pillar.owner = owner;
            pillar.radius = radius * 0.5f;
            // Each tick deals 6% of the projectile damage; at 0.25 s ticks over 1.5 s that is six
            // or seven ticks per sphere.
            pillar.damagePerTick = projectileDamage.damage * 0.06f;
            pillar.crit = projectileDamage.crit;

            FighterUtil.SpawnNetworkedEffect(BrolyContent.NovaPillarEffect.Get(red, primal), at, radius * 0.5f);

            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Shared blast with no falloff and a fixed force of 800 that never hits the owner; crit
        /// follows the projectile's roll.
        /// </summary>
        private void Blast(Vector3 position, float radius, float damage, float proc)
        {
            new BlastAttack()
            {
                attacker = owner,
                inflictor = gameObject,
                teamIndex = TeamComponent.GetObjectTeam(owner),
                baseDamage = damage,
                baseForce = 800f,
                position = position,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = proc,
                crit = projectileDamage.crit,
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageType.Generic,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }
    }

    // The burning pillar after the blast.
    public class GiganticNovaPillar : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds, counted by age in FixedUpdate.
        /// </summary>
        private const float Duration = 1.5f;

        public GameObject owner;
        public float damagePerTick;
        public bool crit;
        /// <summary>
        /// Explode overwrites this default with half the explosion radius.
        /// </summary>
        public float radius = 8f;

        private float age;
        private float tickTimer;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;

            // The pillar also ends as soon as its owner is gone, because every blast takes its
            // attacker and team from the owner.
            if (age >= Duration || !owner)
            {
                Object.Destroy(gameObject);
                return;
            }

            // tickTimer starts at 0, so the first column of blasts fires on the first tick.
            tickTimer -= Time.fixedDeltaTime;
            if (tickTimer > 0f) return;

            tickTimer = 0.25f;

            // Burns the whole column up to 40 m, not just its base.
            for (float y = 0f; y <= 40f; y += radius * 2f)
            {
                // There is no base force, but every hit pushes upward with a bonus force of 600,
                // at proc 0.2.
                new BlastAttack()
                {
                    attacker = owner,
                    inflictor = gameObject,
                    teamIndex = TeamComponent.GetObjectTeam(owner),
                    baseDamage = damagePerTick,
                    baseForce = 0f,
                    bonusForce = Vector3.up * 600f,
                    position = transform.position + Vector3.up * y,
                    radius = radius,
                    falloffModel = BlastAttack.FalloffModel.None,
                    procCoefficient = 0.2f,
                    crit = crit,
                    damageType = DamageType.Generic,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
            }
        }
    }
}
