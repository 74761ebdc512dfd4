// Stand-in for the game's entity states: EntityStateMachine and the state classes (EntityState, BaseState,
// the character main state that reads input, stun, death, idle).
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        private Type _stateType;
        public SerializableEntityStateType(Type stateType) { _stateType = stateType; }
        public SerializableEntityStateType(string typeName) { _stateType = Type.GetType(typeName); }
        public Type stateType { get => _stateType; set => _stateType = value; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public GenericSkill activatorSkillSlot;
        public float fixedAge { get; set; }   // advanced by the machine before each FixedUpdate
        public float age { get; set; }        // advanced by the machine before each Update

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        /// <summary>
        /// This is always true in the stub, so every body runs its input, movement and skill code.
        /// In the game it is true only where this process has authority over the object over the
        /// network.
        /// </summary>
        protected bool isAuthority => true;
        /// <summary>
        /// Each of these component accessors calls GetComponent on every access. The game reads
        /// them from the machine's cached common components.
        /// </summary>
        protected CharacterBody characterBody => outer ? outer.Get<CharacterBody>() : null;
        protected CharacterMotor characterMotor => outer ? outer.Get<CharacterMotor>() : null;
        protected CharacterDirection characterDirection => outer ? outer.Get<CharacterDirection>() : null;
        protected InputBankTest inputBank => outer ? outer.Get<InputBankTest>() : null;
        protected HealthComponent healthComponent => outer ? outer.Get<HealthComponent>() : null;
        protected SkillLocator skillLocator => outer ? outer.Get<SkillLocator>() : null;
        protected ModelLocator modelLocator => outer ? outer.Get<ModelLocator>() : null;
        protected TeamComponent teamComponent => outer ? outer.Get<TeamComponent>() : null;
        protected Rigidbody rigidbody => outer ? outer.Get<Rigidbody>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        /// <summary>
        /// This is empty here because the machine adds fixedDeltaTime to fixedAge before calling
        /// it. In the game, the base FixedUpdate does that addition. So an override that skips
        /// base.FixedUpdate stops fixedAge there, but its fixedAge still grows in this stub; Update
        /// and age work the same way.
        /// </summary>
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }
        protected void PlayAnimation(string layerName, string animationStateName)
        {
            var animator = GetModelAnimator();
            if (animator) animator.Play(animationStateName, animator.GetLayerIndex(layerName), 0f);
        }
        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            var animator = GetModelAnimator();
            if (animator) animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, critStat, moveSpeedStat;
        protected bool isGrounded => characterMotor && characterMotor.isGrounded;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage; attackSpeedStat = body.attackSpeed; critStat = body.crit; moveSpeedStat = body.moveSpeed;
        }

        protected bool RollCrit() => Util.CheckRoll(critStat);
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);

        // Faces the aim for a while (at once with snap).
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            if (characterBody) characterBody.SetAimTimer(duration);
            var direction = characterDirection;
            if (!direction || !inputBank) return;
            var aim = inputBank.aimDirection; aim.y = 0f;
            if (snap) direction.forward = aim; else direction.moveVector = aim;
        }
    }

    // Reads the input bank each tick: movement, facing, sprint, jump, then the four skills.
    public class GenericCharacterMain : BaseState
    {
        protected Vector3 moveVector, aimDirection;
        protected bool jumpInputReceived, sprintInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        protected virtual void GatherInputs()
        {
            var input = inputBank;
            if (!input) { moveVector = Vector3.zero; jumpInputReceived = sprintInputReceived = false; return; }
            moveVector = input.moveVector;
            aimDirection = input.aimDirection;
            jumpInputReceived = input.jump.justPressed;
            sprintInputReceived = input.sprint.down;
        }

        protected virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            var direction = characterDirection;
            if (direction)
            {
                bool aiming = characterBody && characterBody.aimTimer > 0f;
                direction.moveVector = aiming ? new Vector3(aimDirection.x, 0f, aimDirection.z) : moveVector;
            }
            if (characterBody) characterBody.isSprinting = sprintInputReceived && moveVector.sqrMagnitude > 0.01f;
            ProcessJump();
        }

        protected virtual void ProcessJump()
        {
            var motor = characterMotor;
            if (!jumpInputReceived || !motor || !characterBody) return;
            if (!motor.isGrounded && motor.jumpCount >= characterBody.maxJumpCount) return;
            motor.Motor.ForceUnground();
            // Only the vertical speed is set, to jumpPower. The game's jump also adds horizontal
            // velocity along the move direction.
            motor.velocity.y = characterBody.jumpPower;
            motor.jumpCount++;
        }

        protected virtual void PerformInputs()
        {
            var skills = skillLocator;
            var input = inputBank;
            if (!skills || !input) return;
            Handle(skills.primary, input.skill1);
            Handle(skills.secondary, input.skill2);
            Handle(skills.utility, input.skill3);
            Handle(skills.special, input.skill4);
        }

        private static void Handle(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && (skill.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
    }

    public class Idle : EntityState { }

    // Stands still for stunDuration, then back to the main state; only Frozen or higher breaks it.
    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Body", "Stun");
            if (characterBody) characterBody.isSprinting = false;
            Halt();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Halt();
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        private void Halt()
        {
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    // Lies still, then removes the body after destroyDelay seconds.
    public class GenericCharacterDeath : BaseState
    {
        public float destroyDelay = 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Body", "Death");
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= destroyDelay && gameObject) Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace RoR2
{
    using EntityStates;

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }

        internal T Get<T>() where T : Component => GetComponent<T>();

        private void Start()
        {
            if (state == null) SetState(Create(initialStateType.stateType ?? mainStateType.stateType) ?? new Idle());
        }

        private static EntityState Create(Type type) => type != null ? (EntityState)Activator.CreateInstance(type) : null;

        public void SetNextState(EntityState newNextState)
        {
            if (state is GenericCharacterDeath || newNextState == null) return;   // the dead stay dead
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(Create(mainStateType.stateType) ?? new Idle());

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return nextState == newNextState;
        }

        public bool HasPendingState() => nextState != null;
        public bool IsInMainState() => state != null && mainStateType.stateType != null && state.GetType() == mainStateType.stateType;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state == null) return;
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
        }

        private void Update()
        {
            if (state == null) return;
            state.age += Time.deltaTime;
            state.Update();
        }

        private void OnDestroy()
        {
            var last = state;
            state = null;
            last?.OnExit();
        }
    }
}
