// Stand-in for the game's entity states (EntityStates) and RoR2's EntityStateMachine that runs them:
// the base states, the generic character main state (input, movement, jumps, skills, animator
// parameters), and the animator parameter names and smoothing settings.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority { Any = 0, Skill = 1, PrioritySkill = 2, Pain = 3, Stun = 4, Frozen = 5, Vehicle = 6, Death = 7 }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
        internal EntityState Instantiate() => stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; protected set; }
        public float age { get; protected set; }

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected ModelLocator modelLocator => GetComponent<ModelLocator>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected bool isAuthority => characterBody ? characterBody.hasEffectiveAuthority : true;

        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
        protected float GetDeltaTime() => Time.fixedDeltaTime;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += GetDeltaTime();
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState
    {
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }

    public class BaseCharacterMain : BaseState
    {
        protected BodyAnimatorSmoothingParameters.SmoothingParameters smoothingParameters;
        protected Animator modelAnimator { get; private set; }
        protected Vector3 estimatedVelocity { get; private set; }
        Vector3 lastPosition;

        public override void OnEnter()
        {
            base.OnEnter();
            var model = modelLocator ? modelLocator.modelTransform : null;
            modelAnimator = model ? model.GetComponent<Animator>() : null;
            lastPosition = transform.position;
        }

        public override void Update()
        {
            base.Update();
            if (Time.deltaTime > 0f) estimatedVelocity = (transform.position - lastPosition) / Time.deltaTime;
            lastPosition = transform.position;
            UpdateAnimationParameters();
        }

        // Speeds are along the facing direction, in units of the body's move speed.
        public virtual void UpdateAnimationParameters()
        {
            if (!modelAnimator) return;
            var v = characterMotor ? characterMotor.velocity : estimatedVelocity;
            var flat = new Vector3(v.x, 0f, v.z);
            var fwd = characterDirection ? characterDirection.forward : transform.forward;
            fwd = new Vector3(fwd.x, 0f, fwd.z).normalized;
            float perSpeed = characterBody && characterBody.moveSpeed > 0f ? 1f / characterBody.moveSpeed : 0f;
            modelAnimator.SetBool(AnimationParameters.isGrounded, !characterMotor || characterMotor.isGrounded);
            modelAnimator.SetBool(AnimationParameters.isMoving, flat.sqrMagnitude > 0.01f);
            // Values are written at once, unlike RoR2, which damps the walk, forward and right
            // speeds with the body's smoothing parameters; smoothingParameters is never filled
            // here.
            modelAnimator.SetFloat(AnimationParameters.forwardSpeed, Vector3.Dot(flat, fwd) * perSpeed);
            modelAnimator.SetFloat(AnimationParameters.rightSpeed, Vector3.Dot(flat, Vector3.Cross(Vector3.up, fwd)) * perSpeed);
            modelAnimator.SetFloat(AnimationParameters.upSpeed, v.y);
        }
    }

    public class GenericCharacterMain : BaseCharacterMain
    {
        protected bool jumpInputReceived, sprintInputReceived;
        protected Vector3 moveVector;

        public virtual bool CanExecuteSkill(GenericSkill skillSlot) => true;

        public virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection) characterDirection.moveVector = moveVector;
        }

        public virtual void ProcessJump()
        {
            var motor = characterMotor;
            if (!jumpInputReceived || !motor || !characterBody || motor.jumpCount >= characterBody.maxJumpCount) return;
            // Only the vertical speed is set, to jumpPower, unlike RoR2, whose jump also adds
            // horizontal speed from the move input and spawns jump effects.
            motor.velocity.y = characterBody.jumpPower;
            motor.Motor.ForceUnground();
            motor.jumpCount++;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
            {
                var input = inputBank;
                if (input)
                {
                    moveVector = input.moveVector;
                    sprintInputReceived = input.sprint.down;
                    jumpInputReceived |= input.jump.justPressed;
                }
                if (characterBody) characterBody.isSprinting = sprintInputReceived && moveVector.sqrMagnitude > 0.01f;
                HandleMovements();
                ProcessJump();
                var skills = skillLocator;
                if (input && skills)
                {
                    RunSkill(skills.primary, input.skill1);
                    RunSkill(skills.secondary, input.skill2);
                    RunSkill(skills.utility, input.skill3);
                    RunSkill(skills.special, input.skill4);
                }
            }
            jumpInputReceived = false;
        }

        void RunSkill(GenericSkill slot, InputBankTest.ButtonState button)
        {
            // Fires for as long as the button is held, unlike RoR2, which claims each press so
            // that a skill that must be key-pressed fires once per press.
            if (slot && button.down && CanExecuteSkill(slot)) slot.ExecuteIfReady();
        }
    }
}

namespace RoR2
{
    using EntityStates;

    public static class AnimationParameters
    {
        public static readonly int isGrounded = Animator.StringToHash("isGrounded");
        public static readonly int isMoving = Animator.StringToHash("isMoving");
        public static readonly int forwardSpeed = Animator.StringToHash("forwardSpeed");
        public static readonly int rightSpeed = Animator.StringToHash("rightSpeed");
        public static readonly int upSpeed = Animator.StringToHash("upSpeed");
    }

    public class BodyAnimatorSmoothingParameters : MonoBehaviour
    {
        public struct SmoothingParameters
        {
            public float walkMagnitudeSmoothDamp, forwardSpeedSmoothDamp, rightSpeedSmoothDamp;
        }
    }

    // Start enters the initial state (else the main one); FixedUpdate first applies a pending next state.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        public void SetNextState(EntityState newNextState) => nextState = newNextState;
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (var m in gameObject.GetComponents<EntityStateMachine>())
                if (m.customName == customName) return m;
            return null;
        }

        void Start()
        {
            if (state == null && (initialStateType.Instantiate() ?? mainStateType.Instantiate()) is EntityState s) SetState(s);
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();

        // States are not serialized, so a copy starts empty.
        protected internal override void OnCloned()
        {
            state = null;
            nextState = null;
        }
    }
}
