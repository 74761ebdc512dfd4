// Small working replacement of the helper library FaintAnimeUtilities: the fighter's main state (movement, skills, flight, form keys, ultimate) and flight.
using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace FaintAnimeUtilities;

public class FighterMainState : GenericCharacterMain
{
    // Jump held this long in the air starts flight.
    public const float FlightHoldDelay = 0.25f;
    const float StepInterval = 0.4f;

    FighterFlight flight;
    FormController forms;
    EnergyController energy;
    FighterIdentity identity;
    float jumpHeld, transformHeld = -1f, revertHeld = -1f, stepTimer;
    bool transformFired, revertFired, kiSpent;

    FighterAudio Audio => identity && identity.Survivor != null ? identity.Survivor.AudioOrEmpty : new FighterAudio();

    public override void OnEnter()
    {
        base.OnEnter();
        flight = GetComponent<FighterFlight>();
        forms = GetComponent<FormController>();
        energy = GetComponent<EnergyController>();
        identity = GetComponent<FighterIdentity>();
    }

    public override void OnExit()
    {
        if (flight) flight.StopFlight();
        base.OnExit();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!isAuthority || outer.HasPendingState()) return;
        UpdateFlight();
        UpdateKeys();
        Footsteps();
    }

    protected override void ProcessJump()
    {
        if (flight && flight.IsFlying) return;
        int before = characterMotor ? characterMotor.jumpCount : 0;
        base.ProcessJump();
        if (characterMotor && characterMotor.jumpCount != before) FighterUtil.PlaySound(Audio.jump, gameObject);
    }

    void UpdateFlight()
    {
        if (!flight || !characterMotor || !inputBank) return;
        float dt = Time.fixedDeltaTime;
        bool jumpDown = inputBank.jump.down;
        jumpHeld = jumpDown ? jumpHeld + dt : 0f;
        if (!jumpDown) kiSpent = false;   // flight that ran out of Ki waits for a new press
        bool grounded = characterMotor.isGrounded;
        bool hasKi = energy && energy.Current > 0f;

        if (!flight.IsFlying)
        {
            if (jumpDown && !grounded && jumpHeld >= FlightHoldDelay && hasKi && !kiSpent) flight.StartFlight();
            return;
        }
        if (!jumpDown || grounded || !hasKi)
        {
            flight.StopFlight();
            return;
        }
        energy.Add(-flight.DrainPerSecond * dt);
        if (energy.Current <= 0f) { kiSpent = true; flight.StopFlight(); return; }
        flight.SetBoost(characterBody && characterBody.isSprinting);

        // No gravity: climb or sink along the aim while moving forward, otherwise hover.
        Vector3 aim = inputBank.aimDirection;
        Vector3 flat = new Vector3(aim.x, 0f, aim.z);
        float forward = flat.sqrMagnitude > 0.0001f ? Mathf.Max(0f, Vector3.Dot(inputBank.moveVector, flat.normalized)) : 0f;
        float speed = characterBody ? characterBody.moveSpeed : 7f;
        float targetY = aim.y * speed * forward;
        characterMotor.velocity.y = Mathf.MoveTowards(characterMotor.velocity.y, targetY, 60f * dt);
    }

    void UpdateKeys()
    {
        Track(FaintAnimeUtilitiesPlugin.TransformKey.Value, ref transformHeld, ref transformFired,
            () => { if (forms) forms.TransformUp(); }, ActivatePowerUp);
        Track(FaintAnimeUtilitiesPlugin.RevertKey, ref revertHeld, ref revertFired,
            () => { if (forms) forms.DropOne(); }, () => { if (forms) forms.ToBase(); });
        if (Input.GetKeyDown(FaintAnimeUtilitiesPlugin.UltimateKey)) TryUltimate();
    }

    // A press shorter than HoldTime taps on release; holding fires `hold` once at HoldTime.
    static void Track(KeyCode key, ref float held, ref bool fired, Action tap, Action hold)
    {
        if (Input.GetKeyDown(key)) { held = 0f; fired = false; }
        if (held < 0f) return;
        if (Input.GetKey(key))
        {
            held += Time.fixedDeltaTime;
            if (!fired && held >= FaintAnimeUtilitiesPlugin.HoldTime) { fired = true; hold(); }
        }
        else
        {
            if (!fired) tap();
            held = -1f;
        }
    }

    void ActivatePowerUp()
    {
        foreach (var c in gameObject.GetComponents<Component>())
            if (c is IStackablePowerUp powerUp) { powerUp.AuthorityTryActivate(); return; }
    }

    void TryUltimate()
    {
        var form = forms ? forms.CurrentForm : null;
        if (form == null || form.ultimateState == null)
        {
            if (forms) forms.ShowLockedMessage("Transform to use an ultimate.");
            return;
        }
        if (energy && !energy.TrySpend(form.ultimateEnergyCost))
        {
            forms.ShowLockedMessage(form.ultimateName + " needs " + form.ultimateEnergyCost.ToString("0") + " Ki.");
            return;
        }
        var state = (EntityState)Activator.CreateInstance(form.ultimateState);
        if (state is FighterSkillState skillState)
        {
            skillState.activatorSlot = SkillSlot.None;
            skillState.activatorKey = FaintAnimeUtilitiesPlugin.UltimateKey;
        }
        outer.SetNextState(state);
    }

    void Footsteps()
    {
        if (!characterMotor || !characterMotor.isGrounded) { stepTimer = 0f; return; }
        Vector3 v = characterMotor.velocity;
        float speed = new Vector2(v.x, v.z).magnitude;
        if (speed < 1f) return;
        stepTimer -= Time.fixedDeltaTime * speed / 8f;
        if (stepTimer > 0f) return;
        stepTimer = StepInterval;
        FighterUtil.PlaySound(Audio.footstep, gameObject);
    }
}

// Flight: no gravity while flying; the main state drives it (jump held in the air) and drains the Ki.
public class FighterFlight : MonoBehaviour
{
    public float DrainPerSecond => 6f;
    public bool IsFlying { get; private set; }
    public bool IsBoosting { get; private set; }

    CharacterMotor motor;
    FighterIdentity identity;
    GameObject hover;
    uint loopSound;

    FighterSurvivor Survivor => identity ? identity.Survivor : null;

    void Awake()
    {
        motor = GetComponent<CharacterMotor>();
        identity = GetComponent<FighterIdentity>();
    }

    public void StartFlight()
    {
        if (IsFlying) return;
        IsFlying = true;
        if (motor) motor.useGravity = false;
        var survivor = Survivor;
        if (survivor == null) return;
        FighterUtil.PlaySound(survivor.AudioOrEmpty.flightStart, gameObject);
        loopSound = FighterUtil.PlaySound(survivor.AudioOrEmpty.flightLoop, gameObject);
        hover = FighterUtil.SpawnLocal(survivor.HoverEffect, transform.position, transform.rotation, -1f, transform);
    }

    public void StopFlight()
    {
        if (!IsFlying) return;
        IsFlying = false;
        IsBoosting = false;
        if (motor) motor.useGravity = true;
        FighterUtil.StopSound(ref loopSound);
        if (hover) Destroy(hover);
    }

    public void SetBoost(bool on)
    {
        if (on == IsBoosting || (on && !IsFlying)) return;
        IsBoosting = on;
        var survivor = Survivor;
        if (!on || survivor == null) return;
        FighterUtil.PlaySound(survivor.AudioOrEmpty.flightBoostStart, gameObject);
        FighterUtil.SpawnLocal(survivor.FlightBoostEffect, transform.position, transform.rotation, 1.5f, transform);
    }

    void OnDestroy()
    {
        FighterUtil.StopSound(ref loopSound);
        if (hover) Destroy(hover);
    }
}
