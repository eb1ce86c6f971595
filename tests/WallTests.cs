/*
 * Tests ninja bodies on walls and ceilings: clinging, climbing, charged leaps, tap flips, letting
 * go, the animator and state reaching a non-authority copy. `Clung` builds a fresh wall and body
 * for most tests. `Copy` links a second ninja to a body's `netId` so surface messages for it land
 * on that copy. `Until` and `Hold` step the engine until a condition holds or jump has been
 * pressed for a set time.
 */
using System;
using R2API.Networking;
using RoR2;
using SurvivorFramework.Movement;
using SurvivorFramework.Net;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SurvivorFramework.Tests
{
    public class WallTests : Scene
    {
        static SurfaceWalker W(CharacterBody b) => b.GetComponent<SurfaceWalker>();
        /// <summary>
        /// After 200 steps it gives up, so a condition that never holds fails at the assertions
        /// instead of hanging.
        /// </summary>
        static void Until(Func<bool> done) { for (int i = 0; i < 200 && !done(); i++) Engine.Step(); }
        /// <summary>
        /// The extra step after release lets the release be seen before asserting. A 0.04 s hold
        /// acts as a tap.
        /// </summary>
        static void Hold(CharacterBody b, float s) { b.inputBank.jump.down = true; Run(s); b.inputBank.jump.down = false; Engine.Step(); }
        /// <summary>
        /// Kept so a test can destroy the wall `Clung` made.
        /// </summary>
        GameObject wall;
        // Airborne before a wall (face z = 7.5, top y = 8), drifting into it until it clings.
        CharacterBody Clung()
        {
            // The body's centre is at y 3, so its feet are at y 2 and it is airborne. It starts 1
            // m short of the face at z 7.5.
            wall = Box("Wall", new Vector3(0f, 4f, 8f), new Vector3(20f, 8f, 1f));
            var b = Ninja(null, new Vector3(0f, 3f, 6.5f));
            Engine.Step();
            b.characterMotor.velocity = new Vector3(0f, 0f, 5f);
            Until(() => W(b).onWall);
            return b;
        }
        static CharacterBody Copy(CharacterBody b)
        {
            // The copy lacks authority and sits far away at x 50, so it only moves through state
            // it receives.
            var c = Ninja(g => g.GetComponent<CharacterBody>().hasEffectiveAuthority = false, new Vector3(50f, 1f, 0f));
            ClientScene.SpawnCopy(c.gameObject, b.netId);
            return c;
        }

        [Fact]
        public void LeapingAtAWallClingsClimbsChargesInPlaceAndLeapsOff()
        {
            Box("Wall", new Vector3(0f, 4f, 8f), new Vector3(20f, 8f, 1f));
            var b = Ninja(null, new Vector3(0f, 1f, 3f));
            var c = W(Copy(b));
            // Jump is held for 0.4 s, long enough to give a leap rather than a flip.
            b.inputBank.aimDirection = new Vector3(0f, 0.4f, 1f);
            Run(0.1f);
            Hold(b, 0.4f);
            Assert.Equal("JumpLeap", Pose(b));
            Until(() => W(b).onWall);
            // Clinging holds the centre 1 m off the face, half the 2 m capsule, with the feet on
            // the face at z 7.5.
            Assert.Equal(6.5f, b.transform.position.z, 3);
            Assert.Equal(7.5f, b.footPosition.z, 3);
            Assert.True(c.onWall);
            Assert.Equal(new Vector3(0f, 0f, -1f), c.surfaceNormal);
            float y = b.transform.position.y;
            b.inputBank.moveVector = Vector3.forward;
            Run(0.5f);
            // A 3–3.6 m rise in 0.5 s means climbing at about 6–7 m/s.
            Assert.InRange(b.transform.position.y - y, 3f, 3.6f);
            b.inputBank.jump.down = true;
            Run(0.2f);
            Assert.Equal("JumpCharge", Pose(b));
            y = b.transform.position.y;
            Run(0.3f);
            Assert.Equal(y, b.transform.position.y, 3);
            b.inputBank.jump.down = false;
            Engine.Step();
            Assert.Equal("JumpLeap", Pose(b));
            Assert.False(W(b).onWall);
            Assert.False(c.onWall);
            // Releasing the charge pushes away from the wall (−z) and upward.
            Assert.True(b.characterMotor.velocity.z < -5f && b.characterMotor.velocity.y > 5f);
        }

        [Fact]
        public void TapJumpsOffWithAFlipAndASettleTimeBeforeTheNext()
        {
            // Its near face is at z 4 with normal +z, so a flip off the main wall lands on it.
            Box("Facing", new Vector3(0f, 4f, 3.5f), new Vector3(20f, 8f, 1f));
            var b = Clung();
            float y = b.transform.position.y;
            Hold(b, 0.04f);
            Assert.Equal("JumpFlip", Pose(b));
            Assert.False(W(b).onWall);
            Assert.Equal(15f, b.characterMotor.velocity.y, 0);
            Assert.Equal(-12f, b.characterMotor.velocity.z, 0);
            Until(() => W(b).onWall);
            Assert.Equal(Vector3.forward, W(b).surfaceNormal);
            // An immediate tap is ignored while the body settles. After 0.6 s, a tap detaches it.
            Hold(b, 0.04f);
            Assert.True(W(b).onWall);
            Run(0.6f);
            Hold(b, 0.04f);
            Assert.False(W(b).onWall);
        }

        [Fact]
        public void LetsGoWhereTheWallEndsAndOnReachingTheFloor()
        {
            var b = Clung();
            var c = W(Copy(b));
            Engine.Step();
            b.inputBank.moveVector = Vector3.forward;
            // Climbing past the top at y 8 releases the body, and the copy's normal returns to up.
            Until(() => !W(b).onWall);
            Assert.True(b.transform.position.y > 8f);
            Assert.False(c.onWall);
            Assert.Equal(Vector3.up, c.surfaceNormal);
            b.inputBank.moveVector = Vector3.zero;
            Until(() => W(b).onWall || b.characterMotor.isGrounded);
            Assert.True(b.characterMotor.isGrounded);
            var d = Clung();
            // Moving down the wall brings the body to the floor, where it lets go and is grounded.
            d.inputBank.moveVector = Vector3.back;
            Run(0.6f);
            Assert.False(W(d).onWall);
            Assert.True(d.characterMotor.isGrounded);
        }

        [Fact]
        public void OwnerIgnoresItsEchoWhileACopyTakesTheState()
        {
            var b = Clung();
            var c = W(Copy(b));
            // The owner ignores its own broadcast state, while the copy applies both messages.
            new SurfaceStateMessage(b.netId, SurfaceWalker.Mode.Ground, Vector3.up).Send(NetworkDestination.Clients);
            Assert.True(W(b).onWall);
            Assert.False(c.onWall);
            new SurfaceStateMessage(b.netId, SurfaceWalker.Mode.Ceiling, Vector3.down).Send(NetworkDestination.Clients);
            Assert.True(c.onWall);
            Assert.Equal(Vector3.down, c.surfaceNormal);
            Assert.Equal(new Vector3(0f, 0f, -1f), W(b).surfaceNormal);
        }

        [Fact]
        public void CeilingIsWalkedAlongAndJumpedOffStraightDown()
        {
            // The ceiling's underside is at y 5, so a clinging centre 1 m below it sits at y 4.
            Box("Ceiling", new Vector3(0f, 5.5f, 0f), new Vector3(20f, 1f, 20f));
            var b = Ninja();
            var c = W(Copy(b));
            Run(0.1f);
            Hold(b, 0.04f);
            Until(() => W(b).onWall);
            Assert.Equal(4f, b.transform.position.y, 3);
            Assert.Equal(Vector3.down, c.surfaceNormal);
            b.inputBank.moveVector = Vector3.right;
            Run(0.5f);
            Assert.InRange(b.transform.position.x, 3f, 3.6f);
            Assert.Equal(4f, b.transform.position.y, 3);
            b.inputBank.moveVector = Vector3.zero;
            Hold(b, 0.04f);
            Assert.Equal("JumpFlip", Pose(b));
            Assert.Equal(-12f, b.characterMotor.velocity.y, 0);
        }

        [Fact]
        public void ChargeIsDroppedWhenTheWallGoesAway()
        {
            var b = Clung();
            b.inputBank.jump.down = true;
            Run(0.3f);
            Assert.Equal("JumpCharge", Pose(b));
            // Destroying the wall mid-charge cancels the charge. Releasing jump then gives no
            // leap, and the body falls.
            UnityEngine.Object.Destroy(wall);
            Run(0.1f);
            Assert.Equal("BufferEmpty", Pose(b));
            b.inputBank.jump.down = false;
            Run(0.1f);
            Assert.Equal("BufferEmpty", Pose(b));
            Assert.True(b.characterMotor.velocity.y < 0f);
        }

        [Fact]
        public void OnTheWallTheAnimatorRunsOnTheSurface()
        {
            var b = Clung();
            var a = Animator(b);
            Engine.Step();
            // On the wall the animator reads as grounded, and climbing shows as forward speed 1
            // with no vertical speed.
            Assert.True(a.GetBool(AnimationParameters.isGrounded));
            Assert.False(a.GetBool(AnimationParameters.isMoving));
            b.inputBank.moveVector = Vector3.forward;
            Run(0.1f);
            Assert.True(a.GetBool(AnimationParameters.isMoving));
            Assert.Equal(1f, a.GetFloat(AnimationParameters.forwardSpeed));
            Assert.Equal(0f, a.GetFloat(AnimationParameters.upSpeed));
        }
    }
}
