using JetBrains.Annotations;
using RoR2;
using RoR2.Skills;
using SurvivorFramework.Resources;
using System;

namespace SurvivorFramework.Skills
{
    // A skill that costs pool from a ResourcePool (found on the body this skill is
    // slotted into). IsReady blocks it when the pool can't afford it; OnExecute deducts the cost.
    public class ResourceSkillDef : SkillDef
    {
        public float resourceCost;

        // Multiplies resourceCost at spend time (never below 1). Optional: unset = fixed cost.
        public static Func<GenericSkill, float> costMultiplier;

        public override BaseSkillInstanceData OnAssigned([NotNull] GenericSkill skillSlot)
        {
            return new InstanceData
            {
                pool = skillSlot.GetComponent<ResourcePool>()
            };
        }

        private static ResourcePool GetPool(GenericSkill slot)
        {
            var data = slot.skillInstanceData as InstanceData;
            return data != null ? data.pool : null;
        }

        public override bool IsReady([NotNull] GenericSkill skillSlot)
        {
            var pool = GetPool(skillSlot);
            // A slot whose body has no ResourcePool is gated only by the base cooldown and stock
            // checks.
            return base.IsReady(skillSlot) && (!pool || pool.CanAfford(resourceCost));
        }

        public override void OnExecute([NotNull] GenericSkill skillSlot)
        {
            var pool = GetPool(skillSlot);
            if (pool)
            {
                // With resourceCost 10 and a multiplier of 1.5, this spends 15; a multiplier of
                // 0.5 is raised to 1, so cost never drops below resourceCost.
                float cost = resourceCost * (costMultiplier != null ? UnityEngine.Mathf.Max(1f, costMultiplier(skillSlot)) : 1f);
                // IsReady checked only the unmultiplied cost, so the multiplied cost can exceed
                // current; the fallback then drains the pool to zero.
                if (!pool.TrySpend(cost))
                    pool.TrySpend(UnityEngine.Mathf.Min(cost, pool.current)); // can't afford the full cost: take what's left.
            }
            base.OnExecute(skillSlot);
        }

        protected class InstanceData : BaseSkillInstanceData
        {
            public ResourcePool pool;
        }
    }
}
