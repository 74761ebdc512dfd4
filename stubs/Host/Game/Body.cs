// Stand-in for the game's character body parts: CharacterBody (stats, levels, buffs), buffs and their
// catalog, teams, hurtboxes, the input bank, CharacterDirection, the model locator and character model.
using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;

namespace RoR2;

public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Count }
public enum BuffIndex { None = -1 }

public class CharacterBody : MonoBehaviour
{
    [Flags] public enum BodyFlags { None = 0, IgnoreFallDamage = 1, Mechanical = 2 }

    public string baseNameToken, subtitleNameToken;
    public Color bodyColor = Color.white;
    public Texture portraitIcon;
    public BodyFlags bodyFlags;
    public bool isChampion;
    public float radius = 0.5f;
    public Transform coreTransform;   // when set, corePosition is its position

    public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseMaxShield, levelMaxShield;
    public float baseRegen = 1f, levelRegen = 0.2f, baseArmor, levelArmor;
    public float baseDamage = 12f, levelDamage = 2.4f, baseMoveSpeed = 7f, levelMoveSpeed;
    public float baseJumpPower = 15f, levelJumpPower, baseAcceleration = 80f;
    public int baseJumpCount = 1;
    public float baseCrit = 1f, levelCrit, baseAttackSpeed = 1f, levelAttackSpeed;
    public float sprintingSpeedMultiplier = 1.45f;

    public float maxHealth { get; private set; }
    public float maxShield { get; private set; }
    public float regen { get; private set; }
    public float armor { get; private set; }
    public float damage { get; private set; }
    public float moveSpeed { get; private set; }
    public float attackSpeed { get; private set; }
    public float crit { get; private set; }
    public float jumpPower { get; private set; }
    public float acceleration { get; private set; }
    public int maxJumpCount { get; private set; }

    private float _level = 1f;
    public float level { get => _level; set { _level = Mathf.Max(1f, value); statsDirty = true; } }
    public bool statsDirty;
    private bool _sprinting;
    public bool isSprinting { get => _sprinting; set { if (_sprinting != value) { _sprinting = value; statsDirty = true; } } }
    public bool isPlayerControlled { get; set; }
    public CharacterMaster master { get; set; }
    public float aimTimer;   // while positive the body faces where it aims
    /// <summary>
    /// hasEffectiveAuthority is always true in this stub. In the game it is true only on the
    /// instance that has authority over the body: the server for bodies without a player, or the
    /// owning client.
    /// </summary>
    public bool hasEffectiveAuthority => true;

    // Live state, not copied by Instantiate (each body has its own buffs).
    [NonSerialized] private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
    [NonSerialized] private readonly List<(BuffIndex index, float left)> timedBuffs = new List<(BuffIndex, float)>();

    private HealthComponent _health; private CharacterMotor _motor; private InputBankTest _input; private SkillLocator _skills;
    private TeamComponent _team; private ModelLocator _model; private Rigidbody _rigidbody; private CharacterDirection _direction;
    private T Find<T>(ref T slot) where T : Component { if (!slot) slot = GetComponent<T>(); return slot; }
    public HealthComponent healthComponent => Find(ref _health);
    public CharacterMotor characterMotor => Find(ref _motor);
    public InputBankTest inputBank => Find(ref _input);
    public SkillLocator skillLocator => Find(ref _skills);
    public TeamComponent teamComponent => Find(ref _team);
    public ModelLocator modelLocator => Find(ref _model);
    public Rigidbody rigidbody => Find(ref _rigidbody);
    public CharacterDirection characterDirection => Find(ref _direction);
    public HurtBoxGroup hurtBoxGroup
    {
        get
        {
            var model = modelLocator ? modelLocator.modelTransform : null;
            var group = model ? model.GetComponent<HurtBoxGroup>() : null;
            return group ? group : GetComponentInChildren<HurtBoxGroup>(true);
        }
    }

    /// <summary>
    /// Without a coreTransform this stub gives a point one metre above the transform. The game
    /// gives the transform's own position.
    /// </summary>
    public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position + Vector3.up;
    public Vector3 footPosition => transform.position;
    public bool hasCloakBuff => HasBuff(RoR2Content.Buffs.Cloak);

    private void Awake() => RecalculateStats();
    private void Start() => RecalculateStats();

    private void FixedUpdate()
    {
        if (aimTimer > 0f) aimTimer -= Time.fixedDeltaTime;
        for (int i = timedBuffs.Count - 1; i >= 0; i--)
        {
            var (index, left) = timedBuffs[i];
            left -= Time.fixedDeltaTime;
            if (left > 0f) { timedBuffs[i] = (index, left); continue; }
            timedBuffs.RemoveAt(i);
            RemoveBuff(index);
        }
        if (statsDirty) RecalculateStats();
    }

    public void SetAimTimer(float duration) => aimTimer = Mathf.Max(aimTimer, duration);
    public void MarkAllStatsDirty() => statsDirty = true;

    // Levels first, then every R2API stat hook's additions; health keeps the fraction it had.
    public void RecalculateStats()
    {
        statsDirty = false;
        float l = level - 1f;
        var a = RecalculateStatsAPI.Collect(this);
        maxHealth = Mathf.Max(1f, (baseMaxHealth + levelMaxHealth * l + a.baseHealthAdd) * (1f + a.healthMultAdd));
        maxShield = Mathf.Max(0f, (baseMaxShield + levelMaxShield * l + a.baseShieldAdd) * (1f + a.shieldMultAdd));
        regen = (baseRegen + levelRegen * l + a.baseRegenAdd) * (1f + a.regenMultAdd);
        armor = baseArmor + levelArmor * l + a.armorAdd;
        damage = (baseDamage + levelDamage * l + a.baseDamageAdd) * (1f + a.damageMultAdd);
        float speed = (baseMoveSpeed + levelMoveSpeed * l + a.baseMoveSpeedAdd) * (1f + a.moveSpeedMultAdd);
        moveSpeed = Mathf.Max(0f, speed * (isSprinting ? sprintingSpeedMultiplier : 1f));
        acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
        attackSpeed = (baseAttackSpeed + levelAttackSpeed * l + a.baseAttackSpeedAdd) * (1f + a.attackSpeedMultAdd);
        crit = baseCrit + levelCrit * l + a.critAdd;
        jumpPower = (baseJumpPower + levelJumpPower * l + a.baseJumpPowerAdd) * (1f + a.jumpPowerMultAdd);
        maxJumpCount = baseJumpCount;
        if (healthComponent) healthComponent.OnStatsChanged();
    }

    // Buffs, counted per BuffIndex; a buff without an index (never registered) is ignored.
    public int GetBuffCount(BuffIndex index) => buffs.TryGetValue(index, out int n) ? n : 0;
    public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
    public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
    public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

    public void SetBuffCount(BuffIndex index, int count)
    {
        if (index == BuffIndex.None) return;
        var def = BuffCatalog.GetBuffDef(index);
        if (def && !def.canStack) count = Mathf.Min(count, 1);
        count = Mathf.Max(0, count);
        if (GetBuffCount(index) == count) return;
        if (count == 0) buffs.Remove(index); else buffs[index] = count;
        statsDirty = true;
    }
    public void AddBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) + 1);
    public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
    public void RemoveBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) - 1);
    public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }

    // A stacking buff gets a new stack with its own timer; a non-stacking one has its timer renewed.
    public void AddTimedBuff(BuffDef buffDef, float duration)
    {
        if (!buffDef || buffDef.buffIndex == BuffIndex.None) return;
        var index = buffDef.buffIndex;
        if (!buffDef.canStack)
        {
            int i = timedBuffs.FindIndex(t => t.index == index);
            if (i >= 0) { timedBuffs[i] = (index, Mathf.Max(timedBuffs[i].left, duration)); return; }
            if (HasBuff(index)) return;   // held untimed: leave it
        }
        timedBuffs.Add((index, duration));
        AddBuff(index);
    }
    public void AddTimedBuff(BuffIndex index, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(index), duration);
}

public class BuffDef : ScriptableObject
{
    public Color buffColor = Color.white;
    public bool canStack, isDebuff, isHidden, isCooldown;
    public Sprite iconSprite;
    public BuffIndex buffIndex { get; set; } = BuffIndex.None;
}

public static class BuffCatalog
{
    internal static readonly List<BuffDef> list = new List<BuffDef>();
    public static IReadOnlyList<BuffDef> buffDefs => list;
    public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < list.Count ? list[(int)index] : null;

    // Gives the buff the next index; false when it already has one.
    public static bool Register(BuffDef def)
    {
        if (!def || def.buffIndex != BuffIndex.None) return false;
        def.buffIndex = (BuffIndex)list.Count;
        list.Add(def);
        return true;
    }
}

public static class RoR2Content
{
    public static class Buffs
    {
        public static readonly BuffDef HiddenInvincibility = Make("HiddenInvincibility", false);
        public static readonly BuffDef Immune = Make("Immune", false);
        public static readonly BuffDef Cloak = Make("Cloak", false);
        public static readonly BuffDef Slow50 = Make("Slow50", false, true);

        private static BuffDef Make(string name, bool stack, bool debuff = false)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = "bd" + name; def.canStack = stack; def.isDebuff = debuff;
            BuffCatalog.Register(def);
            return def;
        }
    }
}

public class TeamComponent : MonoBehaviour
{
    private TeamIndex _teamIndex = TeamIndex.None;
    public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    public static TeamIndex GetObjectTeam(GameObject gameObject)
    {
        if (!gameObject) return TeamIndex.None;
        var team = gameObject.GetComponent<TeamComponent>();
        if (team) return team.teamIndex;
        var filter = gameObject.GetComponent<TeamFilter>();
        return filter ? filter.teamIndex : TeamIndex.None;
    }
}

public class TeamFilter : MonoBehaviour
{
    public TeamIndex teamIndex = TeamIndex.None;
}

public class HurtBox : MonoBehaviour
{
    public HealthComponent healthComponent;
    public HurtBoxGroup hurtBoxGroup;
    public bool isBullseye;
    public Collider collider => GetComponent<Collider>();
    public TeamIndex teamIndex => healthComponent ? TeamComponent.GetObjectTeam(healthComponent.gameObject) : TeamIndex.None;
}

public class HurtBoxGroup : MonoBehaviour
{
    public HurtBox[] hurtBoxes = new HurtBox[0];
    public HurtBox mainHurtBox;
    public int bullseyeCount;
    // Turns every hurtbox collider on or off (off while dead).
    public void SetHurtBoxesActive(bool on)
    {
        foreach (var h in hurtBoxes) if (h && h.collider) h.collider.enabled = on;
    }
}

public class InputBankTest : MonoBehaviour
{
    public struct ButtonState
    {
        public bool down, wasDown;
        public bool justPressed => down && !wasDown;
        public bool justReleased => !down && wasDown;
        public void PushState(bool newState) { wasDown = down; down = newState; }
    }

    public ButtonState skill1, skill2, skill3, skill4, jump, sprint, interact, activateEquipment;
    public Vector3 moveVector;
    private Vector3 _aim = Vector3.forward;
    private Vector3? _origin;
    public Vector3 aimDirection { get => _aim; set => _aim = value.sqrMagnitude > 1e-8f ? value.normalized : _aim; }
    public Vector3 aimOrigin
    {
        get { if (_origin.HasValue) return _origin.Value; var body = GetComponent<CharacterBody>(); return body ? body.corePosition : transform.position; }
        set => _origin = value;
    }
    public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
}

// Turns the body (its transform, about the vertical) toward moveVector at turnSpeed degrees a second.
public class CharacterDirection : MonoBehaviour
{
    public Vector3 moveVector;
    public float turnSpeed = 720f;
    public Transform targetTransform;
    private Transform Target => targetTransform ? targetTransform : transform;

    public Vector3 forward
    {
        get => Target.forward;
        set
        {
            value.y = 0f;
            if (value.sqrMagnitude < 1e-6f) return;
            Target.rotation = Quaternion.LookRotation(value.normalized, Vector3.up);
            moveVector = Vector3.zero;
        }
    }

    private void FixedUpdate()
    {
        var flat = new Vector3(moveVector.x, 0f, moveVector.z);
        if (flat.sqrMagnitude < 1e-4f) return;
        var want = Quaternion.LookRotation(flat.normalized, Vector3.up);
        Target.rotation = Quaternion.RotateTowards(Target.rotation, want, turnSpeed * Time.fixedDeltaTime);
    }
}

public class ModelLocator : MonoBehaviour
{
    private Transform _modelTransform;
    public Transform modelTransform { get => _modelTransform; set => _modelTransform = value; }
    public Transform modelBaseTransform;
}

public class CharacterModel : MonoBehaviour
{
    [Serializable]
    public struct RendererInfo
    {
        public Renderer renderer;
        public Material defaultMaterial;
        public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
        public bool ignoreOverlays;
    }
    public CharacterBody body;
    public RendererInfo[] baseRendererInfos = new RendererInfo[0];
}
