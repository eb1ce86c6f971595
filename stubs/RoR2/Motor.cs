// Stand-in for the game's movement side: KinematicCharacterController's motor (only its grounding
// state), RoR2's CharacterMotor (velocity toward the move direction, gravity, landing on world colliders
// by a downward raycast; no horizontal collision), CharacterDirection, InputBankTest and LayerIndex.
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    public abstract class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        internal bool grounded;
        internal float ungroundTimer;

        // Airborne now, and no snapping to ground for the given time.
        public void ForceUnground(float time = 0.1f)
        {
            grounded = false;
            ungroundTimer = time;
        }
    }
}

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal { get; private set; }
        public LayerMask mask => 1 << intVal;

        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex debris = new LayerIndex { intVal = 13 };
    }

    [RequireComponent(typeof(KinematicCharacterMotor))]
    [DefaultExecutionOrder(100)]
    public class CharacterMotor : BaseCharacterController
    {
        public Vector3 velocity;
        public int jumpCount;
        public bool useGravity = true;
        public float airControl = 0.25f;

        public Vector3 moveDirection { get; set; }
        public bool isGrounded => Motor.grounded;

        // Runs after the entity state machines (execution order 100), so it moves by this frame's input.
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            On.RoR2.CharacterMotor.CallPreMove(this, dt, (self, d) => self.PreMove(d));
            transform.position += velocity * dt;

            var motor = Motor;
            var body = GetComponent<CharacterBody>();
            Vector3 foot = body ? body.footPosition : transform.position;
            // From the body's centre (at least 0.5 m up) plus this step's fall, so a fast fall can't pass a floor.
            float lift = Mathf.Max(transform.position.y - foot.y, 0.5f) + Mathf.Max(0f, -velocity.y * dt);
            RaycastHit hit = default;
            motor.grounded = motor.ungroundTimer <= 0f && velocity.y <= 0f
                && Physics.Raycast(foot + Vector3.up * lift, Vector3.down, out hit, lift + 0.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (motor.ungroundTimer > 0f) motor.ungroundTimer -= dt;
            if (!motor.grounded) return;
            transform.position += Vector3.up * (hit.point.y - foot.y);
            velocity.y = 0f;
            jumpCount = 0;
        }

        void PreMove(float deltaTime)
        {
            var body = GetComponent<CharacterBody>();
            if (body)
            {
                var target = moveDirection * body.moveSpeed;
                var flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z),
                    body.acceleration * (isGrounded ? 1f : airControl) * deltaTime);
                velocity = new Vector3(flat.x, velocity.y, flat.z);
            }
            if (!isGrounded && useGravity) velocity += Physics.gravity * deltaTime;
        }
    }

    public class CharacterDirection : NetworkBehaviour
    {
        public Vector3 forward { get; set; } = Vector3.forward;
        public Vector3 moveVector { get; set; }
    }

    // A host presses a button by setting e.g. inputBank.jump.down; LateUpdate latches every button, so
    // justPressed lasts one frame.
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState jump, sprint, skill1, skill2, skill3, skill4;
        Vector3? aim;

        public Vector3 moveVector { get; set; }
        public Vector3 aimDirection { get => aim ?? transform.forward; set => aim = value.normalized; }
        public Vector3 aimOrigin => transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        void LateUpdate()
        {
            jump.PushState(jump.down);
            sprint.PushState(sprint.down);
            skill1.PushState(skill1.down);
            skill2.PushState(skill2.down);
            skill3.PushState(skill3.down);
            skill4.PushState(skill4.down);
        }
    }
}
