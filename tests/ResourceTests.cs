/*
 * Tests the resource pool and the resource skill. Each test builds a body whose pool takes its
 * regeneration rate from a lambda, steps the engine and checks `current`. Later checks depend on
 * the balances left by earlier calls.
 */
using System;
using RoR2;
using SurvivorFramework.Resources;
using SurvivorFramework.Skills;
using UnityEngine;
using Xunit;

namespace SurvivorFramework.Tests
{
    public class ResourceTests : Scene
    {

        /// <summary>
        /// Because `Body` adds the kit before the body wakes, `set` adjusts the pool before it
        /// starts. One 0.02 s step then lets the pool settle before it is returned.
        /// </summary>
        static ResourcePool P(float regen, Action<ResourcePool> set = null)
        {
            var b = Body(go => { var p = go.AddComponent<ResourcePool>(); p.regenProvider = () => regen; set?.Invoke(p); });
            Run(0.02f);
            return Pool(b);
        }

        [Fact]
        public void ThePoolRegeneratesAndSpendsOnlyWhatItHolds()
        {
            var p = P(10f);
            Assert.Equal(100f, p.current);
            Assert.True(p.TrySpend(60f));
            Assert.False(p.CanAfford(50f));
            Assert.False(p.TrySpend(50f));
            Assert.False(p.TrySpend(-5f));
            // Spending 60 of 100 leaves 40, and one second at 10 per second brings it to 50.
            Run(1f);
            Assert.Equal(50f, p.current, 2);
            p.Add(500f);
            Assert.Equal(100f, p.current);
            // Without effective authority, a spend fails even when the pool can afford it.
            p.GetComponent<CharacterBody>().hasEffectiveAuthority = false;
            Assert.False(p.TrySpend(10f));
        }

        [Fact]
        public void AReserveCapsWhatCanBeHeldAndSpent()
        {
            // The lambda captures `r`, so changing it moves the reserve on the next tick: 100 − 30
            // = 70, then 100 − 60 = 40.
            float r = 30f;
            var p = P(10f, x => x.reserveProvider = () => r);
            Assert.Equal(70f, p.current);
            r = 60f;
            Run(0.02f);
            Assert.Equal(40f, p.current);
            // With no regeneration, reserving 30 leaves 70 to spend. A further reserve of 80 fails
            // because only 70 is held.
            var q = P(0f);
            Assert.True(q.TryReserve(30f));
            Assert.Equal(70f, q.current);
            Assert.False(q.TrySpend(71f));
            Assert.False(q.TryReserve(80f));
            Assert.False(q.TryReserve(-1f));
            q.Release(30f);
            q.Add(30f);
            Assert.Equal(100f, q.current);
        }

        [Fact]
        public void PausedRegenStopsButAPendingRateStillAddsForOneTick()
        {
            var p = P(10f);
            p.TrySpend(50f);
            p.regenPaused = true;
            Run(1f);
            Assert.Equal(50f, p.current);
            // The pending rate counts for one 0.02 s step only: 100 × 0.02 adds 2, giving 52
            // rather than 60.
            p.pendingRateThisTick = 100f;
            Run(0.1f);
            Assert.Equal(52f, p.current, 3);
            p.regenPaused = false;
            Run(1f);
            Assert.Equal(62f, p.current, 2);
        }

        [Fact]
        public void OnEmptyFiresWhenThePoolReachesZero()
        {
            int n = 0;
            float rate = 0f;
            // The negative rate drains the 10 added (10 − 25 over 0.5 s), but `current` stops at 0
            // and `onEmpty` fires a second time.
            var p = P(0f, x => { x.regenProvider = () => rate; x.onEmpty += () => n++; });
            p.TrySpend(100f);
            Assert.Equal(1, n);
            p.Add(10f);
            rate = -50f;
            Run(0.5f);
            Assert.Equal(0f, p.current);
            Assert.Equal(2, n);
        }

        [Fact]
        public void AResourceSkillIsGatedByItsPoolAndSpendsTheMultipliedCost()
        {
            var d = ScriptableObject.CreateInstance<ResourceSkillDef>();
            d.resourceCost = 20f;
            d.baseMaxStock = 9;
            var p = P(0f, x => x.gameObject.AddComponent<GenericSkill>().AssignSkill(d));
            var s = p.GetComponent<GenericSkill>();
            try
            {
                Assert.True(s.ExecuteIfReady());
                Assert.Equal(80f, p.current);
                // The multiplier is static, so `finally` clears it for later tests. At 1.5, the
                // cost of 20 becomes 30 (80 → 50).
                ResourceSkillDef.costMultiplier = _ => 1.5f;
                s.ExecuteIfReady();
                Assert.Equal(50f, p.current);
                ResourceSkillDef.costMultiplier = _ => 0.5f;
                s.ExecuteIfReady();
                Assert.Equal(30f, p.current);
                ResourceSkillDef.costMultiplier = _ => 2f;
                Assert.True(s.ExecuteIfReady());
                Assert.Equal(0f, p.current);
                Assert.False(s.ExecuteIfReady());
                // Stock 9 minus four successful casts leaves 5, so the refused cast takes no
                // stock.
                Assert.Equal(5, s.stock);
            }
            finally { ResourceSkillDef.costMultiplier = null; }
        }
    }
}
