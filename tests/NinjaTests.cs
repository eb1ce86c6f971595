/*
 * Checks the ninja survivor's leaps, chakra charging and visual effects against the simulated
 * engine that the Scene base class drives. Bodies come from Ninja, optionally reshaped by a kit
 * callback that edits the GameObject before use. The helpers below press inputs, step frames and
 * fetch components. Local registers a body as the local player and routes its charge key to the
 * key field, which the chakra tests toggle to start and stop charging. Poses, speeds and particle
 * counts are compared after a known number of steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using RoR2.Skills;
using SurvivorFramework.Movement;
using SurvivorFramework.Ninja;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SurvivorFramework.Tests
{
    public class NinjaTests : Scene
    {
        static BuffDef Curse;
        // Before any aura looks the curse up (it looks once).
        [ModuleInitializer] internal static void MakeCurse() => Curse = Buff("OrochimaruCurseMarkActive");
        /// <summary>
        /// One shared additive material satisfies every effect builder and the aura, which build
        /// nothing without one.
        /// </summary>
        static readonly Material M = new Material(Shader.Find("FX/Additive"));
        /// <summary>
        /// Marker state: Weapon marks it as the primary attack, and some kits let it own the
        /// full-body layer.
        /// </summary>
        class Attack : EntityState { }
        /// <summary>
        /// Read by the charge-key delegate that Local installs; flipping it starts or stops a
        /// charge on the next step.
        /// </summary>
        bool key;

        CharacterBody Local(CharacterBody b)
        {
            LocalUserManager.AddUser(new LocalUser { cachedBody = b });
            b.GetComponent<NinjaChakra>().chargeKeyHeld = () => key;
            return b;
        }
        /// <summary>
        /// The extra step after release lets the body act on the released button, which is when a
        /// charged jump turns into a leap.
        /// </summary>
        static void Hold(CharacterBody b, float s) { b.inputBank.jump.down = true; Run(s); b.inputBank.jump.down = false; Engine.Step(); }
        /// <summary>
        /// Stops after 300 steps even if the condition never holds, so a stuck body fails the next
        /// assertion instead of hanging.
        /// </summary>
        static void Until(Func<bool> done) { for (int i = 0; i < 300 && !done(); i++) Engine.Step(); }
        static NinjaSettings Cfg(GameObject g) => g.GetComponent<NinjaBody>().settings;
        static NinjaChakraAura Aura(GameObject g) { var a = g.AddComponent<NinjaChakraAura>(); a.flameMat = a.glowMat = M; return a; }
        /// <summary>
        /// First throws if the aura has built no system named Flames.
        /// </summary>
        static ParticleSystem Flames(CharacterBody b) => b.GetComponentsInChildren<ParticleSystem>().First(p => p.name == "Flames");
        static GenericSkill Primary(GameObject g)
        {
            var s = g.GetComponent<SkillLocator>().primary = g.AddComponent<GenericSkill>();
            var d = ScriptableObject.CreateInstance<SkillDef>();
            // A long recharge keeps a spent stock from returning within a test, so stock shows
            // whether the skill fired.
            d.baseRechargeInterval = 10f;
            s.AssignSkill(d);
            return s;
        }
        static EntityStateMachine Weapon(GameObject g)
        {
            var w = g.AddComponent<EntityStateMachine>();
            // Named Weapon and idling in a plain EntityState, so only states set on purpose count
            // as attacks.
            w.customName = "Weapon";
            w.mainStateType = new SerializableEntityStateType(typeof(EntityState));
            Cfg(g).isPrimaryAttack = s => s is Attack;
            return w;
        }

        [Fact]
        public void ChargedLeapFromTheGroundFallsThenLands()
        {
            var b = Ninja();
            Run(0.1f);
            b.inputBank.jump.down = true;
            Run(0.3f);
            // Holding jump on the ground charges in place: the body stays grounded and shows the
            // charge pose.
            Assert.Equal("JumpCharge", Pose(b));
            Assert.True(b.characterMotor.isGrounded);
            b.inputBank.jump.down = false;
            Engine.Step();
            Assert.Equal("JumpLeap", Pose(b));
            var v = b.characterMotor.velocity;
            // The launch leans forward, with the upward part about 0.42 of the whole speed.
            Assert.InRange(v.y / v.magnitude, 0.39f, 0.45f);
            Run(0.6f);
            Assert.Equal("FallIdle", Pose(b));
            Until(() => b.characterMotor.isGrounded);
            Engine.Step();
            // Landing clears the fall pose.
            Assert.Equal("BufferEmpty", Pose(b));
            var c = Ninja();
            Run(0.1f);
            Hold(c, 0.3f);
            // Once the leap is under way, its speed is cut twice to find the point where it gives
            // up.
            Run(0.12f);
            c.characterMotor.velocity *= 0.4f; // lost 60%: goes on
            Engine.Step();
            Assert.Equal("JumpLeap", Pose(c));
            c.characterMotor.velocity *= 0.1f; // lost 90%: stuck
            Engine.Step();
            Assert.Equal("FallIdle", Pose(c));
        }

        [Fact]
        public void LeapSpeedFollowsChargeMasteryCapAndSprint()
        {
            float Leap(float hold, Action<CharacterBody> set = null)
            {
                var b = Ninja();
                // An aim 45° above level sets the direction, so only the speed is compared.
                b.inputBank.aimDirection = new Vector3(0f, 1f, 1f);
                set?.Invoke(b);
                Run(0.1f);
                Hold(b, hold);
                return b.characterMotor.velocity.magnitude / 0.988f; // one tick of drag
            }
            // A 0.3 s charge gives about 32 and a 1.5 s charge about 58. Mastery 11 adds about 10
            // and mastery 60 lifts it to about 95. Sprinting forward gives about 75.5, roughly 1.3
            // times the plain full charge.
            Assert.InRange(Leap(0.3f), 31.5f, 32.8f);
            Assert.InRange(Leap(1.5f), 57.5f, 58.5f);
            Assert.InRange(Leap(1.5f, b => b.GetComponent<NinjaBody>().totalMastery = () => 11), 67.5f, 68.5f);
            Assert.InRange(Leap(1.5f, b => b.GetComponent<NinjaBody>().totalMastery = () => 60), 94.5f, 95.5f);
            Assert.InRange(Leap(1.5f, b => { b.inputBank.sprint.down = true; b.inputBank.moveVector = Vector3.forward; }), 75f, 76f);
        }

        [Fact]
        public void TapsJumpNormallyAirJumpsPoseAndEndALeap()
        {
            Action<GameObject> kit = g => { Cfg(g).airJump = "AirFlip"; g.GetComponent<CharacterBody>().maxJumpCount = 2; };
            var b = Ninja(kit);
            Run(0.1f);
            Hold(b, 0.04f);
            // A 0.04 s tap is too short to charge and gives a normal jump of 15 upward with no
            // pose.
            Assert.Equal(15f, b.characterMotor.velocity.y, 0);
            Assert.Null(Pose(b));
            Run(0.1f);
            Hold(b, 0.04f);
            // The second jump, made in the air, uses the kit's air-jump pose.
            Assert.Equal("AirFlip", Pose(b));
            var c = Ninja(kit);
            Run(0.1f);
            Hold(c, 0.3f);
            Run(0.1f);
            Hold(c, 0.04f);
            // An air jump during a leap plays the same air pose.
            Assert.Equal("AirFlip", Pose(c));
            Run(0.04f);
            Assert.Equal(14f, c.characterMotor.velocity.y, 0); // the leap no longer steers
        }

        [Fact]
        public void ChargingAndThePrimaryAttackSlowTheBody()
        {
            GenericSkill p = null;
            EntityStateMachine w = null;
            var b = Ninja(g => { p = Primary(g); w = Weapon(g); g.GetComponent<CharacterBody>().maxJumpCount = 2; });
            b.inputBank.moveVector = Vector3.forward;
            Run(0.5f);
            // Walking speed is 7.
            Assert.Equal(7f, b.characterMotor.velocity.z, 2);
            b.inputBank.jump.down = true;
            Run(0.2f);
            // Charging a jump holds the body still.
            Assert.Equal(0f, b.characterMotor.velocity.z, 2);
            b.inputBank.skill1.down = true;
            Run(0.1f);
            // The primary pressed during the charge is not spent until the jump is released.
            Assert.Equal(1, p.stock);
            b.inputBank.jump.down = false;
            Engine.Step();
            Assert.Equal(0, p.stock);
            b.inputBank.skill1.down = false;
            Until(() => b.characterMotor.isGrounded);
            w.SetNextState(new Attack());
            Run(0.5f);
            // A primary attack state slows walking to 0.35 of 7.
            Assert.Equal(2.45f, b.characterMotor.velocity.z, 2);
            Cfg(b.gameObject).primarySlowActive = _ => false;
            Run(0.5f);
            // Turning the slow off gives the full 7 back.
            Assert.Equal(7f, b.characterMotor.velocity.z, 2);
            Net.AnimSync.Play(b, "FullBody, Override", "Slash", 0f);
            Hold(b, 0.04f);
            // A jump cancels the attack state.
            Assert.IsNotType<Attack>(w.state);
            Assert.Equal("Slash", Pose(b)); // a ground jump keeps the attack's full-body clip
            w.SetNextState(new Attack());
            Run(0.1f);
            Hold(b, 0.04f);
            Assert.IsNotType<Attack>(w.state);
            Assert.Equal("BufferEmpty", Pose(b)); // a mid-air jump drops it
        }

        [Fact]
        public void RequestedFallPoseOnlyPlaysInTheAir()
        {
            EntityStateMachine w = null;
            var b = Ninja(g => { w = Weapon(g); Cfg(g).ownsFullBody = s => s is Attack; });
            var n = b.GetComponent<NinjaBody>();
            Run(0.1f);
            // A request made on the ground is dropped, so lifting the body later shows no fall
            // pose.
            n.fallPoseRequested = true;
            Engine.Step();
            b.transform.position = new Vector3(0f, 6f, 0f);
            Run(0.1f);
            Assert.Null(Pose(b));
            n.fallPoseRequested = true;
            Engine.Step();
            // Asked for in the air, the fall pose plays, and landing clears it.
            Assert.Equal("FallIdle", Pose(b));
            Until(() => b.characterMotor.isGrounded);
            Engine.Step();
            Assert.Equal("BufferEmpty", Pose(b));
            w.SetNextState(new Attack());
            b.transform.position = new Vector3(0f, 6f, 0f);
            Engine.Step();
            n.fallPoseRequested = true;
            Until(() => b.characterMotor.isGrounded);
            Engine.Step();
            // While an Attack owns the full-body layer, the body still shows FallIdle after
            // landing instead of BufferEmpty.
            Assert.Equal("FallIdle", Pose(b));
        }

        [Fact]
        public void ChakraChargeRefillsFasterSlowsAndBlocksSkills()
        {
            GenericSkill p = null;
            var b = Local(Ninja(g => p = Primary(g)));
            var c = b.GetComponent<NinjaChakra>();
            var pool = Pool(b);
            Run(0.1f);
            // Leaves room below the maximum so the measured gains are not clipped.
            pool.TrySpend(60f);
            float Gain() { float v = pool.current; Run(1f); return pool.current - v; }
            // Passive regain is 3 per second; charging raises it to about 22 or 23.
            Assert.Equal(3f, Gain(), 2);
            key = true;
            Assert.InRange(Gain(), 22f, 23f);
            Assert.True(c.isCharging);
            Assert.Equal("ChakraCharge", Pose(b));
            // Charging slows movement to 0.65 of 7 and blocks skills, and releasing undoes both.
            Assert.Equal(4.55f, b.moveSpeed, 2);
            Assert.False(p.CanExecute());
            key = false;
            Run(0.1f);
            Assert.Equal("BufferEmpty", Pose(b));
            Assert.Equal(7f, b.moveSpeed, 2);
            Assert.True(p.CanExecute());
            c.mastery.Unlock(1);
            c.mastery.Unlock(2);
            // Two unlocks raise the maximum from 100 to 130 and passive regain from 3 to 4; with
            // poolMastery forced to 0, the maximum returns to 100.
            Assert.Equal(130f, pool.max);
            Assert.Equal(4f, Gain(), 2);
            c.poolMastery = () => 0;
            Assert.Equal(100f, pool.max);
        }

        [Fact]
        public void ChakraChargesOnlyForTheFreeLivingLocalPlayer()
        {
            GenericSkill p = null;
            var b = Local(Ninja(g => p = Primary(g)));
            var c = b.GetComponent<NinjaChakra>();
            var u = LocalUserManager.GetFirstLocalUser();
            var other = Body();
            // Each pair turns one condition on, which must stop charging within a step, then turns
            // it off so the next pair starts from a charging body. The conditions are UI focus,
            // pause, a different local body, no local user, a skill lock, zero health and a key
            // reader that throws.
            key = true;
            foreach (var (on, off) in new (Action, Action)[] {
                (() => u.isUIFocused = true, () => u.isUIFocused = false),
                (() => PauseManager.isPaused = true, () => PauseManager.isPaused = false),
                (() => u.cachedBody = other, () => u.cachedBody = b),
                (LocalUserManager.ClearUsers, () => LocalUserManager.AddUser(u)),
                (() => c.skillLock = 1, () => c.skillLock = 0),
                (() => b.healthComponent.health = 0f, () => b.healthComponent.health = 100f),
                (() => c.chargeKeyHeld = () => throw new Exception("no key"), () => c.chargeKeyHeld = () => key) })
            {
                Engine.Step();
                Assert.True(c.isCharging);
                on();
                Engine.Step();
                Assert.False(c.isCharging);
                off();
            }
            // The throwing key reader is logged as an error rather than passed on.
            Assert.Contains(Debug.lines, l => l.StartsWith("Error") && l.Contains("no key"));
            key = false;
            c.skillLock = 1;
            Engine.Step();
            // A skill lock blocks the primary even when no charge is running.
            Assert.False(p.CanExecute());
        }

        [Fact]
        public void AuraWispShowsWhileChargingOnceItHasMaterials()
        {
            NinjaChakraAura a = null;
            var b = Local(Ninja(g => a = g.AddComponent<NinjaChakraAura>()));
            key = true;
            Run(0.3f);
            // Without materials the aura builds no child object.
            Assert.Null(b.transform.Find("NinjaChakraAura"));
            a.flameMat = a.glowMat = M;
            Run(0.5f);
            Assert.True(a.Showing);
            Assert.True(Flames(b).particleCount > 0);
            Assert.True(b.GetComponentInChildren<Light>().enabled);
            key = false;
            Run(0.5f);
            Assert.False(a.Showing);
            // Releasing the key hides the wisp and turns its light off.
            Assert.False(b.GetComponentInChildren<Light>().enabled);
        }

        [Fact]
        public void ChargeStateReachesTheOtherPeers()
        {
            NetworkManager.singleton = new GameObject("Net").AddComponent<NetworkManager>();
            var b = Local(Ninja(g => Aura(g)));
            var copy = Ninja(g => { Aura(g); g.GetComponent<CharacterBody>().hasEffectiveAuthority = false; });
            // The copy shares b's net id, so the state b sends reaches it.
            ClientScene.SpawnCopy(copy.gameObject, b.netId);
            key = true;
            Run(0.5f);
            Assert.True(NinjaChakraAura.Of(copy.gameObject).Showing);
            key = false;
            Run(0.5f);
            Assert.False(NinjaChakraAura.Of(copy.gameObject).Showing);
            NetworkServer.active = false; // a pure client, relayed by the server
            var server = Ninja(g => { Aura(g); g.GetComponent<CharacterBody>().hasEffectiveAuthority = false; });
            var client = Ninja(g => Aura(g));
            ClientScene.SpawnCopy(client.gameObject, server.netId);
            LocalUserManager.ClearUsers();
            Local(client);
            key = true;
            Run(0.5f);
            // With the server inactive, the authority client's charge reaches the server's copy,
            // and its own aura shows as well.
            Assert.True(NinjaChakraAura.Of(server.gameObject).Showing);
            Assert.True(NinjaChakraAura.Of(client.gameObject).Showing);
        }

        [Fact]
        public void CurseMarkSwapsThePaletteUntilItEnds()
        {
            NinjaChakraAura a = null;
            var b = Local(Ninja(g => a = Aura(g)));
            b.AddBuff(Curse);
            key = true;
            Run(0.3f);
            var lamp = b.GetComponentInChildren<Light>();
            // The curse mark forces a purple light color over the palette.
            Assert.Equal(new Color(0.62f, 0.2f, 0.95f), lamp.color);
            Color r = new(1f, 0f, 0f), g = new(0f, 1f, 0f);
            a.SetColors(r, g, Color.white);
            Engine.Step();
            // Colors set while cursed do not show yet.
            Assert.Equal(new Color(0.62f, 0.2f, 0.95f), lamp.color);
            b.RemoveBuff(Curse);
            Engine.Step();
            // Once the curse ends, the set palette applies: the second color lights the lamp and
            // the first colors the flames.
            Assert.Equal(g, lamp.color);
            Assert.Equal(r, Flames(b).main.startColor.colorMin);
        }

        [Fact]
        public void PassiveWispIsFaintAndSmallAndHidingClearsIt()
        {
            NinjaChakraAura a = null;
            var b = Local(Ninja(g => (a = Aura(g)).passive = () => true));
            Run(1f);
            var root = b.transform.Find("NinjaChakraAura");
            var lamp = b.GetComponentInChildren<Light>();
            Assert.True(a.Showing);
            // A passive wisp shows at PassiveScale with a dim light.
            Assert.Equal(NinjaChakraAura.PassiveScale, root.localScale);
            Assert.InRange(lamp.intensity, 0.01f, 0.12f);
            key = true;
            Run(1f);
            Assert.Equal(Vector3.one, root.localScale);
            // Charging brings it to full scale and a bright light.
            Assert.True(lamp.intensity > 1.4f);
            b.modelLocator.modelTransform.GetComponent<CharacterModel>().invisibilityCount = 1;
            Run(0.5f);
            Assert.False(a.Showing);
            // Hiding the model clears every particle, not just new emission.
            Assert.All(root.GetComponentsInChildren<ParticleSystem>(), p => Assert.Equal(0, p.particleCount));
        }

        [Fact]
        public void SmokeIsDormantUntilSpawnedThenBurstsOnEveryActivation()
        {
            // A null material gives no effect.
            Assert.Null(NinjaSmoke.Build(null, "None"));
            var fx = NinjaSmoke.Build(M, "Smoke");
            Run(0.1f);
            Assert.False(fx.activeInHierarchy);
            Assert.All(fx.GetComponentsInChildren<ParticleSystem>(true), p => Assert.Equal(0, p.particleCount));
            EffectManager.SpawnEffect(fx, new EffectData { origin = new Vector3(1f, 2f, 3f), scale = 2f }, false);
            var go = EffectManager.spawned[0].instance;
            int[] Counts() => go.GetComponentsInChildren<ParticleSystem>().Select(p => p.particleCount).ToArray();
            Engine.Step();
            // One step after spawning, the two systems burst 26 and 16 particles, and the instance
            // is placed and scaled from the effect data.
            Assert.Equal(new[] { 26, 16 }, Counts());
            Assert.Equal(new Vector3(1f, 2f, 3f), go.transform.position);
            Assert.Equal(Vector3.one * 2f, go.transform.localScale);
            Run(1.2f);
            // The burst is over after 1.2 s.
            Assert.Equal(new[] { 0, 0 }, Counts());
            go.SetActive(false);
            go.SetActive(true);
            Engine.Step();
            // Reactivating the same instance bursts again.
            Assert.Equal(new[] { 26, 16 }, Counts());
            Run(1f);
            // Unity's bool check is false for a destroyed object, so the instance has removed
            // itself by now.
            Assert.False(go);
        }

        [Fact]
        public void SpawnStateVanishesInSmokeThenRevealsAndGoesToMain()
        {
            var fx = NinjaSmoke.Build(M, "Smoke");
            CharacterModel Cm(CharacterBody b) => b.modelLocator.modelTransform.GetComponent<CharacterModel>();
            EntityStateMachine Sm(CharacterBody b) => EntityStateMachine.FindByCustomName(b.gameObject, "Body");
            Action<GameObject> kit = g =>
            {
                Cfg(g).spawnSmoke = fx;
                g.GetComponent<EntityStateMachine>().initialStateType = new SerializableEntityStateType(typeof(NinjaSpawnSmoke));
            };
            var b = Ninja(g => { kit(g); g.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().invisibilityCount = 1; });
            Engine.Step();
            Assert.IsType<NinjaSpawnSmoke>(Sm(b).state);
            // The spawn state adds its own hide on top of the model's existing count of 1.
            Assert.Equal(2, Cm(b).invisibilityCount);
            var fired = Assert.Single(EffectManager.spawned);
            // It fires one smoke effect 0.6 above the feet at scale 2.2.
            Assert.Equal(b.footPosition + Vector3.up * 0.6f, fired.data.origin);
            Assert.Equal(2.2f, fired.data.scale);
            Run(0.2f);
            // The state's own hide ends 0.2 s in, leaving the earlier one.
            Assert.Equal(1, Cm(b).invisibilityCount);
            Run(0.4f);
            Assert.IsType<NinjaMain>(Sm(b).state);
            // The state moves on to NinjaMain and leaves the earlier hide in place.
            Assert.Equal(1, Cm(b).invisibilityCount);
            var c = Ninja(kit);
            Engine.Step();
            Sm(c).SetNextStateToMain();
            Run(0.3f);
            Assert.IsType<NinjaMain>(Sm(c).state);
            // Sent to main early, the state still removes its hide, so the count returns to 0.
            Assert.Equal(0, Cm(c).invisibilityCount);
        }

        static ParticleSystem.Particle[] Parts(ParticleSystem p)
        {
            // The array is sized to the live count, so GetParticles fills it exactly.
            var a = new ParticleSystem.Particle[p.particleCount];
            p.GetParticles(a);
            return a;
        }

        [Fact]
        public void SpeedLinesLieBetweenStartAndEndFadingInFromTheStart()
        {
            var from = new Vector3(0f, 1f, 0f);
            NinjaSpeedLines.Spawn(NinjaSpeedLines.Build(M, "Lines"), from, new Vector3(6f, 1f, 8f), false);
            var go = EffectManager.spawned[0].instance;
            Engine.Step();
            var dir = new Vector3(0.6f, 0f, 0.8f);
            // The path from (0, 1, 0) to (6, 1, 8) is 10 long, so the effect sits at its midpoint
            // (3, 1, 4) facing (0.6, 0, 0.8).
            Assert.Equal(new Vector3(3f, 1f, 4f), go.transform.position);
            Assert.Equal(dir, go.transform.forward);
            var ps = go.GetComponentsInChildren<ParticleSystem>();
            Assert.Equal(new[] { 48, 8 }, ps.Select(p => p.particleCount));
            // t is each line's place along the path as a share of the 10 units, 0 at the start and
            // 1 at the end.
            var t = Parts(ps[0]).Select(p => (t: Vector3.Dot(p.position - from, dir) / 10f, life: p.startLifetime)).ToList();
            // Lines in the first third all live shorter than those in the last third.
            Assert.True(t.Where(p => p.t < 0.33f).Max(p => p.life) < t.Where(p => p.t > 0.67f).Min(p => p.life));
        }

        [Fact]
        public void ShortSpeedLinesShrinkAndReplayFromTheAuthoredLength()
        {
            Assert.Null(NinjaSpeedLines.Build(null, "None"));
            NinjaSpeedLines.Spawn(null, Vector3.zero, Vector3.one, false);
            Assert.Empty(EffectManager.spawned);
            var fx = NinjaSpeedLines.Build(M, "Lines");
            NinjaSpeedLines.Spawn(fx, Vector3.zero, new Vector3(0f, 0f, 3f), false);
            NinjaSpeedLines.Spawn(fx, Vector3.one, Vector3.one, false);
            var go = EffectManager.spawned[0].instance;
            var r = go.GetComponentsInChildren<ParticleSystemRenderer>();
            Engine.Step();
            // A 3-unit path is shorter than the authored length: the renderers' length scales
            // become 6 and 4, and the shape depth becomes 1.8.
            Assert.Equal(new[] { 6f, 4f }, r.Select(x => x.lengthScale));
            Assert.Equal(1.8f, go.GetComponentInChildren<ParticleSystem>().shape.scale.z, 4);
            go.SetActive(false);
            go.transform.position = new Vector3(0f, 0f, 3f);
            go.SetActive(true);
            Engine.Step();
            Assert.Equal(new[] { 6f, 4f }, r.Select(x => x.lengthScale));
            // Reactivated after moving, it returns to the path's midpoint (0, 0, 1.5) and re-emits
            // 48 lines without shrinking a second time.
            Assert.Equal(new Vector3(0f, 0f, 1.5f), go.transform.position);
            Assert.Equal(48, go.GetComponentInChildren<ParticleSystem>().particleCount);
            var still = EffectManager.spawned[1].instance;
            Assert.Equal(Vector3.one, still.transform.position);
            Assert.Equal(Vector3.forward, still.transform.forward);
            // A path of zero length keeps its start position and the default forward, with a
            // length scale of 3.
            Assert.Equal(3f, still.GetComponentInChildren<ParticleSystemRenderer>().lengthScale);
        }

        // A skinned model with both feet (8 vertices each, soles at y = 0) and the glow on it.
        static Action<GameObject> Feet(bool readable = true) => g =>
        {
            var model = g.GetComponent<ModelLocator>().modelTransform;
            string[] n = { "bone_Head", "bone_LeftAnkle", "bone_LeftToe", "bone_RightAnkle", "bone_RightToe" };
            Vector3[] at = { new(0f, 100f, 0f), new(-0.2f, 0.1f, 0f), new(-0.2f, 0.05f, 0.15f), new(0.2f, 0.1f, 0f), new(0.2f, 0.05f, 0.15f) };
            var v = new List<Vector3>();
            var w = new List<BoneWeight>();
            foreach (int f in new[] { 1, 3 })
                for (int k = 0; k < 8; k++)
                {
                    // Corner k of a box per foot: bit 0 picks x ±0.05, bit 1 puts y at the sole
                    // (0) or at ankle height (0.1), and bit 2 picks z -0.05 or 0.2. For example, k
                    // = 5 on the left ankle gives (-0.15, 0, 0.2).
                    v.Add(at[f] + new Vector3((k & 1) * 0.1f - 0.05f, (k >> 1 & 1) * 0.1f - 0.1f, (k >> 2) * 0.25f - 0.05f));
                    // Every vertex hangs fully on its ankle bone, index 1 or 3.
                    w.Add(new BoneWeight { boneIndex0 = f, weight0 = 1f });
                }
            var smr = new GameObject("Skin").AddComponent<SkinnedMeshRenderer>();
            smr.transform.SetParent(model, false);
            smr.bones = n.Select((s, i) => { var t = new GameObject(s).transform; t.SetParent(model, false); t.localPosition = at[i]; return t; }).ToArray();
            // Each bind pose undoes its bone's rest offset, so at rest the mesh sits where it was
            // authored.
            smr.sharedMesh = new Mesh { vertices = v.ToArray(), boneWeights = w.ToArray(), bindposes = at.Select(p => Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one)).ToArray() };
            // Uploading with true makes the mesh unreadable from script, which the unreadable-mesh
            // check needs.
            if (!readable) smr.sharedMesh.UploadMeshData(true);
            g.AddComponent<NinjaWallFeetGlow>().glowMaterial = M;
        };
        static CharacterBody Clung(Action<GameObject> kit)
        {
            // The wall's face is at z = 7.5, one unit ahead of the body.
            Box("Wall", new Vector3(0f, 4f, 8f), new Vector3(20f, 8f, 1f));
            var b = Ninja(kit, new Vector3(0f, 3f, 6.5f));
            Engine.Step();
            b.characterMotor.velocity = new Vector3(0f, 0f, 5f);
            // Pushes the body into the wall until the walker reports it is on it.
            Until(() => b.GetComponent<SurfaceWalker>().onWall);
            return b;
        }

        [Fact]
        public void SoleOutlinesGlowWhileOnAWall()
        {
            var b = Ninja(Feet());
            Run(0.3f);
            Assert.All(b.GetComponentsInChildren<LineRenderer>(), l => Assert.False(l.enabled));
            b = Clung(Feet());
            Run(0.3f);
            var lines = b.GetComponentsInChildren<LineRenderer>();
            Assert.All(lines, l => Assert.True(l.enabled));
            var model = b.modelLocator.modelTransform;
            for (int f = 0; f < 2; f++)
            {
                // Lines come in pairs per foot, and the first of each pair is a four-point sole
                // outline.
                Assert.Equal(4, lines[2 * f].positionCount);
                for (int i = 0; i < 4; i++)
                {
                    var p = model.InverseTransformPoint(lines[2 * f].GetPosition(i));
                    // Points sit within the foot's box: 0.15 to 0.25 from center in x on the
                    // matching side, at the sole plane y = 0, and from -0.05 to 0.2 in z, with
                    // small slack.
                    Assert.InRange(Mathf.Abs(p.x), 0.14f, 0.26f);
                    Assert.Equal(f == 0, p.x < 0f);
                    Assert.InRange(p.y, -0.01f, 0f);
                    Assert.InRange(p.z, -0.06f, 0.21f);
                }
            }
            // A copy with no walker state yet glows from its model standing on the wall.
            var r = Ninja(g => { Feet()(g); g.GetComponent<CharacterBody>().hasEffectiveAuthority = false; g.GetComponent<CharacterMotor>().useGravity = false; }, new Vector3(3f, 3f, 6.5f));
            // Turning up to face back stands the copy on the wall's face.
            r.transform.rotation = Quaternion.FromToRotation(Vector3.up, Vector3.back);
            Run(0.3f);
            Assert.All(r.GetComponentsInChildren<LineRenderer>(), l => Assert.True(l.enabled));
            model.GetComponent<CharacterModel>().invisibilityCount = 1;
            Run(0.5f);
            // Hiding the model turns the outlines off.
            Assert.All(lines, l => Assert.False(l.enabled));
        }

        [Fact]
        public void NoSoleOutlineFromAnUnreadableMesh()
        {
            var b = Clung(Feet(false));
            Run(0.3f);
            Assert.All(b.GetComponentsInChildren<LineRenderer>(), l => Assert.False(l.enabled));
        }
    }
}
