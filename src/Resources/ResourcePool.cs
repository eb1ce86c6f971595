using RoR2;
using System;
using UnityEngine;

namespace SurvivorFramework.Resources
{
    // Generic consumable pool on a body. Regen ticks in FixedUpdate. Only the body's
    // authority side ticks, so authority is the sole writer of these values.
    [DisallowMultipleComponent]
    public class ResourcePool : MonoBehaviour
    {
        // Bar identity & palette.
        public string displayName = "Resource";
        public Color barColor = new Color(0.25f, 0.55f, 1f);
        // True -> the bar shows its glow state.
        public Func<bool> glowProvider;

        // Max is ALWAYS provider-driven -- the host computes it.
        public Func<float> maxProvider = () => 100f;
        public float max => Mathf.Max(0f, maxProvider());
        public Func<float> regenProvider = () => 1f;
        // Lazily evaluated the first time this pool ticks.
        private bool initialized;

        public float current { get; private set; }

        // Returns an amount reserved away from the usable pool (clamped to max) while set.
        // It can't be spent, and current is clamped to the new usable max on the next tick.
        public Func<float> reserveProvider;
        public float reserved { get; private set; }

        // Max minus what is reserved.
        public float usableMax => Mathf.Max(0f, max - reserved);

        public float fraction => max > 0f ? current / max : 0f;

        // Extra regen per second added for the next tick only, then cleared.
        [NonSerialized] public float pendingRateThisTick;

        public void Release(float amount) => reserved = Mathf.Max(0f, reserved - amount);

        // Stops the provider's regen while set; pendingRateThisTick still applies.
        [NonSerialized] public bool regenPaused;

        public event Action onEmpty;

        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private bool HasAuthority => body && body.hasEffectiveAuthority;

        private void FixedUpdate()
        {
            if (!HasAuthority) return;
            // Polled before the first-tick init so that current starts at the usable max, not the
            // full max.
            if (reserveProvider != null) reserved = Mathf.Clamp(reserveProvider(), 0f, max);
            if (!initialized)
            {
                // Deferred until now so the first read of max happens once the body is set up.
                current = usableMax;
                initialized = true;
            }
            // pendingRateThisTick is added even while paused, so charging still refills a paused
            // pool.
            float gained = (regenPaused ? 0f : regenProvider()) + pendingRateThisTick;
            pendingRateThisTick = 0f;
            float before = current;
            // Rates are per second: a gain of 20 with a 0.02 s step adds 0.4 per tick. The clamp
            // also pulls current down when the reserve has grown.
            current = Mathf.Clamp(current + gained * Time.fixedDeltaTime, 0f, usableMax);
            // Fires only on the tick that crosses from above zero to zero, so a pool that sits at
            // zero does not fire again.
            if (before > 0f && current <= 0f) onEmpty?.Invoke();
        }

        public bool CanAfford(float amount) => current >= amount;

        public bool TrySpend(float amount)
        {
            // Non-authority callers always get false and leave current unchanged. A negative
            // amount is refused so it cannot be used to add.
            if (!HasAuthority || amount < 0f || current < amount) return false;
            current -= amount;
            // Unlike FixedUpdate, this fires on every spend that leaves the pool at zero,
            // including a spend of zero from an empty pool.
            if (current <= 0f)
            {
                onEmpty?.Invoke();
            }
            return true;
        }

        public void Add(float amount)
        {
            if (!HasAuthority) return;
            current = Mathf.Clamp(current + amount, 0f, usableMax);
        }

        // Reserves immediately, not after the next FixedUpdate's provider poll -- caps
        // current right away if it now sits above usableMax.
        public bool TryReserve(float amount)
        {
            if (amount < 0f) return false;
            // Refused when the total reserve would exceed max. A later FixedUpdate overwrites
            // reserved whenever reserveProvider is set.
            if (reserved + amount > max) return false;
            reserved += amount;
            current = Mathf.Min(current, usableMax);
            return true;
        }
    }
}
