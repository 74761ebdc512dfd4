// Stand-in for the game's skills: SkillDef and SkillFamily (RoR2.Skills), GenericSkill (stock, cooldown,
// execution through its state machine) and SkillLocator.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool mustKeyPress, isCombatSkill = true, canceledFromSprinting, cancelSprintingOnActivation = true,
            beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot && skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot ? skillSlot.stateMachine : null;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        // Starts the state on the skill's machine, takes the stock and lets the cooldown run.
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = InstantiateNextState(skillSlot);
            if (state == null || !skillSlot.stateMachine.SetInterruptState(state, interruptPriority)) return;
            skillSlot.startedState = state;
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
        }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var type = activationState.stateType;
            if (type == null) return null;
            var state = (EntityState)Activator.CreateInstance(type);
            state.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
        }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        /// <summary>
        /// A defaultVariantIndex past the end of variants gives null in this stub. The game indexes
        /// the array directly, so the same index would throw.
        /// </summary>
        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public SkillFamily _skillFamily;
        public SkillFamily skillFamily { get => _skillFamily; set => _skillFamily = value; }
        private SkillDef baseSkill;
        public float cooldownScale = 1f;
        public int stock;
        public float rechargeStopwatch;
        internal EntityState startedState;   // the state this skill last started (for beginSkillCooldownOnSkillEnd)

        /// <summary>
        /// This stub has no skill overrides, so skillDef is the base skill or else the family
        /// default. The game's GenericSkill also lets SetSkillOverride replace the current skill
        /// for a while.
        /// </summary>
        public SkillDef skillDef => baseSkill ? baseSkill : skillFamily ? skillFamily.defaultSkillDef : null;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        public int maxStock => skillDef ? skillDef.GetMaxStock(this) : 0;
        public float finalRechargeInterval => skillDef ? Mathf.Max(0f, skillDef.GetRechargeInterval(this) * cooldownScale) : 0f;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;

        private bool stocked;
        private void Awake() { if (!stocked) Restock(); }

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            baseSkill = newSkillDef;
            Restock();
        }

        private void Restock()
        {
            stocked = true;
            if (!skillDef) return;
            if (skillDef.fullRestockOnAssign) stock = maxStock; else stock = Mathf.Min(stock, maxStock);
            rechargeStopwatch = 0f;
            startedState = null;
        }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        private void FixedUpdate()
        {
            var def = skillDef;
            if (!def || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            if (def.beginSkillCooldownOnSkillEnd && startedState != null)
            {
                var machine = stateMachine;
                if (machine && (machine.state == startedState || machine.nextState == startedState)) return;
                startedState = null;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            float interval = finalRechargeInterval;
            if (rechargeStopwatch < interval) return;
            rechargeStopwatch -= interval;
            stock = Mathf.Min(maxStock, stock + def.rechargeStock);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        public GenericSkill GetSkill(SkillSlot slot) => slot switch
        {
            SkillSlot.Primary => primary, SkillSlot.Secondary => secondary, SkillSlot.Utility => utility, SkillSlot.Special => special, _ => null
        };
    }
}
