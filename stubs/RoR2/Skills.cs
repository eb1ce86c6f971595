// Stand-in for the game's skills (RoR2, RoR2.Skills): SkillLocator slots, GenericSkill (stock, recharge,
// CanExecute through the On.RoR2 hook chain) and SkillDef (readiness, stock use, activation state).
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public EntityStateMachine stateMachine;
        public SkillDef skillDef { get; private set; }
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; private set; }
        public int stock { get; set; }
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public float rechargeStopwatch { get; set; }
        public float cooldownRemaining => skillDef && stock < maxStock ? Mathf.Max(0f, skillDef.baseRechargeInterval - rechargeStopwatch) : 0f;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public void AssignSkill(SkillDef def)
        {
            skillDef = def;
            skillInstanceData = def ? def.OnAssigned(this) : null;
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        public bool CanExecute() => On.RoR2.GenericSkill.CallCanExecute(this, self => self.skillDef && self.skillDef.IsReady(self));

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        // A copy gets its own instance data from its own components.
        void Awake()
        {
            if (skillDef && skillInstanceData == null) skillInstanceData = skillDef.OnAssigned(this);
        }

        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            // Counts against the base interval, unlike RoR2, which shortens it by the slot's
            // cooldown scale and flat reduction.
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            stock++;
            rechargeStopwatch = 0f;
        }

        protected internal override void OnCloned() => skillInstanceData = null;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public float baseRechargeInterval;
        public int baseMaxStock = 1, stockToConsume = 1, requiredStock = 1;
        public SerializableEntityStateType activationState;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stock -= stockToConsume;
            var next = activationState.Instantiate();
            // Queues the state unconditionally, unlike RoR2, which hands it to the state machine
            // with the skill def's interrupt priority.
            if (next != null && skillSlot.stateMachine) skillSlot.stateMachine.SetNextState(next);
        }

        public class BaseSkillInstanceData { }
    }
}
