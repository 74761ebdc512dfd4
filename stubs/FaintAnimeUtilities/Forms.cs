// Small working replacement of the helper library FaintAnimeUtilities: forms, mastery, Ki (energy) and per-run memory.
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace FaintAnimeUtilities;

public class FormDef
{
    public string displayName, abbreviation;
    public Color color = Color.white;
    public int masteryToUnlock;
    // Seconds spent in the form per mastery level.
    public float masteryExpCost = 1f;
    public float energyDrainPerSecond, damageBonus, armorBonus, moveSpeedBonus, regenBonus;
    public float chargeSpeedMult = 1f, modelScale = 1f;
    public GameObject auraEffect, transformEffect;
    public string transformSound, transformVoice, auraLoopSound;
    public Type ultimateState;
    public float ultimateEnergyCost;
    public string ultimateName, ultimateDescription;
    public Sprite ultimateIcon;
    // Forms not in the default lineup join it once unlocked.
    public bool inDefaultLineup = true;
    public float transformCrater;
    public bool revertWhenEnergyEmpty = true;
    public int holdMastery;
    public string energyEmptyForm;
    public float energyRegenBonus;
    // How big the body reads for camera framing (1 = as modelled).
    public float bodySize = 1f;
    public string animationSuffix = "";
    public float animationVariant;
    public string transformAnimationFull;
    public float transformDurationFull, transformReleaseTimeFull;
    public FighterCinematic transformCinematic;
    public string transformVoiceFull;
    public float transformVoiceFullTime;
    public bool noAura;
    public float transformShake = 0.5f;
}

// Mastery: seconds spent in each form, per body, for the current run.
public static class MasteryController
{
    static object run;
    static readonly Dictionary<string, float> seconds = new Dictionary<string, float>();

    static Dictionary<string, float> Store
    {
        get
        {
            object current = Run.instance;
            if (!ReferenceEquals(current, run)) { run = current; seconds.Clear(); }
            return seconds;
        }
    }

    static string Key(CharacterBody body, FormDef form) => (body ? body.name : "") + "/" + form.abbreviation;

    public static float GetExperience(CharacterBody body, FormDef form)
        => form != null && Store.TryGetValue(Key(body, form), out float s) ? s : 0f;

    public static void AddExperience(CharacterBody body, FormDef form, float time)
    {
        if (form == null) return;
        Store[Key(body, form)] = GetExperience(body, form) + time;
    }

    public static int GetMastery(CharacterBody body, FormDef form)
        => form == null ? 0 : Mathf.FloorToInt(GetExperience(body, form) / Mathf.Max(0.01f, form.masteryExpCost) + 0.0001f);

    public static int GetTotalMastery(CharacterBody body, List<FormDef> forms)
    {
        int total = 0;
        if (forms != null) foreach (var f in forms) total += GetMastery(body, f);
        return total;
    }
}

// True the first time a key is asked for a body in the current run.
public static class FighterRunMemory
{
    static object run;
    static readonly HashSet<string> seen = new HashSet<string>();

    public static bool FirstTime(CharacterBody body, string key)
    {
        object current = Run.instance;
        if (!ReferenceEquals(current, run)) { run = current; seen.Clear(); }
        return seen.Add((body ? body.name : "") + "/" + key);
    }
}

// Ki: regenerates, the form drains it, skills spend it.
public class EnergyController : MonoBehaviour
{
    public float baseMax = 100f, maxPerLevel, regenPerSecond = 1f;
    CharacterBody body;
    FormController forms;
    EntityStateMachine bodyMachine;

    public float Current { get; private set; }
    public float Max => baseMax + maxPerLevel * Mathf.Max(0f, (body ? body.level : 1f) - 1f);
    public float ExtraRegenPerSecond { get; set; }
    public float RegenPerSecond
    {
        get
        {
            var form = forms ? forms.CurrentForm : null;
            return regenPerSecond + (form != null ? form.energyRegenBonus : 0f) + ExtraRegenPerSecond;
        }
    }
    public float DrainPerSecond
    {
        get
        {
            var form = forms ? forms.CurrentForm : null;
            // The drain waits while a full transformation plays.
            if (form == null || (bodyMachine && bodyMachine.state is FighterTransformState)) return 0f;
            return form.energyDrainPerSecond;
        }
    }

    void Awake()
    {
        body = GetComponent<CharacterBody>();
        forms = GetComponent<FormController>();
        bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        Current = Max;
    }

    void Start() => Current = Max;

    void FixedUpdate() => Add((RegenPerSecond - DrainPerSecond) * Time.fixedDeltaTime);

    public void Add(float amount) => Current = Mathf.Clamp(Current + amount, 0f, Max);

    public bool TrySpend(float amount)
    {
        if (amount <= 0f) return true;
        if (Current < amount) return false;
        Current -= amount;
        return true;
    }
}

// The body's forms: the current one, transforming up/down, mastery, stats, aura and the empty-Ki fall-back.
public class FormController : MonoBehaviour
{
    public List<FormDef> forms;
    int index;
    CharacterBody body;
    EnergyController energy;
    FighterIdentity identity;
    ModelLocator modelLocator;
    EntityStateMachine bodyMachine;
    Vector3 modelScale = Vector3.one;
    Vector3 lastPosition;
    GameObject aura;
    uint auraSound;
    string pendingVoice;
    float voiceTimer;
    static bool hooked;

    public List<FormDef> Forms => forms;
    public FormDef CurrentForm => forms != null && forms.Count > 0 ? forms[CurrentFormIndex] : null;
    public int CurrentFormIndex => forms != null && forms.Count > 0 ? Mathf.Clamp(index, 0, forms.Count - 1) : 0;
    public int CurrentStep => Mathf.Max(0, Lineup.IndexOf(CurrentForm));
    public float StillTime { get; private set; }
    public bool IsChargingKi { get; set; }
    public string LastMessage { get; private set; }
    public int TotalMastery => MasteryController.GetTotalMastery(body, forms);

    // The forms that can be stepped through: those in the default lineup and those unlocked.
    public List<FormDef> Lineup
    {
        get
        {
            var list = new List<FormDef>();
            if (forms != null) foreach (var f in forms) if (f.inDefaultLineup || IsUnlocked(f)) list.Add(f);
            return list;
        }
    }

    public FormDef Find(string abbreviation) => forms == null || abbreviation == null ? null : forms.Find(f => f.abbreviation == abbreviation);
    public int GetMastery(FormDef form) => MasteryController.GetMastery(body, form);
    public int GetMastery(string abbreviation) => GetMastery(Find(abbreviation));
    public bool IsUnlocked(FormDef form) => form != null && TotalMastery >= form.masteryToUnlock;

    public static void HookStats()
    {
        if (hooked) return;
        hooked = true;
        RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
    }

    static void OnGetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
    {
        var controller = sender ? sender.GetComponent<FormController>() : null;
        var form = controller ? controller.CurrentForm : null;
        if (form == null) return;
        args.damageMultAdd += form.damageBonus;
        args.armorAdd += form.armorBonus;
        args.moveSpeedMultAdd += form.moveSpeedBonus;
        args.regenMultAdd += form.regenBonus;
    }

    void Awake()
    {
        HookStats();
        body = GetComponent<CharacterBody>();
        energy = GetComponent<EnergyController>();
        identity = GetComponent<FighterIdentity>();
        modelLocator = GetComponent<ModelLocator>();
        bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        if (modelLocator && modelLocator.modelTransform) modelScale = modelLocator.modelTransform.localScale;
        lastPosition = transform.position;
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        var form = CurrentForm;
        var bank = body ? body.inputBank : null;
        bool moving = (transform.position - lastPosition).sqrMagnitude > 0.0001f || (bank && bank.moveVector.sqrMagnitude > 0.01f);
        StillTime = moving ? 0f : StillTime + dt;
        lastPosition = transform.position;

        if (form != null && (!body || !body.healthComponent || body.healthComponent.alive))
        {
            int before = TotalMastery;
            MasteryController.AddExperience(body, form, dt);
            int after = TotalMastery;
            if (after != before && forms != null)
                foreach (var f in forms)
                    if (f.masteryToUnlock > before && f.masteryToUnlock <= after) Message(f.displayName + " unlocked (" + after + " mastery).");
        }

        if (CurrentFormIndex > 0 && energy && energy.Current <= 0f) EnergyEmpty();
        if (pendingVoice != null && (voiceTimer -= dt) <= 0f) { FighterUtil.PlayVoice(pendingVoice, gameObject); pendingVoice = null; }
    }

    // A voice line at its own time, whether or not the state that asked for it still runs.
    internal void VoiceAfter(string voice, float delay) { pendingVoice = string.IsNullOrEmpty(voice) ? null : voice; voiceTimer = delay; }

    // Empty Ki: a form that doesn't revert stays once its hold mastery is reached; otherwise drop to
    // energyEmptyForm when that form's hold mastery is reached, else to base.
    void EnergyEmpty()
    {
        var form = CurrentForm;
        if (!form.revertWhenEnergyEmpty && GetMastery(form) >= form.holdMastery) return;
        var fallback = Find(form.energyEmptyForm);
        if (fallback != null && fallback != form && GetMastery(fallback) >= fallback.holdMastery) SetForm(fallback, false);
        else SetForm(forms[0], false);
        PowerDownSound();
        Message("Out of Ki: back to " + CurrentForm.displayName + ".");
    }

    public void ShowLockedMessage(string message) => Message(message);

    void Message(string message)
    {
        LastMessage = message;
        FaintAnimeUtilitiesPlugin.Log.LogInfo("[" + (body ? body.name : name) + "] " + message);
    }

    public bool TransformUp()
    {
        var lineup = Lineup;
        int step = CurrentStep;
        if (step + 1 >= lineup.Count) { Message("Already in your strongest form."); return false; }
        var next = lineup[step + 1];
        if (!IsUnlocked(next))
        {
            ShowLockedMessage(next.displayName + " unlocks at " + next.masteryToUnlock + " mastery (" + TotalMastery + " now).");
            return false;
        }
        if (energy && energy.Current < 1f) { ShowLockedMessage("Not enough Ki to transform."); return false; }

        bool full = bodyMachine && !string.IsNullOrEmpty(next.transformAnimationFull) && next.transformDurationFull > 0f
                    && FighterCinematicCamera.FullCutscenesAllowed && FighterRunMemory.FirstTime(body, "Transform_" + next.abbreviation);
        if (full) bodyMachine.SetInterruptState(new FighterTransformState { form = next }, InterruptPriority.Skill);
        else SetForm(next, true);
        return true;
    }

    public bool DropOne()
    {
        int step = CurrentStep;
        if (CurrentFormIndex == 0) { Message("Already in base form."); return false; }
        var lineup = Lineup;
        SetForm(step > 0 ? lineup[step - 1] : forms[0], false);
        PowerDownSound();
        return true;
    }

    public bool ToBase()
    {
        if (CurrentFormIndex == 0) return false;
        SetForm(forms[0], false);
        PowerDownSound();
        return true;
    }

    void PowerDownSound()
    {
        var survivor = identity ? identity.Survivor : null;
        if (survivor != null) FighterUtil.PlaySound(survivor.AudioOrEmpty.powerDown, gameObject);
    }

    // Switches form; with `present` it plays the transformation (sounds, effect, crater, shake).
    internal void SetForm(FormDef form, bool present)
    {
        if (form == null || forms == null || form == CurrentForm) return;
        int i = forms.IndexOf(form);
        if (i < 0) return;
        index = i;

        if (aura) Destroy(aura);
        FighterUtil.StopSound(ref auraSound);
        if (index > 0 && !form.noAura && form.auraEffect)
        {
            aura = FighterUtil.SpawnLocal(form.auraEffect, transform.position, transform.rotation, -1f, transform);
            auraSound = FighterUtil.PlaySound(form.auraLoopSound, gameObject);
        }
        if (present && index > 0) Present(form);

        if (modelLocator && modelLocator.modelTransform) modelLocator.modelTransform.localScale = modelScale * form.modelScale;
        var animator = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<Animator>() : null;
        if (animator) animator.SetFloat("formVariant", form.animationVariant);
        if (body) body.RecalculateStats();
        FaintAnimeUtilitiesPlugin.Log.LogInfo("[" + (body ? body.name : name) + "] form: " + form.displayName);
    }

    void Present(FormDef form)
    {
        FighterUtil.PlaySound(form.transformSound, gameObject);
        if (!string.IsNullOrEmpty(form.transformVoice)) FighterUtil.PlayVoice(form.transformVoice, gameObject);
        if (form.transformEffect) FighterUtil.SpawnLocal(form.transformEffect, transform.position, transform.rotation, 3f);
        if (form.transformShake > 0f) FighterUtil.Shake(transform.position, form.transformShake, 0.5f, 50f, 100f);
        var style = identity && identity.Survivor != null ? identity.Survivor.Crater : null;
        if (form.transformCrater > 0f && style != null
            && FighterCrater.FindGround(transform.position + Vector3.up, out Vector3 point, out Vector3 normal)
            && transform.position.y - point.y < 3f)
            FighterCrater.SpawnLocal(point, normal, form.transformCrater, style);
    }

    void OnDestroy()
    {
        FighterUtil.StopSound(ref auraSound);
        if (aura) Destroy(aura);
    }
}

// The full transformation, the first time in a run: its animation and cinematic, the form switching at
// the release time, the voice at its own time (even after the animation has ended).
public class FighterTransformState : BaseState
{
    public FormDef form;
    bool released;
    FighterCinematicCamera cinematic;

    public override void OnEnter()
    {
        base.OnEnter();
        if (form == null) { outer.SetNextStateToMain(); return; }
        PlayAnimation("Body", form.transformAnimationFull);
        if (characterMotor) characterMotor.velocity = Vector3.zero;
        if (characterBody)
            characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, form.transformDurationFull + 0.2f);
        var controller = GetComponent<FormController>();
        if (controller) controller.VoiceAfter(form.transformVoiceFull, form.transformVoiceFullTime);
        if (form.transformCinematic != null)
            cinematic = FighterCinematicCamera.Play(characterBody, form.transformCinematic, characterDirection ? characterDirection.forward : transform.forward);
    }

    void Release()
    {
        released = true;
        var controller = GetComponent<FormController>();
        if (controller) controller.SetForm(form, true);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (form == null) return;
        if (characterMotor) characterMotor.velocity = Vector3.zero;
        if (!released && fixedAge >= form.transformReleaseTimeFull) Release();
        if (fixedAge >= form.transformDurationFull && isAuthority) outer.SetNextStateToMain();
    }

    public override void OnExit()
    {
        if (!released && form != null) Release();
        if (cinematic) cinematic.Stop(0.5f);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
}
