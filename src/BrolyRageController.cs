/*
 * Keeps Broly's rage value on the server, sends it to clients as whole buff stacks, and turns the
 * rage-active buff into local effects on each machine. On the server, FixedUpdate adds passive
 * gain or drains while active, and OnServerDamageDealt adds gain from hits dealt and taken. The
 * floored value is written as meter stacks only when it changes. Activation starts on the
 * authority in AuthorityTryActivate, which interrupts the Body machine with RageActivateState.
 * That state's release calls ServerActivate, which sets the active buff only if the server-side
 * rage still meets the threshold. Update reacts to changes in that buff through ApplyActive, and
 * the static stat hook reads the same buff.
 */
using EntityStates;
using FaintAnimeUtilities;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BrolyMod
{
    // Broly's rage.
    // A meter charges: passively, from hits he lands, and fast from health he loses.
    // Once it's half full he can erupt (RageActivateState), and while rage is up he
    // takes less, hits harder and faster, regenerates health and Ki, and can't be
    // stunned, frozen or hit-stunned.
    // Rage drains while active -- slower in legendary form and the more Ki he carries.
    // At zero he drops back out of it.
    //
    // The whole thing is a buff on Broly, so clients read the meter from the buff stacks.
    public class BrolyRageController : MonoBehaviour, IStackablePowerUp, IAreaBoost
    {
        /// <summary>
        /// Max rage rises by MaxRagePerLevel for each level above 1. At level 5 it is 100 + 5 × 4 =
        /// 120, so activation then needs 60.
        /// </summary>
        public const float BaseMaxRage        = 100f;
    public const float MaxRagePerLevel    = 5f;
    public const float ActivateThreshold  = 0.5f;
    public const float PassiveGainPerSecond = 1.5f;
    public const float GainPerHitDealt    = 1f;
    /// <summary>
    /// Scales the fraction of combined health lost, and OnServerDamageDealt clamps the result to
    /// 0.5–10. A hit taking 5% of health gives 0.05 × 80 = 4 rage.
    /// </summary>
    public const float GainPerHealthLost  = 80f;
    /// <summary>
    /// Divided by LengthMult each tick. With 100 max Ki outside legendary form, a full 100 drains
    /// in 12.5 s. In legendary form with 200 max Ki, the multiplier is 1.5 × 1.5 = 2.25, so drain
    /// falls to about 3.56 per second.
    /// </summary>
    public const float DrainPerSecond     = 8f;
    public const float LegendaryGainMult  = 1.2f;
        // Legendary form and extra Ki both slow the drain.
    public const float LegendaryLengthMult = 1.5f;
    public const float BaseKi               = 100f;
    public const float LengthPerExtraKi     = 0.005f;

        public const float ArmorBonus       = 40f;
        public const float DamageBonus      = 0.3f;
        public const float AttackSpeedBonus = 0.1f;
        public const float HealthRegenBonus = 1.5f;
        public const float KiRegenBonus     = 4f;

        /// <summary>
        /// Set as the motor mass on the authority while active, so forces on the motor barely move
        /// him.
        /// </summary>
        private const float SuperArmorMass = 100000f;
        public const float RageAreaBonus = 0.5f;

        /// <summary>
        /// Read from the networked buff, so server and clients agree on the state without a
        /// separate sync.
        /// </summary>
        public bool IsActive { get { return body && body.HasBuff(BrolyContent.RageActiveBuff); } }
        public float AreaMultiplier { get { return IsActive ? 1f + RageAreaBonus : 1f; } }
        /// <summary>
        /// On clients this is the buff stack count, a whole number. Only the server holds the
        /// fractional serverRage.
        /// </summary>
        public float Rage { get { return body ? body.GetBuffCount(BrolyContent.RageMeterBuff) : 0f; } }
        public float MaxRage { get { return GetMaxRage(body); } }
        /// <summary>
        /// Uses the synced, floored Rage. ServerActivate checks the threshold again against
        /// serverRage.
        /// </summary>
        public bool CanActivate { get { return !IsActive && Rage >= MaxRage * ActivateThreshold; } }

        private CharacterBody body;
        private CharacterMotor motor;
        private SetStateOnHurt stateOnHurt;
        private EnergyController energy;
        private FormController forms;
        private EntityStateMachine bodyMachine;

        /// <summary>
        /// Changed only on the server, through ServerAddRage.
        /// </summary>
        private float serverRage;
        /// <summary>
        /// Starts at -1 so the first server FixedUpdate always writes the stacks, even when they
        /// are 0.
        /// </summary>
        private int lastSyncedStacks = -1;
        /// <summary>
        /// The state ApplyActive last applied on this machine. Update compares it with the buff to
        /// catch each change once.
        /// </summary>
        private bool appliedActive;

        // The eyes glow while he's in full rage.
        private RageEyes eyes;
        private GameObject auraInstance;
        private uint auraSound;

        /// <summary>
        /// Captured in Start and restored by ApplyActive(false).
        /// </summary>
        private float originalMass;
        private bool originalCanBeStunned;
        private bool originalCanBeFrozen;
        private bool originalCanBeHitStunned;

        public static float GetMaxRage(CharacterBody characterBody)
        {
            float level = characterBody ? characterBody.level : 1f;
            return BaseMaxRage + MaxRagePerLevel * Mathf.Max(0f, level - 1f);
        }

        private bool InLegendaryForm
        {
            get
            {
                FormDef form = forms ? forms.CurrentForm : null;
                return form != null && BrolyForms.IsLegendary(form.abbreviation);
            }
        }

        private float LengthMult
        {
            get
            {
                // Each point of max Ki above 100 adds 0.5% duration. For example, 200 max Ki gives
                // 1 + 0.005 × 100 = 1.5.
                float kiMult = energy ? 1f + LengthPerExtraKi *
                               Mathf.Max(0f, energy.Max - BaseKi) : 1f;
                return (InLegendaryForm ? LegendaryLengthMult : 1f) * kiMult;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            stateOnHurt = GetComponent<SetStateOnHurt>();
            energy = GetComponent<EnergyController>();
            forms = GetComponent<FormController>();
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private void Start()
        {
            if (motor)
            {
                originalMass = motor.mass;
            }

            eyes = new RageEyes(GetComponent<ModelLocator>());

            if (stateOnHurt)
            {
                originalCanBeStunned = stateOnHurt.canBeStunned;
                originalCanBeFrozen = stateOnHurt.canBeFrozen;
                originalCanBeHitStunned = stateOnHurt.canBeHitStunned;
            }

            FighterHud hud = GetComponent<FighterHud>();
            if (hud)
            {
                Sprite portrait, glow, button;
                BrolyAssets.RageSilhouette(out portrait, out glow, out button);
                // The meter fraction is Rage / MaxRage, or 0 when MaxRage isn't positive.
                hud.AddPortraitMeter(portrait,
                                     glow,
                                     () => MaxRage > 0f ? (Rage / MaxRage) : 0f,
                                     GetMeterColor,
                                     () => IsActive || Rage >= MaxRage,
                                     GetMeterLabel,
                                     button,
                                     () => IsActive);
            }
        }

        private string GetMeterLabel()
        {
            if (IsActive) return "RAGE!";
            if (CanActivate)
                return string.Format("hold {0}", FaintAnimeUtilitiesPlugin.TransformKey.Value);
            return "";
        }

        private Color GetMeterColor()
        {
            // The green channel swings between 0 and 0.3 on unscaled time, so the pulse keeps
            // going while game time is slowed or paused.
            if (IsActive)
                return new Color(1f, 0.15f + 0.15f * Mathf.Sin(Time.unscaledTime * 12f), 0.1f);
            if (CanActivate)
                return new Color(0.95f, 0.12f, 0.1f);
            return new Color(0.6f, 0.08f, 0.08f);
        }

        /// <summary>
        /// Called on the authority. The actual switch-on happens later, on the server, when
        /// RageActivateState releases.
        /// </summary>
        public void AuthorityTryActivate()
        {
            if (!bodyMachine || IsActive)
            {
                return;
            }

            if (!CanActivate)
            {
                if (forms)
                    forms.ShowLockedMessage(string.Format(
                        "Your rage isn't high enough yet ({0:0} / {1:0}).",
                        Rage, MaxRage * ActivateThreshold));
                return;
            }

            RageActivateState state = new RageActivateState
            {
                variant = RageActivateState.PickVariant(body),
                quiet = FighterCinematicCamera.GameCutscenePlaying()
            };
            // Skill priority lets the eruption interrupt states of that priority or lower.
            bodyMachine.SetInterruptState(state, InterruptPriority.Skill);
        }

        public void ServerDeactivate()
        {
            if (NetworkServer.active && body)
            {
                // Clears only the buff and leaves serverRage as it is. Each machine then undoes
                // its effects in Update once it sees the buff change.
                body.SetBuffCount(BrolyContent.RageActiveBuff.buffIndex, 0);
            }
        }

        public void ServerActivate()
        {
            if (!NetworkServer.active || !body)
            {
                return;
            }

            // Spends no rage. If rage fell below the threshold during the eruption, the release
            // does nothing.
            if (serverRage < MaxRage * ActivateThreshold)
            {
                return;
            }

            body.SetBuffCount(BrolyContent.RageActiveBuff.buffIndex, 1);
        }

        private void ServerAddRage(float amount)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // Clamped to the range 0 to MaxRage. Because MaxRage grows with level, the cap rises
            // as he levels.
            serverRage = Mathf.Clamp(serverRage + amount, 0f, MaxRage);
        }

        public void ServerGainRage(float amount)
        {
            // The legendary multiplier applies to gains only. Drains call ServerAddRage directly.
            ServerAddRage(amount * (InLegendaryForm ? LegendaryGainMult : 1f));
        }

        private void OnEnable()
        {
            if (NetworkServer.active)
            {
                // Subscribed only on the server. OnDisable unsubscribes unconditionally, which is
                // harmless in C# when the handler was never added.
                GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            }
        }

        private void OnDisable()
        {
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
        }

        private void OnServerDamageDealt(DamageReport report)
        {
            if (!body || report == null)
            {
                return;
            }

            if (report.attackerBody == body && report.victimBody != body)
            {
                // Clamping to 0.2–1 means even a hit with zero proc coefficient gives 0.2 rage.
                float procScale = report.damageInfo != null
                    ? Mathf.Clamp(report.damageInfo.procCoefficient, 0.2f, 1f)
                    : 1f;
                ServerGainRage(GainPerHitDealt * procScale);
            }

            if (report.victimBody == body && body.healthComponent)
            {
                // The floor of 1 avoids a division by zero.
                float healthMax = Mathf.Max(1f, body.healthComponent.fullCombinedHealth);
                float lost = report.damageDealt / healthMax;
                // A tiny hit still gives 0.5 rage. A hit of 20% or more of health is capped at 10.
                ServerGainRage(Mathf.Clamp(lost * GainPerHealthLost, 0.5f, 10f));
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body)
            {
                return;
            }

            if (IsActive)
            {
                ServerAddRage(-DrainPerSecond / LengthMult * Time.fixedDeltaTime);
                if (serverRage <= 0f)
                {
                    // The same tick still writes the stacks below, so clients see 0.
                    ServerDeactivate();
                }
            }
            else
            {
                ServerGainRage(PassiveGainPerSecond * Time.fixedDeltaTime);
            }

            // Floored, so 49.9 syncs as 49.
            int stacks = Mathf.FloorToInt(serverRage);
            if (stacks != lastSyncedStacks)
            {
                lastSyncedStacks = stacks;
                body.SetBuffCount(BrolyContent.RageMeterBuff.buffIndex, stacks);
            }
        }

        private void Update()
        {
            bool active = IsActive;
            // Runs on every machine, because the buff replicates. Effects are applied only on the
            // tick the state changes.
            if (active != appliedActive)
            {
                ApplyActive(active);
            }

            // During the eruption the eyes follow the state's eyes-on time rather than the buff.
            // They stay hidden while he is cloaked.
            RageActivateState activating = bodyMachine ? bodyMachine.state as RageActivateState : null;
            eyes.Show((activating != null ? activating.EyesOn : active)
                      && !body.hasCloakBuff);

            if (auraInstance)
            {
                // The aura loses its red to the primal gold -- see BrolyKi.
                auraInstance.SetActive(!BrolyKi.IsPrimal(gameObject));
            }
        }

        // After Animation.Sample.
        private void LateUpdate()
        {
            eyes?.Follow();
        }

        // From RageActivateState.FixedUpdate -- the "rage up" flash.
        internal void FlashEyes(float duration)
        {
            eyes?.Flash(duration);
        }

        private void ApplyActive(bool active)
        {
            appliedActive = active;

            if (stateOnHurt)
            {
                // ANDed with the original, so rage only ever removes a vulnerability and never
                // adds one that was off.
                stateOnHurt.canBeStunned = originalCanBeStunned && !active;
                stateOnHurt.canBeFrozen = originalCanBeFrozen && !active;
                stateOnHurt.canBeHitStunned = originalCanBeHitStunned && !active;
            }

            // Mass and Ki regen change only where this body has authority.
            if (motor && body.hasEffectiveAuthority)
            {
                motor.mass = active ? SuperArmorMass : originalMass;
            }

            if (energy && body.hasEffectiveAuthority)
            {
                energy.ExtraRegenPerSecond = active ? KiRegenBonus : 0f;
            }

            // The old aura and loop sound are removed before any new ones are made, so repeated
            // toggles don't stack them.
            if (auraInstance) Destroy(auraInstance);
            FighterUtil.StopSound(ref auraSound);

            if (active)
            {
                GameObject auraPrefab = BrolyAssets.Prefab("RageAura");
                if (auraPrefab)
                    auraInstance = FighterUtil.SpawnLocal(auraPrefab, transform.position, transform.rotation, duration: -1f, parent: transform);
                auraSound = FighterUtil.PlaySound("Play_Broly_Rage_Loop", gameObject);
            }
            else
            {
                FighterUtil.PlaySound("Play_Broly_Rage_End", gameObject);
            }
        }

        private void OnDestroy()
        {
            FighterUtil.StopSound(ref auraSound);
            if (auraInstance)
            {
                Destroy(auraInstance);
            }
            eyes?.Destroy();
        }

        // --- stat bonuses via RecalculateStats ---

        internal static void OnGetStatCoefficients(CharacterBody characterBody,
                                                   RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Static hook for every body. The first guard covers the buff not being loaded yet.
            if (!characterBody || !BrolyContent.RageActiveBuff)
            {
                return;
            }

            if (!characterBody.HasBuff(BrolyContent.RageActiveBuff))
            {
                return;
            }

            // Adds +40 armor, +30% damage, +10% attack speed and +150% regen. The Ki regen bonus
            // is applied separately in ApplyActive.
            args.armorAdd += ArmorBonus;
            args.damageMultAdd += DamageBonus;
            args.attackSpeedMultAdd += AttackSpeedBonus;
            args.regenMultAdd += HealthRegenBonus;
        }
    }
}
