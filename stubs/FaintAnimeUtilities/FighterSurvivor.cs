// Small working replacement of the helper library FaintAnimeUtilities: the survivor base (body prefab builder, skins, audio names, identity, Ki skill defs).
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace FaintAnimeUtilities;

public abstract class FighterSurvivor
{
    public virtual string SurvivorId => "FIGHTER";
    public virtual string BodyName => "FighterBody";
    public virtual string DisplayName => "Fighter";
    public virtual string Subtitle => "";
    public virtual Color SurvivorColor => Color.white;
    public virtual Color MenuAccentColor => Color.white;
    public virtual float SortPosition => 100f;
    public virtual float ModelHeight => 2f;
    public virtual string DefaultSkinName => "Default";
    public virtual string DefaultSkinId => "DEFAULT";
    public virtual FighterSkin[] ExtraSkins => new FighterSkin[0];
    public virtual string DeathSound => null;
    public virtual string MenuIntroVoice => null;
    public virtual string OutroText => "...and so they left.";
    public virtual string OutroFailureText => "...and so they vanished.";
    public virtual string Description => "";
    public virtual float BaseMaxEnergy => 100f;
    public virtual float MaxEnergyPerLevel => 0f;
    public virtual float EnergyRegenPerSecond => 1f;
    public virtual FighterAudio Audio => null;
    public virtual GameObject HoverEffect => null;
    public virtual GameObject FlightBoostEffect => null;
    public virtual GameObject BaseChargeAura => null;
    public virtual GameObject MeleeHitEffect => null;
    public virtual FighterCrater.Style Crater => null;
    public virtual GameObject MeleeSwingEffect => null;
    public virtual string PassiveName => null;
    public virtual string PassiveDescription => null;
    public virtual Sprite PassiveIcon => null;

    protected virtual GameObject LoadModel() => null;
    protected virtual Texture LoadPortrait() => null;
    protected virtual void SetupStats(CharacterBody body) { }
    protected virtual void AddExtraComponents(GameObject body) { }
    protected virtual List<FormDef> CreateForms() => new List<FormDef> { new FormDef { displayName = "Base Form", abbreviation = "BASE" } };
    protected virtual void SetupSkills(SkillLocator locator, SkillFamily primary, SkillFamily secondary, SkillFamily utility, SkillFamily special) { }

    public GameObject BodyPrefab { get; private set; }
    public GameObject DisplayPrefab { get; private set; }
    // Menus show tall fighters shrunk to a common height.
    public float MenuScale { get; private set; } = 1f;
    public List<FormDef> Forms { get; private set; }
    // The default skin first, then ExtraSkins (same order as the ModelSkinController's skins).
    public FighterSkin[] Skins { get; private set; }
    public FighterAudio AudioOrEmpty => Audio ?? new FighterAudio();

    string Token(string what) => SurvivorId + "_" + what;

    public void Initialize()
    {
        if (BodyPrefab) return;
        Forms = CreateForms() ?? new List<FormDef>();
        if (Forms.Count == 0) Forms.Add(new FormDef { displayName = "Base Form", abbreviation = "BASE" });

        LanguageAPI.Add(Token("NAME"), DisplayName);
        LanguageAPI.Add(Token("SUBTITLE"), Subtitle);
        LanguageAPI.Add(Token("DESCRIPTION"), Description);
        LanguageAPI.Add(Token("OUTRO_FLAVOR"), OutroText);
        LanguageAPI.Add(Token("OUTRO_FAILURE"), OutroFailureText);

        // The body root is parented under the prefab root before any component goes on, so nothing wakes up.
        var go = new GameObject(BodyName);
        go.transform.SetParent(GameHost.Host.PrefabRoot, false);

        var body = go.AddComponent<CharacterBody>();
        body.baseNameToken = Token("NAME");
        body.subtitleNameToken = Token("SUBTITLE");
        body.bodyColor = SurvivorColor;
        SetupStats(body);
        body.portraitIcon = LoadPortrait();

        var health = go.AddComponent<HealthComponent>();
        var motor = go.AddComponent<CharacterMotor>();
        motor.mass = 100f;
        var direction = go.AddComponent<CharacterDirection>();
        direction.turnSpeed = 720f;
        go.AddComponent<InputBankTest>();
        go.AddComponent<TeamComponent>();

        var bodyMachine = go.AddComponent<EntityStateMachine>();
        bodyMachine.customName = "Body";
        bodyMachine.initialStateType = new SerializableEntityStateType(typeof(FighterMainState));
        bodyMachine.mainStateType = new SerializableEntityStateType(typeof(FighterMainState));
        var weaponMachine = go.AddComponent<EntityStateMachine>();
        weaponMachine.customName = "Weapon";
        weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
        weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));

        var onHurt = go.AddComponent<SetStateOnHurt>();
        onHurt.targetStateMachine = bodyMachine;
        onHurt.canBeStunned = true;
        onHurt.canBeFrozen = true;
        onHurt.canBeHitStunned = false;

        // Model: ModelBase (what the locator turns/tilts) > the model (Animator, CharacterModel, skins, hurtboxes).
        var modelBase = new GameObject("ModelBase");
        modelBase.transform.SetParent(go.transform, false);
        GameObject modelPrefab = LoadModel();
        GameObject model;
        if (modelPrefab)
        {
            model = Object.Instantiate(modelPrefab, modelBase.transform, false);
            model.name = modelPrefab.name;
        }
        else
        {
            model = new GameObject("mdl" + BodyName);
            model.transform.SetParent(modelBase.transform, false);
        }
        model.transform.localPosition = Vector3.zero;
        if (!model.GetComponent<Animator>()) model.AddComponent<Animator>();

        var locatorComponent = go.AddComponent<ModelLocator>();
        locatorComponent.modelTransform = model.transform;
        locatorComponent.modelBaseTransform = modelBase.transform;

        var characterModel = model.AddComponent<CharacterModel>();
        characterModel.body = body;
        var infos = new List<CharacterModel.RendererInfo>();
        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            if (!(r is ParticleSystemRenderer))
                infos.Add(new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On });
        characterModel.baseRendererInfos = infos.ToArray();

        // One capsule hurtbox the height of the fighter.
        var hurtObject = new GameObject("HurtBox");
        hurtObject.transform.SetParent(model.transform, false);
        hurtObject.layer = LayerIndex.entityPrecise.intVal;
        var capsule = hurtObject.AddComponent<CapsuleCollider>();
        capsule.radius = Mathf.Max(0.4f, ModelHeight * 0.2f);
        capsule.height = ModelHeight;
        capsule.direction = 1;
        capsule.center = new Vector3(0f, ModelHeight * 0.5f, 0f);
        var hurtBox = hurtObject.AddComponent<HurtBox>();
        var group = model.AddComponent<HurtBoxGroup>();
        hurtBox.healthComponent = health;
        hurtBox.hurtBoxGroup = group;
        hurtBox.isBullseye = true;
        group.hurtBoxes = new[] { hurtBox };
        group.mainHurtBox = hurtBox;

        // Skins: the default one, then the extras.
        var skins = new List<FighterSkin> { new FighterSkin { id = DefaultSkinId, name = DefaultSkinName, voiceSuffix = "", menuIntroVoice = MenuIntroVoice } };
        foreach (var s in ExtraSkins ?? new FighterSkin[0]) if (s != null) skins.Add(s);
        Skins = skins.ToArray();
        var skinDefs = new List<SkinDef>();
        foreach (var s in Skins)
        {
            var def = ScriptableObject.CreateInstance<SkinDef>();
            def.name = BodyName + "Skin" + s.id;
            def.nameToken = Token("SKIN_" + s.id + "_NAME");
            def.icon = s.icon;
            def.rootObject = model;
            LanguageAPI.Add(def.nameToken, s.name ?? s.id);
            skinDefs.Add(def);
        }
        var skinController = model.AddComponent<ModelSkinController>();
        skinController.skins = skinDefs.ToArray();

        // Skills: four slots whose families SetupSkills fills.
        var locator = go.AddComponent<SkillLocator>();
        var families = new SkillFamily[4];
        var slots = new GenericSkill[4];
        string[] slotNames = { "Primary", "Secondary", "Utility", "Special" };
        for (int i = 0; i < 4; i++)
        {
            families[i] = ScriptableObject.CreateInstance<SkillFamily>();
            families[i].name = BodyName + slotNames[i] + "Family";
            families[i].variants = new SkillFamily.Variant[0];
            slots[i] = go.AddComponent<GenericSkill>();
            slots[i].skillName = slotNames[i];
            slots[i]._skillFamily = families[i];
        }
        locator.primary = slots[0];
        locator.secondary = slots[1];
        locator.utility = slots[2];
        locator.special = slots[3];
        if (!string.IsNullOrEmpty(PassiveName))
        {
            LanguageAPI.Add(Token("PASSIVE_NAME"), PassiveName);
            LanguageAPI.Add(Token("PASSIVE_DESCRIPTION"), PassiveDescription ?? "");
            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = Token("PASSIVE_NAME"),
                skillDescriptionToken = Token("PASSIVE_DESCRIPTION"),
                icon = PassiveIcon
            };
        }
        SetupSkills(locator, families[0], families[1], families[2], families[3]);

        // The library's own parts.
        var energy = go.AddComponent<EnergyController>();
        energy.baseMax = BaseMaxEnergy;
        energy.maxPerLevel = MaxEnergyPerLevel;
        energy.regenPerSecond = EnergyRegenPerSecond;
        go.AddComponent<FormController>().forms = Forms;
        go.AddComponent<FighterHud>();
        go.AddComponent<FighterIdentity>().survivor = this;
        go.AddComponent<FighterModelController>();
        go.AddComponent<FighterTracker>();
        go.AddComponent<FighterFlight>();
        go.AddComponent<NetworkIdentity>();
        AddExtraComponents(go);
        BodyPrefab = go;

        if (modelPrefab)
        {
            MenuScale = Mathf.Min(1f, 2.2f / Mathf.Max(0.1f, ModelHeight));
            DisplayPrefab = PrefabAPI.InstantiateClone(modelPrefab, BodyName + "Display", false);
            DisplayPrefab.transform.localScale = Vector3.one * MenuScale;
        }

        var survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
        survivorDef.name = SurvivorId;
        survivorDef.cachedName = SurvivorId;
        survivorDef.bodyPrefab = go;
        survivorDef.displayPrefab = DisplayPrefab;
        survivorDef.displayNameToken = Token("NAME");
        survivorDef.descriptionToken = Token("DESCRIPTION");
        survivorDef.outroFlavorToken = Token("OUTRO_FLAVOR");
        survivorDef.mainEndingEscapeFailureFlavorToken = Token("OUTRO_FAILURE");
        survivorDef.primaryColor = SurvivorColor;
        survivorDef.desiredSortPosition = SortPosition;

        FighterContent.RegisterState(typeof(FighterMainState));
        FighterContent.RegisterState(typeof(FighterTransformState));
        foreach (var f in Forms) if (f.ultimateState != null) FighterContent.RegisterState(f.ultimateState);
        foreach (var family in families) ContentAddition.AddSkillFamily(family);
        ContentAddition.AddBody(go);
        ContentAddition.AddSurvivorDef(survivorDef);
    }

    // A skill that costs Ki: `state` starts in the Body machine when its key is pressed (held unless mustKeyPress).
    protected FighterSkillDef CreateSkill(string key, Type state, string name, string description, Sprite icon, float cost,
        bool mustKeyPress, bool agile, InterruptPriority priority, float cooldown)
    {
        var def = ScriptableObject.CreateInstance<FighterSkillDef>();
        def.name = SurvivorId + "_" + key;
        def.skillName = key;
        def.skillNameToken = Token("SKILL_" + key + "_NAME");
        def.skillDescriptionToken = Token("SKILL_" + key + "_DESCRIPTION");
        LanguageAPI.Add(def.skillNameToken, name);
        LanguageAPI.Add(def.skillDescriptionToken, description);
        def.icon = icon;
        def.energyCost = cost;
        def.activationState = new SerializableEntityStateType(state);
        def.activationStateMachineName = "Body";
        def.interruptPriority = priority;
        def.baseRechargeInterval = cooldown;
        def.baseMaxStock = 1;
        def.rechargeStock = 1;
        // Without a cooldown only Ki and input limit the skill.
        def.requiredStock = cooldown > 0f ? 1 : 0;
        def.stockToConsume = cooldown > 0f ? 1 : 0;
        def.mustKeyPress = mustKeyPress;
        def.isCombatSkill = true;
        def.canceledFromSprinting = false;
        def.cancelSprintingOnActivation = !agile;
        def.beginSkillCooldownOnSkillEnd = false;
        def.fullRestockOnAssign = true;
        FighterContent.RegisterState(state);
        ContentAddition.AddSkillDef(def);
        return def;
    }
}

public static class FighterBodyBuilder
{
    public static void AddVariant(SkillFamily family, SkillDef skill)
    {
        if (family == null || skill == null) return;
        var list = new List<SkillFamily.Variant>(family.variants ?? new SkillFamily.Variant[0]);
        list.Add(new SkillFamily.Variant { skillDef = skill });
        family.variants = list.ToArray();
    }
}

public class FighterSkin
{
    public string id, name, voiceSuffix, menuIntroVoice;
    public Sprite icon;
}

// Sound event names; several alternatives separated by '|' (one is picked at random).
public class FighterAudio
{
    public string meleeSwing, meleeHit, kiChargeStart, kiChargeLoop, flightStart, flightLoop, flightBoostStart, footstep, jump, powerDown;
}

// Which survivor a body is, and its chosen skin; plays the death sound.
public class FighterIdentity : MonoBehaviour
{
    public FighterSurvivor survivor;
    int skinIndex;
    ModelSkinController skinController;
    HealthComponent health;
    bool wasAlive = true;

    public FighterSurvivor Survivor => survivor;
    public FighterSkin Skin
    {
        get
        {
            var skins = survivor != null ? survivor.Skins : null;
            return skins != null && skins.Length > 0 ? skins[Mathf.Clamp(skinIndex, 0, skins.Length - 1)] : null;
        }
    }

    void Awake()
    {
        health = GetComponent<HealthComponent>();
        var locator = GetComponent<ModelLocator>();
        skinController = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
        if (skinController) skinIndex = skinController.currentSkinIndex;
    }

    // Picks a skin by its id (the default skin's id is DefaultSkinId); false when there is none.
    public bool SelectSkin(string id)
    {
        var skins = survivor != null ? survivor.Skins : null;
        if (skins == null) return false;
        for (int i = 0; i < skins.Length; i++)
        {
            if (!string.Equals(skins[i].id, id, StringComparison.OrdinalIgnoreCase)) continue;
            skinIndex = i;
            if (skinController) skinController.ApplySkin(i);
            return true;
        }
        return false;
    }

    void FixedUpdate()
    {
        bool alive = !health || health.alive;
        if (wasAlive && !alive && survivor != null) FighterUtil.PlaySound(survivor.DeathSound, gameObject);
        wasAlive = alive;
    }
}

// A skill that costs Ki: not ready with less Ki than energyCost; spends it when it starts.
public class FighterSkillDef : SkillDef
{
    public float energyCost;

    static EnergyController Energy(GenericSkill skill) => skill ? skill.GetComponent<EnergyController>() : null;

    bool HasEnergy(GenericSkill skill)
    {
        if (energyCost <= 0f) return true;
        var e = Energy(skill);
        return !e || e.Current >= energyCost;
    }

    public override bool IsReady(GenericSkill skill) => base.IsReady(skill) && HasEnergy(skill);
    public override bool CanExecute(GenericSkill skill) => base.CanExecute(skill) && HasEnergy(skill);

    public override void OnExecute(GenericSkill skill)
    {
        base.OnExecute(skill);
        var e = Energy(skill);
        if (e) e.TrySpend(energyCost);
    }

    public override EntityState InstantiateNextState(GenericSkill skill)
    {
        var state = base.InstantiateNextState(skill);
        if (state is FighterSkillState fighterState) fighterState.activatorSlot = SlotOf(skill);
        return state;
    }

    static SkillSlot SlotOf(GenericSkill skill)
    {
        var locator = skill ? skill.GetComponent<SkillLocator>() : null;
        if (!locator) return SkillSlot.None;
        if (locator.primary == skill) return SkillSlot.Primary;
        if (locator.secondary == skill) return SkillSlot.Secondary;
        if (locator.utility == skill) return SkillSlot.Utility;
        if (locator.special == skill) return SkillSlot.Special;
        return SkillSlot.None;
    }
}
