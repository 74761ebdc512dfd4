// Stand-in for the helper library FaintAnimeUtilities (small working replacement): FighterSkillState,
// the base of every fighter skill state, with its helpers over the body, model, input and hits.
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace FaintAnimeUtilities
{
    public class FighterSkillState : BaseState
    {
        // Who started the state: a skill slot (its InputBankTest button) or a plain key (the ultimate).
        public SkillSlot activatorSlot = SkillSlot.None;
        public KeyCode activatorKey = KeyCode.None;

        // While true and airborne: gravity off and vertical velocity damped (hover).
        protected bool allowHover;

        private const float HoverDamping = 8f; // per second, vertical speed fades by this rate

        // Armour added by running states, per body, fed to the stat hook.
        private static readonly Dictionary<CharacterBody, float> extraArmor = new Dictionary<CharacterBody, float>();
        private static bool statHooked;

        private float armorAdded;
        private float moveMult = 1f;
        private bool gravityOff, hovering, gravitySaved, savedGravity;

        private EnergyController energy;
        private FormController forms;
        private FighterModelController modelController;
        private FighterTracker tracker;
        private FighterFlight flight;

        protected EnergyController Energy => energy ? energy : (energy = GetComponent<EnergyController>());
        protected FormController Forms => forms ? forms : (forms = GetComponent<FormController>());
        protected FighterModelController ModelController => modelController ? modelController
            : (modelController = GetComponent<FighterModelController>());
        protected FighterTracker Tracker => tracker ? tracker : (tracker = GetComponent<FighterTracker>());
        protected FighterFlight Flight => flight ? flight : (flight = GetComponent<FighterFlight>());

        protected Animator Animator
        {
            get
            {
                var mc = ModelController;
                var a = mc ? mc.Animator : null;
                return a ? a : GetModelAnimator();
            }
        }

        internal FighterSurvivor Survivor
        {
            get
            {
                var id = GetComponent<FighterIdentity>();
                return id ? id.Survivor : null;
            }
        }

        internal FighterAudio Audio => Survivor?.Audio;

        protected Vector3 AimDirection => inputBank ? inputBank.aimDirection : transform.forward;

        protected Vector3 AimDirectionFlat
        {
            get
            {
                var d = AimDirection;
                d.y = 0f;
                if (d.sqrMagnitude < 0.0001f)
                {
                    d = transform.forward;
                    d.y = 0f;
                }
                return d.sqrMagnitude < 0.0001f ? Vector3.forward : d.normalized;
            }
        }

        protected Vector3 RightHandPosition => BonePosition(HumanBodyBones.RightHand);
        protected Vector3 LeftHandPosition => BonePosition(HumanBodyBones.LeftHand);
        protected Vector3 RightShoulderPosition => BonePosition(HumanBodyBones.RightShoulder);
        protected Vector3 MotorPosition => transform.position;

        // World position of a model bone; the body's core when the model has no such bone.
        protected Vector3 BonePosition(HumanBodyBones bone)
        {
            var a = Animator;
            var t = a ? a.GetBoneTransform(bone) : null;
            if (t) return t.position;
            return characterBody ? characterBody.corePosition : transform.position;
        }

        // Where a hand-anchored effect or beam sits; Center is between the hands.
        internal Vector3 HandPoint(HandPosition where)
        {
            if (where != HandPosition.Chest) return (RightHandPosition + LeftHandPosition) * 0.5f;
            var a = Animator;
            var t = a ? a.GetBoneTransform(HumanBodyBones.Chest) : null;
            if (!t && a) t = a.GetBoneTransform(HumanBodyBones.UpperChest);
            return t ? t.position : BonePosition(HumanBodyBones.Chest);
        }

        // A beam state hovers; without settings it ends at once (false).
        internal bool BeamStart(BeamSettings s)
        {
            allowHover = true;
            if (s == null && isAuthority) outer.SetNextStateToMain();
            return s != null;
        }

        protected float AreaMult => FighterUtil.AreaMult(gameObject);

        // Cooldown-reduction items scale Ki drains: the activator skill's cooldownScale, 1 without.
        protected float CooldownScale
        {
            get
            {
                var skill = activatorSlot != SkillSlot.None && skillLocator ? skillLocator.GetSkill(activatorSlot) : null;
                return skill ? skill.cooldownScale : 1f;
            }
        }

        // The current form's chargeSpeedMult; 1 in base or when unset.
        protected float FormChargeSpeed
        {
            get
            {
                var f = Forms ? Forms.CurrentForm : null;
                return f != null && f.chargeSpeedMult > 0f ? f.chargeSpeedMult : 1f;
            }
        }

        protected void PlayAnim(string layer, string animation, float crossfade = 0f)
        {
            var a = Animator;
            if (!a || string.IsNullOrEmpty(animation)) return;
            int index = a.GetLayerIndex(layer);
            if (crossfade > 0f) a.CrossFadeInFixedTime(animation, crossfade, index);
            else a.Play(animation, index, 0f);
        }

        // Plays from startTime seconds into the state.
        protected void PlayAnimFrom(string layer, string animation, float startTime, float crossfade)
        {
            var a = Animator;
            if (a && !string.IsNullOrEmpty(animation))
                a.CrossFadeInFixedTime(animation, crossfade, a.GetLayerIndex(layer), startTime);
        }

        // Seconds the clip lasts at this speed. The stand-in has no clips, so the length is the
        // caller's authored clipLength (4th argument), or fallback (3rd) when that is not positive.
        protected float GetAnimationLength(string clip, float speed, float fallback, float clipLength)
        {
            float length = clipLength > 0f ? clipLength : fallback;
            return length / Mathf.Max(0.01f, speed);
        }

        // Armour for as long as this state runs (R2API stat hook keyed by the body).
        protected void AddArmor(float armor)
        {
            if (!characterBody || armor == 0f) return;
            if (!statHooked)
            {
                statHooked = true;
                R2API.RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
                {
                    if (body && extraArmor.TryGetValue(body, out var a)) args.armorAdd += a;
                };
            }
            armorAdded += armor;
            extraArmor.TryGetValue(characterBody, out var current);
            extraArmor[characterBody] = current + armor;
            characterBody.RecalculateStats();
        }

        // Movement slow for this state's life; applied by ProcessMovement (several slows multiply).
        protected void AddSlow(float percent)
        {
            moveMult *= Mathf.Clamp01(1f - percent / 100f);
        }

        protected void GrantBarrier(float amount)
        {
            if (healthComponent && amount > 0f) healthComponent.AddBarrier(amount);
        }

        protected void DisableGravity()
        {
            gravityOff = true;
            ApplyGravity();
        }

        protected void RestoreGravity()
        {
            gravityOff = false;
            ApplyGravity();
        }

        // Gravity is off while disabled or hovering; the motor's own setting is restored after.
        private void ApplyGravity()
        {
            if (!characterMotor) return;
            bool off = gravityOff || hovering;
            if (!gravitySaved)
            {
                if (!off) return;
                savedGravity = characterMotor.useGravity;
                gravitySaved = true;
            }
            characterMotor.useGravity = !off && savedGravity;
        }

        protected void StopMovement()
        {
            if (!characterMotor) return;
            characterMotor.velocity = Vector3.zero;
            characterMotor.moveDirection = Vector3.zero;
        }

        protected void ForceUnground()
        {
            if (characterMotor && characterMotor.Motor != null) characterMotor.Motor.ForceUnground();
        }

        // Walks by the move input, slowed by AddSlow.
        protected void ProcessMovement()
        {
            if (!characterMotor || !inputBank) return;
            characterMotor.moveDirection = inputBank.moveVector * moveMult;
        }

        // Turns the body toward the flat aim; smoothing is a time constant in seconds (0 snaps).
        protected void FaceAim(float smoothing = 0f)
        {
            if (!characterDirection) return;
            var target = AimDirectionFlat;
            var f = target;
            if (smoothing > 0f)
            {
                var current = characterDirection.forward;
                current.y = 0f;
                if (current.sqrMagnitude > 0.0001f)
                    f = Vector3.Slerp(current.normalized, target, Mathf.Clamp01(Time.fixedDeltaTime / smoothing));
            }
            characterDirection.forward = f;
            characterDirection.moveVector = f;
        }

        protected bool IsSkillKeyDown()
        {
            if (activatorSlot != SkillSlot.None) return inputBank && SkillButton(activatorSlot).down;
            if (activatorKey != KeyCode.None) return Input.GetKey(activatorKey);
            return false;
        }

        private InputBankTest.ButtonState SkillButton(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return inputBank.skill1;
                case SkillSlot.Secondary: return inputBank.skill2;
                case SkillSlot.Utility: return inputBank.skill3;
                case SkillSlot.Special: return inputBank.skill4;
                default: return default;
            }
        }

        // Starts the first flagged skill whose button is pressed (justPressed for mustKeyPress skills).
        protected bool TryUseSkillsFromInput(bool primary, bool secondary, bool utility, bool special)
        {
            if (!inputBank || !skillLocator) return false;
            var flags = new[] { primary, secondary, utility, special };
            for (int i = 0; i < 4; i++)
            {
                if (!flags[i]) continue;
                var slot = (SkillSlot)i;
                var skill = skillLocator.GetSkill(slot);
                if (!skill || skill.skillDef == null) continue;
                var button = SkillButton(slot);
                bool pressed = skill.skillDef.mustKeyPress ? button.justPressed : button.down;
                if (pressed && skill.ExecuteIfReady()) return true;
            }
            return false;
        }

        protected static void CopyActivator(FighterSkillState from, FighterSkillState to)
        {
            if (from == null || to == null) return;
            to.activatorSlot = from.activatorSlot;
            to.activatorKey = from.activatorKey;
        }

        // One hit on each enemy body with a hurtbox in the sphere; returns how many were hit.
        protected int HitSphere(Vector3 center, float radius, float damageCoefficient, float procCoefficient, Vector3 force,
            float pushForce, DamageType damageType = DamageType.Generic, GameObject registeredEffect = null)
        {
            var victims = FindEnemies(new[] { center }, radius);
            if (victims.Count == 0) return 0;
            bool crit = RollCrit();
            foreach (var victim in victims)
            {
                var at = victim.body ? victim.body.corePosition : victim.transform.position;
                var outward = at - center;
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.0001f) outward = transform.forward;
                outward.y = 0f;
                outward = outward.normalized;
                Deal(victim, damageStat * damageCoefficient, crit, procCoefficient, force + outward * pushForce, damageType, at);
                if (registeredEffect) EffectManager.SimpleImpactEffect(registeredEffect, at, -outward, true);
            }
            return victims.Count;
        }

        // Living enemy bodies (one entry per body) with a hurtbox within radius of any of the points.
        internal List<HealthComponent> FindEnemies(IEnumerable<Vector3> points, float radius)
        {
            var found = new List<HealthComponent>();
            var team = GetTeam();
            foreach (var p in points)
                foreach (var c in Physics.OverlapSphere(p, radius, LayerIndex.entityPrecise.mask))
                {
                    var box = c ? c.GetComponent<HurtBox>() : null;
                    if (!box || !box.healthComponent || box.teamIndex == team) continue;
                    var h = box.healthComponent;
                    if (h == healthComponent || !h.alive || found.Contains(h)) continue;
                    found.Add(h);
                }
            return found;
        }

        internal void Deal(HealthComponent victim, float damage, bool crit, float procCoefficient, Vector3 force,
            DamageType damageType, Vector3 position)
        {
            var info = new DamageInfo
            {
                attacker = gameObject, inflictor = gameObject, damage = damage, crit = crit, position = position,
                force = force, procCoefficient = procCoefficient, damageType = damageType,
                damageColorIndex = DamageColorIndex.Default
            };
            victim.TakeDamage(info);
            if (GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
                GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !characterMotor) return;
            bool hover = allowHover && !characterMotor.isGrounded;
            if (hover != hovering)
            {
                hovering = hover;
                ApplyGravity();
            }
            if (hovering)
                characterMotor.velocity.y *= 1f - Mathf.Clamp01(HoverDamping * Time.fixedDeltaTime);
        }

        // A follow-up state a skill state sets without an activator inherits the key that started that one.
        private static FighterSkillState justExited;
        private static float justExitedAt;

        public override void OnEnter()
        {
            base.OnEnter();
            var before = justExited;
            justExited = null;
            if (before != null && before.outer == outer && justExitedAt == Time.fixedTime
                && activatorSlot == SkillSlot.None && activatorKey == KeyCode.None) CopyActivator(before, this);
        }

        public override void OnExit()
        {
            justExited = this;
            justExitedAt = Time.fixedTime;
            gravityOff = hovering = false;
            ApplyGravity();
            if (armorAdded != 0f && characterBody)
            {
                extraArmor.TryGetValue(characterBody, out var current);
                current -= armorAdded;
                if (Mathf.Abs(current) < 0.001f) extraArmor.Remove(characterBody);
                else extraArmor[characterBody] = current;
                armorAdded = 0f;
                characterBody.RecalculateStats();
            }
            base.OnExit();
        }
    }
}
