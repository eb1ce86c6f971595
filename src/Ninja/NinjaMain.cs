using System;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using SurvivorFramework.Movement;
using SurvivorFramework.Net;
using UnityEngine;

namespace SurvivorFramework.Ninja
{
    // main state on top of GenericCharacterMain: wall walking, charged leaps and jump handling
    public class NinjaMain : GenericCharacterMain
    {
        SurfaceWalker walker;
        NinjaSettings cfg;
        NinjaBody ninja;
        EntityStateMachine weaponMachine;
        float leapStart, wallFlipReadyAt;
        float chargeStart = -1f;
        bool charging, leaping, fallingIdle;
        Vector3 leapVel;

        public override void OnEnter()
        {
            base.OnEnter();
            walker = GetComponent<SurfaceWalker>();
            ninja = GetComponent<NinjaBody>();
            cfg = ninja ? ninja.settings : new NinjaSettings();
            float s = cfg.walkSmoothing();
            smoothingParameters.walkMagnitudeSmoothDamp = s;
            smoothingParameters.forwardSpeedSmoothDamp = s;
            smoothingParameters.rightSpeedSmoothDamp = s;
        }

        // walker and leap only tick on the authority
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (walker) walker.Tick(GetDeltaTime());
            TickLeap(GetDeltaTime());

            // deferred to post-sim (same tick as leap-clear) so the fall clip can't stamp over a leap pose
            if (ninja && ninja.fallPoseRequested)
            {
                ninja.fallPoseRequested = false;
                if (characterMotor && !characterMotor.isGrounded && !(walker && walker.onWall))
                {
                    fallingIdle = true;
                    Pose(cfg.fallPose, 0.2f);
                }
            }
            // Charging also ends the fall loop because the charge pose replaces it.
            if (fallingIdle && characterMotor && (characterMotor.isGrounded || (walker && walker.onWall) || charging))
            {
                fallingIdle = false;
                // An active primary or full-body weapon clip keeps its pose instead of being reset
                // to empty.
                if (!charging && !leaping && !OwnsFullBody(WeaponState())) Pose(cfg.empty, 0.12f);
            }
        }

        public override void OnExit()
        {
            // only Empty overrides; full-body weapon clips fall back to the generic main on their removal
            if (charging || leaping || fallingIdle) PoseLocal(cfg.empty, 0.1f);
            if (walker) walker.hold = false;
            charging = false;
            leaping = false;
            fallingIdle = false;
            chargeStart = -1f;
            base.OnExit();
        }

        // kept off the primary while charging so the hold key can't fire an attack
        public override bool CanExecuteSkill(GenericSkill skillSlot)
        {
            if (charging && skillLocator && skillSlot == skillLocator.primary) return false;
            return base.CanExecuteSkill(skillSlot);
        }

        void Pose(string state, float fade) { if (!string.IsNullOrEmpty(state)) AnimSync.Play(characterBody, cfg.layer, state, fade); }
        void PoseLocal(string state, float fade) { if (!string.IsNullOrEmpty(state)) AnimSync.PlayLocal(characterBody, cfg.layer, state, fade); }

        EntityState WeaponState()
        {
            if (!weaponMachine) weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            return weaponMachine ? weaponMachine.state : null;
        }

        bool OwnsFullBody(EntityState st) => st != null && (cfg.isPrimaryAttack(st) || cfg.ownsFullBody(st));

        // slows movement during the primary attack and while charging a leap
        public override void HandleMovements()
        {
            base.HandleMovements();
            EntityState st = WeaponState();
            bool slow = cfg.isPrimaryAttack(st) && (cfg.primarySlowActive == null || cfg.primarySlowActive(st));
            if (characterMotor && slow) characterMotor.moveDirection *= cfg.primaryMoveMult();
            if (charging && characterMotor)
            {
                float m = cfg.chargeMoveMult();
                characterMotor.moveDirection *= m;
                if (isAuthority)
                {
                    Vector3 v = characterMotor.velocity;
                    // Only the authority moves the body, so horizontal speed is scaled there
                    // alone; vertical speed is left intact.
                    characterMotor.velocity = new Vector3(v.x * m, v.y, v.z * m);
                }
            }
        }

        // on a wall, drive the grounded idle/run parameters from the velocity along the surface
        public override void UpdateAnimationParameters()
        {
            base.UpdateAnimationParameters();
            if (!walker || !walker.onWall || !modelAnimator) return;
            // The authority reads its own motor velocity; other clients only have the estimated
            // velocity.
            bool moving = Vector3.ProjectOnPlane(isAuthority && characterMotor ? characterMotor.velocity : estimatedVelocity, walker.surfaceNormal).magnitude > 0.5f;
            modelAnimator.SetBool(AnimationParameters.isGrounded, true);
            modelAnimator.SetBool(AnimationParameters.isMoving, moving);
            modelAnimator.SetFloat(AnimationParameters.forwardSpeed, moving ? 1f : 0f);
            modelAnimator.SetFloat(AnimationParameters.rightSpeed, 0f);
            modelAnimator.SetFloat(AnimationParameters.upSpeed, 0f);
        }

        // speed fraction from how long jump was held: 0 at tapThreshold, 1 at chargedMax
        float LeapFraction(float held)
        {
            float tap = cfg.tapThreshold();
            // The full-charge time is kept at least 0.05s past the tap threshold so the division
            // never hits zero or goes negative.
            float full = Mathf.Max(tap + 0.05f, cfg.chargedMax());
            // With tap 0.2 and full 1.0, holding for 0.6s gives (0.6-0.2)/0.8 = 0.5.
            return Mathf.Clamp01((held - tap) / (full - tap));
        }

        // normal is only passed when leaping off a wall or ceiling
        void StartLeap(float frac, Vector3? surfaceNormal)
        {
            var aim = GetAimRay().direction;
            // A normal pointing mostly down (y below -0.5) means the character hangs from a
            // ceiling.
            bool fromCeiling = surfaceNormal.HasValue && surfaceNormal.Value.y < -0.5f;

            // push the aim away from the surface so the leap doesn't clip back into it
            if (surfaceNormal.HasValue)
            {
                var n = surfaceNormal.Value;
                float toward = Vector3.Dot(aim, n);
                // Aim less than 0.35 away from the surface is bent outward: the inward part is
                // removed and 0.6 of the normal added, then normalized.
                if (toward < 0.35f) aim = (aim - n * toward + n * 0.6f).normalized;
            }

            // horizontal forward; falls back to the facing direction when aiming straight up or down
            Vector3 fwd = new Vector3(aim.x, 0, aim.z);
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = characterDirection ? characterDirection.forward : transform.forward;
            fwd.Normalize();

            // aim pitch with a floor; off a ceiling the leap may also point downward
            float pitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f));
            float minPitch = cfg.leapMinPitch() * Mathf.Deg2Rad;
            const float maxPitch = 80f * Mathf.Deg2Rad;
            pitch = fromCeiling ? Mathf.Clamp(pitch, -maxPitch, maxPitch)
                                : Mathf.Clamp(pitch, minPitch, maxPitch);

            aim = fwd * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);

            // Mastery counts from 1, so a missing or zero count adds no bonus speed.
            int mastery = ninja && ninja.totalMastery != null ? Mathf.Max(1, ninja.totalMastery()) : 1;
            // With max 30, 2 per mastery and cap 36, mastery 4 gives min(36, 36) = 36 and mastery
            // 5 is also capped at 36.
            float maxSpeed = Mathf.Min(cfg.leapSpeedCap(), cfg.leapSpeedMax() + cfg.leapSpeedPerMastery() * (mastery - 1));
            // The upper bound is at least the minimum speed, so the lerp never runs backwards when
            // the cap is below it.
            float speed = Mathf.Lerp(cfg.leapSpeedMin(), Mathf.Max(cfg.leapSpeedMin(), maxSpeed), frac);

            // sprinting adds momentum on top of the charge-scaled leap
            if (characterBody && (characterBody.isSprinting || (inputBank && inputBank.sprint.down && inputBank.moveVector.sqrMagnitude > 0.1f)))
                speed *= cfg.leapSprintMult();

            leapVel = aim * speed;
            leaping = true;
            leapStart = Time.time;
            fallingIdle = false;
            if (characterMotor)
            {
                characterMotor.Motor.ForceUnground();
                characterMotor.velocity = leapVel;
                // The leap counts as the first jump, so only extra air jumps remain afterward.
                characterMotor.jumpCount = Mathf.Max(characterMotor.jumpCount, 1);
            }
            if (characterDirection) characterDirection.forward = fwd;
            Pose(cfg.leapPose, 0.05f);
        }

        // integrates the leap velocity by hand each tick
        void TickLeap(float dt)
        {
            if (!leaping || !characterMotor) return;
            float age = Time.time - leapStart;

            // reaching a wall after the first moment ends the leap
            if (age > 0.1f && walker && walker.onWall)
            {
                leaping = false;
                fallingIdle = false;
                Pose(cfg.empty, 0.15f);
                return;
            }
            // The 0.15s grace stops the leap ending on the tick it leaves the ground, before
            // ForceUnground takes effect.
            bool landed = age > 0.15f && characterMotor.isGrounded;
            // A leap that loses over 80% of its speed after 0.1s counts as stuck on geometry;
            // leaps under 5 m/s are exempt so slow ones don't end at once.
            bool snagged = age > 0.1f && characterMotor.velocity.sqrMagnitude < 0.04f * leapVel.sqrMagnitude && leapVel.sqrMagnitude > 25f;
            if (landed || snagged || age > cfg.leapMaxTime())
            {
                leaping = false;
                // mid-air unwalled falls drop into the falling idle loop
                bool midAir = !characterMotor.isGrounded && !(walker && walker.onWall);
                if (midAir) { if (!fallingIdle) Pose(cfg.fallPose, 0.25f); }
                else Pose(cfg.empty, 0.2f);
                fallingIdle = midAir;
                return;
            }

            // start the fall loop at the clip end or the apex, whichever is first, losing no momentum
            if (!fallingIdle && (age > cfg.leapClipSeconds || (age > 0.2f && leapVel.y < 0f)))
            {
                fallingIdle = true;
                Pose(cfg.fallPose, 0.3f);
            }

            leapVel += Physics.gravity * cfg.leapGravity() * dt;
            leapVel *= Mathf.Max(0f, 1f - cfg.leapDrag() * dt);

            var mv = inputBank ? inputBank.moveVector : Vector3.zero;
            leapVel += new Vector3(mv.x, 0, mv.z) * cfg.leapAirControl() * dt;

            // Gravity for one tick is subtracted in advance because the motor adds it again, so
            // leapVel alone sets the motion.
            characterMotor.velocity = leapVel - Physics.gravity * dt;
        }

        // diverts the engine jump: hold charges a leap (ground or wall), taps fall through
        public override void ProcessJump()
        {
            bool onWall = walker && walker.onWall;

            if (isAuthority && characterMotor && inputBank && characterBody && characterBody.isPlayerControlled)
            {
                bool hasJumps = onWall || characterMotor.isGrounded;

                // left behind in the air: drop the charge and clear the lingering input
                if (!hasJumps && chargeStart >= 0f)
                {
                    chargeStart = -1f;
                    // Releasing the wall hold here keeps the walker from staying anchored once the
                    // charge is dropped.
                    if (charging) { charging = false; if (walker) walker.hold = false; Pose(cfg.empty, 0.1f); }
                }

                // fresh press while jumpable starts the charge, swallowing the first jump
                if (hasJumps && chargeStart < 0f && jumpInputReceived)
                {
                    jumpInputReceived = false;
                    // The press is already consumed, so a wall jump inside the settle time is
                    // dropped, not queued.
                    if (onWall && Time.time < wallFlipReadyAt) return;  // settle time between wall jumps: a comfortable input window
                    chargeStart = Time.time;
                }

                if (chargeStart >= 0f)
                {
                    float held = Time.time - chargeStart;

                    // while held: past the tap threshold the charge starts and anchors to the wall
                    if (inputBank.jump.down)
                    {
                        jumpInputReceived = false;
                        if (!charging && held >= cfg.tapThreshold())
                        {
                            charging = true;
                            if (onWall) walker.hold = true;
                            Pose(cfg.chargePose, 0.12f);
                        }
                        // Returning skips the engine jump for as long as the key is held.
                        return;
                    }

                    chargeStart = -1f;
                    if (charging)
                    {
                        charging = false;
                        Vector3? grip = null;
                        if (onWall) { grip = walker.surfaceNormal; walker.Release(Vector3.zero); }
                        CancelPrimaryForJump(false);  // keep the full-body attack anim through the leap start
                        StartLeap(LeapFraction(held), grip);
                        return;
                    }

                    // tap on a wall jumps off it
                    if (onWall)
                    {
                        if (walker.JumpOff())
                        {
                            CancelPrimaryForJump(false);
                            wallFlipReadyAt = Time.time + cfg.wallFlipSeconds;
                            Pose(cfg.wallFlip, 0.05f);
                        }
                        return;
                    }

                    // A release before the charge began re-raises the jump input, so the base jump
                    // below still fires.
                    jumpInputReceived = true;  // single tap: re-arm for the normal engine jump
                }
            }

            // An engine jump pressed during a leap ends the leap so TickLeap stops overwriting the
            // velocity.
            if (leaping && jumpInputReceived)
            {
                leaping = false;
                fallingIdle = false;
                Pose(cfg.empty, 0.1f);
            }

            bool airborne = characterMotor && !characterMotor.isGrounded;
            // Comparing jumpCount before and after shows whether the base call actually jumped.
            int jumpsBefore = characterMotor ? characterMotor.jumpCount : 0;
            base.ProcessJump();

            bool performed = characterMotor && characterMotor.jumpCount > jumpsBefore;
            if (performed) CancelPrimaryForJump(airborne);
            if (airborne && performed) Pose(cfg.airJump, 0.05f);
        }

        // clip ends with the jump; the full-body claim drops too only when a mid-air jump replaces it
        void CancelPrimaryForJump(bool clearFullBody)
        {
            EntityState st = WeaponState();
            if (!isAuthority || !weaponMachine || !cfg.isPrimaryAttack(st)) return;
            // The attack is ended only on the authority, which runs the weapon state machine.
            weaponMachine.SetNextStateToMain();
            if (clearFullBody) Pose(cfg.empty, 0.1f);
        }
    }
}
