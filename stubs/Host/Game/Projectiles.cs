// Stand-in for the game's projectiles (RoR2.Projectile): firing through ProjectileManager, the controller
// and its ghost, damage, straight flight (ProjectileSimple) and exploding on contact or at the end of its
// lifetime (ProjectileImpactExplosion).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile;

public struct FireProjectileInfo
{
    public GameObject projectilePrefab, owner, target;
    public Vector3 position;
    public Quaternion rotation;
    public float damage, force;
    public bool crit;
    public DamageColorIndex damageColorIndex;
    public bool useSpeedOverride, useFuseOverride;
    private float _speed, _fuse;
    public float speedOverride { get => _speed; set { _speed = value; useSpeedOverride = value >= 0f; } }
    public float fuseOverride { get => _fuse; set { _fuse = value; useFuseOverride = value >= 0f; } }
}

public static class ProjectileCatalog
{
    internal static readonly List<GameObject> list = new List<GameObject>();
    public static IReadOnlyList<GameObject> projectilePrefabs => list;
    public static int GetProjectileIndex(GameObject prefab) => list.IndexOf(prefab);
}

public class ProjectileManager
{
    public static readonly ProjectileManager instance = new ProjectileManager();
    public static readonly List<GameObject> Fired = new List<GameObject>();   // host-only: every projectile fired

    /// <summary>
    /// info.target is ignored here; the game passes it to the projectile's
    /// ProjectileTargetComponent.
    /// </summary>
    public void FireProjectile(FireProjectileInfo info)
    {
        if (!info.projectilePrefab) return;
        var rotation = info.rotation.x == 0f && info.rotation.y == 0f && info.rotation.z == 0f && info.rotation.w == 0f ? Quaternion.identity : info.rotation;
        var go = Object.Instantiate(info.projectilePrefab, info.position, rotation);
        var controller = go.GetComponent<ProjectileController>();
        if (controller) controller.owner = info.owner;
        var filter = go.GetComponent<TeamFilter>();
        if (filter) filter.teamIndex = TeamComponent.GetObjectTeam(info.owner);
        var damage = go.GetComponent<ProjectileDamage>();
        if (damage)
        {
            damage.damage = info.damage; damage.force = info.force; damage.crit = info.crit;
            damage.damageColorIndex = info.damageColorIndex;
        }
        var simple = go.GetComponent<ProjectileSimple>();
        if (simple && info.useSpeedOverride) simple.desiredForwardSpeed = info.speedOverride;
        var explosion = go.GetComponent<ProjectileImpactExplosion>();
        if (explosion && info.useFuseOverride) explosion.lifetime = info.fuseOverride;
        Fired.Add(go);
    }
}

public class ProjectileController : MonoBehaviour
{
    public GameObject owner, ghostPrefab;
    public ProjectileGhostController ghost;
    public float procCoefficient = 1f;
    public string startSound;
    public TeamFilter teamFilter => GetComponent<TeamFilter>();
    public Rigidbody rigidbody => GetComponent<Rigidbody>();

    private void Start()
    {
        Util.PlaySound(startSound, gameObject);
        if (!ghostPrefab || ghost) return;
        var copy = Object.Instantiate(ghostPrefab, transform.position, transform.rotation);
        ghost = copy.GetComponent<ProjectileGhostController>();
        if (!ghost) ghost = copy.AddComponent<ProjectileGhostController>();
        ghost.authorityTransform = transform;
    }

    private void OnDestroy()
    {
        if (ghost) Object.Destroy(ghost.gameObject);
    }
}

// The projectile's visible part: follows it, and goes when it goes.
public class ProjectileGhostController : MonoBehaviour
{
    public Transform authorityTransform;
    private void Update() => Follow();
    private void LateUpdate() => Follow();
    private void Follow()
    {
        if (!authorityTransform) { Destroy(gameObject); return; }
        transform.position = authorityTransform.position;
        transform.rotation = authorityTransform.rotation;
    }
}

public class ProjectileDamage : MonoBehaviour
{
    public float damage, force;
    public bool crit;
    public DamageType damageType;
    public DamageColorIndex damageColorIndex;
}

// Flies along its forward at desiredForwardSpeed; removed after lifetime.
public class ProjectileSimple : MonoBehaviour
{
    public float lifetime = 5f, desiredForwardSpeed;
    public bool updateAfterFiring;
    private float age;

    private Vector3 Velocity => transform.forward * desiredForwardSpeed;
    private void Start() => Push();
    private void Push()
    {
        var body = GetComponent<Rigidbody>();
        if (body) body.velocity = Velocity;
    }

    private void FixedUpdate()
    {
        if (updateAfterFiring) Push();
        var body = GetComponent<Rigidbody>();
        if (!body || body.isKinematic) transform.position += Velocity * Time.fixedDeltaTime;
        age += Time.fixedDeltaTime;
        if (age >= lifetime) Destroy(gameObject);
    }
}

// Each tick checks the path flown since the last tick against the world and enemy hurtboxes, using its
// SphereCollider's radius (no collider, no contact; a world surface counts only while it moves into it, not
// along or away from one it already touches); explodes on contact (per destroyOnWorld / destroyOnEnemy) or
// when its lifetime runs out.
public class ProjectileImpactExplosion : MonoBehaviour
{
    public GameObject impactEffect;
    public float blastRadius = 5f, blastDamageCoefficient = 1f, blastProcCoefficient = 1f, lifetime = 5f;
    public Vector3 bonusBlastForce;
    public bool destroyOnEnemy = true, destroyOnWorld;
    public string explosionSoundString;
    public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
    public bool exploded { get; private set; }
    private float age;
    private Vector3? last;

    /// <summary>
    /// Contact is found here by polling overlaps each tick; in the game, ProjectileController
    /// passes collision callbacks on to ProjectileImpactExplosion as impacts.
    /// </summary>
    private void FixedUpdate()
    {
        if (exploded) return;
        Vector3 now = transform.position;
        Vector3 from = last ?? now;
        last = now;
        var sphere = GetComponent<SphereCollider>();
        if (sphere && sphere.enabled && (destroyOnWorld || destroyOnEnemy))
        {
            float r = sphere.radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Max(Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z)));
            float length = Vector3.Distance(from, now);
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / Mathf.Max(0.1f, r)));
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(from, now, (float)i / steps);
                if ((destroyOnWorld && TouchesWorld(Vector3.Lerp(from, now, (float)(i - 1) / steps), p, r)) || (destroyOnEnemy && TouchesEnemy(p, r))) { Detonate(p); return; }
            }
        }
        age += Time.fixedDeltaTime;
        if (age >= lifetime) Detonate(now);
    }

    private bool TouchesWorld(Vector3 before, Vector3 p, float r)
    {
        foreach (var c in Physics.OverlapSphere(p, r, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            if (!c.transform.IsChildOf(transform) && Vector3.Distance(c.ClosestPoint(p), p) < Vector3.Distance(c.ClosestPoint(before), before) - 0.0001f) return true;
        return false;
    }

    private bool TouchesEnemy(Vector3 p, float r)
    {
        var filter = GetComponent<TeamFilter>();
        var team = filter ? filter.teamIndex : TeamIndex.None;
        var controller = GetComponent<ProjectileController>();
        var owner = controller ? controller.owner : null;
        foreach (var c in Physics.OverlapSphere(p, r, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            var box = c.GetComponent<HurtBox>();
            if (!box || !box.healthComponent || !box.healthComponent.alive) continue;
            if (box.healthComponent.gameObject == owner || (team != TeamIndex.None && box.teamIndex == team)) continue;
            return true;
        }
        return false;
    }

    public void Detonate() => Detonate(transform.position);

    private void Detonate(Vector3 at)
    {
        if (exploded) return;
        exploded = true;
        transform.position = at;
        var controller = GetComponent<ProjectileController>();
        var damage = GetComponent<ProjectileDamage>();
        var filter = GetComponent<TeamFilter>();
        if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = at, scale = blastRadius, rotation = transform.rotation }, true);
        Util.PlaySound(explosionSoundString, gameObject);
        if (blastRadius > 0f)
            new BlastAttack
            {
                attacker = controller ? controller.owner : null, inflictor = gameObject, teamIndex = filter ? filter.teamIndex : TeamIndex.None,
                position = at, radius = blastRadius, baseDamage = (damage ? damage.damage : 0f) * blastDamageCoefficient,
                baseForce = damage ? damage.force : 0f, bonusForce = bonusBlastForce, crit = damage && damage.crit,
                procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient, falloffModel = falloffModel,
                damageType = damage ? damage.damageType : DamageType.Generic, damageColorIndex = damage ? damage.damageColorIndex : DamageColorIndex.Default
            }.Fire();
        Destroy(gameObject);
    }
}
