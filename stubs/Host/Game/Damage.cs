// Stand-in for the game's damage: HealthComponent (armour, crit, barrier, invincibility, death), stun on
// hurt, DamageInfo/DamageReport, BlastAttack, GlobalEventManager's damage events, layers and Util.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2;

[Flags]
public enum DamageType : uint
{
    Generic = 0, NonLethal = 1, BypassArmor = 2, Stun1s = 4, SlowOnHit = 8, AOE = 16, Silent = 32, FallDamage = 64, BypassBlock = 128
}
public enum DamageColorIndex : byte { Default, Heal, Item, WeakPoint, Bleed }
public enum AttackerFiltering { Default, AlwaysHitSelf, NeverHitSelf }

public class DamageInfo
{
    public GameObject attacker, inflictor;
    public float damage, procCoefficient = 1f;
    public bool crit, rejected, canRejectForce = true;
    public Vector3 position, force;
    public DamageType damageType;
    public DamageColorIndex damageColorIndex;
}

public class DamageReport
{
    public readonly DamageInfo damageInfo;
    public readonly HealthComponent victim;
    public readonly CharacterBody victimBody, attackerBody;
    public readonly GameObject attacker;
    public readonly TeamIndex attackerTeamIndex;
    public readonly float damageDealt, combinedHealthBeforeDamage;
    public bool isFallDamage => (damageInfo.damageType & DamageType.FallDamage) != 0;

    public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
    {
        this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
        this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
        attacker = damageInfo.attacker;
        attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
        victimBody = victim ? victim.body : null;
    }
}

public class HealthComponent : MonoBehaviour
{
    public float health, shield, barrier;
    public bool godMode;
    private bool initialized, dead;
    private float lastFullHealth, lastFullShield;

    public CharacterBody body => GetComponent<CharacterBody>();
    public float fullHealth => body ? body.maxHealth : 0f;
    public float fullShield => body ? body.maxShield : 0f;
    public float fullCombinedHealth => fullHealth + fullShield;
    public float combinedHealth => health + shield + barrier;
    public bool alive => initialized && !dead && health > 0f;

    private void Awake() => OnStatsChanged();

    // Called by RecalculateStats: fills the body up the first time, later keeps each pool's fraction.
    internal void OnStatsChanged()
    {
        if (!body || fullHealth <= 0f || dead) return;
        if (!initialized)
        {
            initialized = true;
            health = fullHealth; shield = fullShield;
        }
        else
        {
            if (lastFullHealth > 0f) health = Mathf.Min(health / lastFullHealth * fullHealth, fullHealth);
            shield = lastFullShield > 0f ? shield / lastFullShield * fullShield : Mathf.Min(shield, fullShield);
        }
        lastFullHealth = fullHealth; lastFullShield = fullShield;
    }

    private void FixedUpdate()
    {
        if (!alive) return;
        float dt = Time.fixedDeltaTime;
        if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullCombinedHealth / 30f * dt);
        float regen = body ? body.regen : 0f;
        if (regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + regen * dt);
    }

    public void AddBarrier(float value)
    {
        if (alive) barrier = Mathf.Clamp(barrier + value, 0f, fullCombinedHealth);
    }

    public float Heal(float amount, bool nonRegen = true)
    {
        if (!alive || amount <= 0f) return 0f;
        float before = health;
        health = Mathf.Min(fullHealth, health + amount);
        return health - before;
    }

    public void TakeDamage(DamageInfo damageInfo)
    {
        if (damageInfo == null || !alive || godMode) return;
        var b = body;
        if (b && (b.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || b.HasBuff(RoR2Content.Buffs.Immune)))
        {
            damageInfo.rejected = true;
            return;
        }
        float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
        if (b && (damageInfo.damageType & DamageType.BypassArmor) == 0)
        {
            float armor = b.armor;
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
        }
        amount = Mathf.Max(0f, amount);
        float before = combinedHealth, left = amount;
        float taken = Mathf.Min(barrier, left); barrier -= taken; left -= taken;
        taken = Mathf.Min(shield, left); shield -= taken; left -= taken;
        if ((damageInfo.damageType & DamageType.NonLethal) != 0) left = Mathf.Min(left, Mathf.Max(0f, health - 1f));
        health -= left;

        if (damageInfo.force != Vector3.zero)
        {
            var motor = b ? b.characterMotor : null;
            if (motor) motor.ApplyForce(damageInfo.force);
            else if (b && b.rigidbody) b.rigidbody.AddForce(damageInfo.force, ForceMode.Impulse);
        }

        var report = new DamageReport(damageInfo, this, amount, before);
        bool died = health <= 0f;
        if (died) Die();
        else { var hurt = GetComponent<SetStateOnHurt>(); if (hurt) hurt.OnTakeDamageServer(report); }
        GlobalEventManager.RaiseDamageDealt(report);
        if (died) GlobalEventManager.RaiseDeath(report);
    }

    // Dead: hurtboxes off, the Body machine into the death state (which removes the body), others idle.
    private void Die()
    {
        dead = true;
        health = 0f; barrier = 0f;
        var b = body;
        var group = b ? b.hurtBoxGroup : null;
        if (group) group.SetHurtBoxesActive(false);
        foreach (var machine in GetComponents<EntityStateMachine>())
            machine.SetState(machine.customName == "Body" ? (EntityState)new GenericCharacterDeath() : new Idle());
    }
}

// Stuns its body's state machine on request, and on any hit carrying DamageType.Stun1s.
public class SetStateOnHurt : MonoBehaviour
{
    public EntityStateMachine targetStateMachine;
    public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    public bool canBeStunned = true, canBeFrozen = true, canBeHitStunned = true;

    private EntityStateMachine Machine => targetStateMachine ? targetStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");

    public void SetStun(float duration)
    {
        var machine = Machine;
        var health = GetComponent<HealthComponent>();
        if (!machine || (health && !health.alive)) return;
        if ((machine.nextState ?? machine.state) is StunState stun)   // a stun running or about to start is lengthened
        {
            stun.stunDuration = Mathf.Max(stun.stunDuration, stun.fixedAge + duration);
            return;
        }
        if (!machine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun)) return;
        foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
    }

    internal void OnTakeDamageServer(DamageReport report)
    {
        if (canBeStunned && (report.damageInfo.damageType & DamageType.Stun1s) != 0) SetStun(1f);
    }
}

// Lives on its own kept GameObject, made when first asked for.
public class GlobalEventManager : MonoBehaviour
{
    private static GlobalEventManager _instance;
    public static GlobalEventManager instance
    {
        get
        {
            if (_instance) return _instance;
            var go = new GameObject("GlobalEventManager");
            DontDestroyOnLoad(go);
            return _instance = go.AddComponent<GlobalEventManager>();
        }
    }
    public static event Action<DamageReport> onServerDamageDealt;
    public static event Action<DamageReport> onCharacterDeathGlobal;
    internal static void RaiseDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    internal static void RaiseDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);

    // On-hit effects carried by the damage (there are no items here): SlowOnHit slows for 2 s.
    public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
    {
        if (damageInfo == null || damageInfo.rejected || !victim) return;
        var body = victim.GetComponent<CharacterBody>();
        if (body && (damageInfo.damageType & DamageType.SlowOnHit) != 0) body.AddTimedBuff(RoR2Content.Buffs.Slow50, 2f);
    }
    /// <summary>
    /// Empty in this stub, so no on-hit effects run; the game's version triggers item effects on
    /// every hit.
    /// </summary>
    public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
}

public class BlastAttack
{
    public enum FalloffModel { None, Linear, SweetSpot }
    public struct Result { public int hitCount; }

    public GameObject attacker, inflictor;
    public TeamIndex teamIndex = TeamIndex.None;
    public Vector3 position, bonusForce;
    public float radius, baseDamage, baseForce, procCoefficient = 1f;
    public FalloffModel falloffModel = FalloffModel.Linear;
    public bool crit;
    public DamageColorIndex damageColorIndex;
    public DamageType damageType;
    public AttackerFiltering attackerFiltering;

    // Each body whose hurtbox colliders (entityPrecise) meet the sphere is hit once, at its nearest hurtbox.
    public Result Fire()
    {
        var nearest = new Dictionary<HealthComponent, (float distance, Vector3 point)>();
        var order = new List<HealthComponent>();
        foreach (var c in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            var box = c.GetComponent<HurtBox>();
            var health = box ? box.healthComponent : null;
            if (!health || !health.alive) continue;
            bool self = attacker && health.gameObject == attacker;
            if (self && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
            if (!(self && attackerFiltering == AttackerFiltering.AlwaysHitSelf) && teamIndex != TeamIndex.None && box.teamIndex == teamIndex) continue;
            Vector3 point = c.bounds.ClosestPoint(position);
            float d = Vector3.Distance(point, position);
            if (!nearest.TryGetValue(health, out var known)) order.Add(health);
            else if (known.distance <= d) continue;
            nearest[health] = (d, point);
        }
        foreach (var health in order)
        {
            var (distance, point) = nearest[health];
            float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / Mathf.Max(radius, 0.001f))
                          : falloffModel == FalloffModel.SweetSpot ? (distance > radius * 0.5f ? 0.25f : 1f) : 1f;
            var b = health.body;
            Vector3 away = (b ? b.corePosition : health.transform.position) - position;
            if (away.sqrMagnitude < 1e-6f) away = Vector3.up;
            var info = new DamageInfo
            {
                attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit, position = point,
                force = away.normalized * (baseForce * falloff) + bonusForce, procCoefficient = procCoefficient,
                damageType = damageType | DamageType.AOE, damageColorIndex = damageColorIndex
            };
            health.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
            GlobalEventManager.instance.OnHitAll(info, health.gameObject);
        }
        return new Result { hitCount = order.Count };
    }
}

public struct LayerIndex
{
    public int intVal;
    public LayerIndex(int layer) { intVal = layer; }
    public int mask => intVal >= 0 ? 1 << intVal : 0;
    public static readonly LayerIndex defaultLayer = new LayerIndex(0), world = new LayerIndex(11), entityPrecise = new LayerIndex(13),
        projectile = new LayerIndex(14), fakeActor = new LayerIndex(22);
}

public static class Util
{
    public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => QuaternionSafeLookRotation(forward, Vector3.up);
    public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards)
    {
        if (forward.sqrMagnitude < 1e-8f) return Quaternion.identity;
        if (Vector3.Cross(forward, upwards).sqrMagnitude < 1e-8f) upwards = Mathf.Abs(forward.normalized.y) > 0.9f ? Vector3.forward : Vector3.up;
        return Quaternion.LookRotation(forward, upwards);
    }
    public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
    /// <summary>
    /// The luck and effectOriginMaster arguments are ignored here, so this is one plain roll; in
    /// the game, luck adds extra rolls.
    /// </summary>
    public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        => percentChance >= 100f || (percentChance > 0f && UnityEngine.Random.value * 100f < percentChance);
    public static Vector3 GetCorePosition(CharacterBody body) => body ? body.corePosition : Vector3.zero;
    public static Vector3 GetCorePosition(GameObject gameObject)
    {
        if (!gameObject) return Vector3.zero;
        var body = gameObject.GetComponent<CharacterBody>();
        return body ? body.corePosition : gameObject.transform.position;
    }
}
