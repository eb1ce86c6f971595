/*
 * Spawn entity state that hides the character briefly inside a smoke burst. OnEnter spawns the
 * configured smoke 0.6 above the feet at scale 2.2, plays a sound, zeroes velocity and hides the
 * model by raising invisibilityCount. FixedUpdate reveals it after 0.18 s, and the authority
 * returns to main at 0.55 s. OnExit also reveals it, and the hidden flag limits the count to one
 * decrement.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace SurvivorFramework.Ninja
{
    // spawn smoke: the smoke burst at feet, invisible ~0.18s so it reads as a vanish, shown on spawn.
    public class NinjaSpawnSmoke : BaseState
    {
        const float HiddenSeconds = 0.18f, Duration = 0.55f;

        CharacterModel model;
        bool hidden;

        public override void OnEnter()
        {
            base.OnEnter();
            var ninja = GetComponent<NinjaBody>();
            var smoke = ninja ? ninja.settings.spawnSmoke : null;
            if (smoke && characterBody)
                EffectManager.SpawnEffect(smoke, new EffectData { origin = characterBody.footPosition + Vector3.up * 0.6f, scale = 2.2f }, false);
            Util.PlaySound("Play_bandit2_shift_exit", gameObject);
            model = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            // The hidden flag records that this state added the increment, so Reveal removes only
            // its own.
            if (model) { model.invisibilityCount++; hidden = true; }
            if (characterMotor) characterMotor.velocity = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (hidden && fixedAge >= HiddenSeconds) Reveal();
            // Only the authority leaves the state.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        void Reveal()
        {
            if (!hidden) return;
            hidden = false;
            // The count is clamped so it never drops below zero.
            if (model) model.invisibilityCount = Mathf.Max(0, model.invisibilityCount - 1);
        }

        public override void OnExit()
        {
            Reveal();
            base.OnExit();
        }

        /// <summary>
        /// Only Death-priority interrupts can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
