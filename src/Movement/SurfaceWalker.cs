using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using SurvivorFramework.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace SurvivorFramework.Movement
{
    // Wall and ceiling walking. NinjaMain ticks it on the body's authority every fixed step: an airborne
    // body that meets a wall or ceiling clings to it, walks along it from the move input, and lets go when
    // the surface ends or it reaches floor-like ground. The authority sends its mode and surface to every
    // copy of the body.
    [DisallowMultipleComponent]
    public class SurfaceWalker : MonoBehaviour
    {
        // Sent as one byte in SurfaceStateMessage.
        public enum Mode : byte { Ground, Wall, Ceiling }

        // Normals steeper than this (y above it) count as floor, which the walker never clings to.
        public float floorNormalY = 0.7f;
        // Extra reach past the body's radius when looking for and holding on to a surface.
        public float skin = 0.3f;
        public float jumpAwaySpeed = 12f;

        public bool onWall { get; private set; }
        public Vector3 surfaceNormal { get; private set; } = Vector3.up;
        // Anchors the body in place while set (NinjaMain holds it while a leap charges on the wall).
        public bool hold { get; set; }

        private CharacterBody body;
        private Mode mode, sentMode;
        private Vector3 sentNormal = Vector3.up;

        private void Awake() => body = GetComponent<CharacterBody>();

        private bool IsFloor(Vector3 n) => n.y > floorNormalY;

        public void Tick(float dt)
        {
            var motor = body ? body.characterMotor : null;
            if (!motor) return;
            if (!onWall)
            {
                Vector3 v = motor.velocity;
                if (!motor.isGrounded && v.sqrMagnitude > 0.01f
                    && Physics.Raycast(transform.position, v.normalized, out var hit, body.radius + v.magnitude * dt + skin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && !IsFloor(hit.normal))
                {
                    onWall = true;
                    Stick(hit);
                    motor.velocity = Vector3.zero;
                }
            }
            else if (motor.isGrounded) Detach(motor.velocity);
            else
            {
                motor.velocity = hold ? Vector3.zero : AlongSurface(body.inputBank ? body.inputBank.moveVector : Vector3.zero) * body.moveSpeed;
                // Contact is kept by casting toward the surface from where the body is about to be.
                Vector3 next = transform.position + motor.velocity * dt;
                if (Physics.Raycast(next, -surfaceNormal, out var hit, Vector3.Distance(transform.position, body.footPosition) + skin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && !IsFloor(hit.normal))
                    Stick(hit);
                else Detach(motor.velocity);
            }
            Sync();
        }

        // Stands the body on the surface: its up turns to the surface's normal and its feet rest on it.
        private void Stick(RaycastHit hit)
        {
            float height = Vector3.Distance(transform.position, body.footPosition);
            surfaceNormal = hit.normal;
            mode = surfaceNormal.y < -0.5f ? Mode.Ceiling : Mode.Wall;
            transform.rotation = Quaternion.FromToRotation(transform.up, surfaceNormal) * transform.rotation;
            transform.position += surfaceNormal * height - Vector3.Project(transform.position - hit.point, surfaceNormal);
        }

        // On a wall, pushing into it climbs and sideways input walks across; on a ceiling the input
        // moves along it directly.
        private Vector3 AlongSurface(Vector3 input)
        {
            Vector3 move;
            if (mode == Mode.Ceiling) move = Vector3.ProjectOnPlane(input, surfaceNormal);
            else
            {
                Vector3 into = -Vector3.ProjectOnPlane(surfaceNormal, Vector3.up).normalized;
                float climb = Vector3.Dot(input, into);
                move = Vector3.ProjectOnPlane(Vector3.up, surfaceNormal).normalized * climb + (input - into * climb);
            }
            return move.sqrMagnitude > 1f ? move.normalized : move;
        }

        private void Detach(Vector3 velocity)
        {
            onWall = false;
            hold = false;
            mode = Mode.Ground;
            surfaceNormal = Vector3.up;
            transform.rotation = Quaternion.FromToRotation(transform.up, Vector3.up) * transform.rotation;
            body.characterMotor.velocity = velocity;
        }

        public void Release(Vector3 velocity)
        {
            if (!body || !body.characterMotor) return;
            Detach(velocity);
            body.characterMotor.Motor.ForceUnground();
            Sync();
        }

        public bool JumpOff()
        {
            if (!onWall || !body) return false;
            Release(surfaceNormal * jumpAwaySpeed + (mode == Mode.Ceiling ? Vector3.zero : Vector3.up * body.jumpPower));
            return true;
        }

        // The owner's own state is final, so its echo of the message is ignored.
        public void ApplyRemoteState(Mode remoteMode, Vector3 normal)
        {
            if (body && body.hasEffectiveAuthority) return;
            mode = remoteMode;
            onWall = remoteMode != Mode.Ground;
            surfaceNormal = onWall ? normal : Vector3.up;
        }

        private void Sync()
        {
            if (!body || !body.hasEffectiveAuthority || (!NetworkServer.active && !NetworkClient.active)) return;
            if (mode == sentMode && (!onWall || Vector3.Angle(surfaceNormal, sentNormal) < 1f)) return;
            sentMode = mode;
            sentNormal = surfaceNormal;
            new SurfaceStateMessage(body.netId, mode, surfaceNormal).Send(NetworkDestination.Clients);
        }

        internal static void InstallHooks()
        {
            // A clinging body is carried by the walker alone: the motor's gravity and ground movement stay off.
            On.RoR2.CharacterMotor.PreMove += (orig, self, deltaTime) =>
            {
                var walker = self.GetComponent<SurfaceWalker>();
                if (walker && walker.onWall) return;
                orig(self, deltaTime);
            };
        }
    }
}
