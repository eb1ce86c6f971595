/*
 * Tests SubstitutionController. While armed, it turns an incoming hit into a rejected one, grants
 * HiddenInvincibility, moves the body to a ground node, spawns smoke at the start and end points
 * and leaves a tossed log behind. The helpers build a node graph, arm a controller, deal damage
 * through HealthComponent.TakeDamage, and read logs, smoke origins and log velocities back from
 * the simulated scene.
 */
using System.Linq;
using RoR2;
using RoR2.CameraModes;
using RoR2.Navigation;
using RoR2.Skills;
using SurvivorFramework.Defense;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Dot = RoR2.DotController.DotIndex;
namespace SurvivorFramework.Tests
{
    public class DefenseTests : Scene
    {
        static readonly Vector3 Threat = new Vector3(0f, 1f, -5f), Safe = new Vector3(0f, 0f, 12f);
        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor registers the smoke-bomb
        /// prefab path before each test runs.
        /// </summary>
        public DefenseTests() => LegacyResourcesAPI.Register("Prefabs/Effects/ImpactEffects/Bandit2SmokeBomb", new GameObject("Smoke"));
        /// <summary>
        /// Gives the scene a ground node graph that holds exactly the given points as swap
        /// candidates.
        /// </summary>
        static void Nodes(params Vector3[] p)
        {
            var s = new GameObject("SceneInfo").AddComponent<SceneInfo>();
            s.groundNodes = ScriptableObject.CreateInstance<NodeGraph>();
            s.groundNodes.nodes = p.Select(v => new NodeGraph.Node { position = v }).ToArray();
        }
        /// <summary>
        /// Builds a body with the controller, plus a GenericSkill if asked. It lets 0.02 s of
        /// simulation pass, then arms the controller and hands it back through the out parameter.
        /// </summary>
        static CharacterBody Armed(out SubstitutionController sub, bool skill = false)
        {
            var b = Body(go => { if (skill) go.AddComponent<GenericSkill>(); go.AddComponent<SubstitutionController>(); });
            Run(0.02f);
            sub = b.GetComponent<SubstitutionController>();
            sub.Arm();
            return b;
        }
        /// <summary>
        /// Returns the DamageInfo so tests can read the rejected flag that the defence sets on it.
        /// </summary>
        static DamageInfo Hit(CharacterBody b, Vector3 at, GameObject by = null, float dmg = 10f, Dot dot = Dot.None, bool rejected = false)
        {
            var d = new DamageInfo { attacker = by, position = at, damage = dmg, dotIndex = dot, rejected = rejected };
            b.healthComponent.TakeDamage(d);
            return d;
        }
        /// <summary>
        /// Each log is found through its child named LogCollider. The truthiness check skips
        /// destroyed objects, which is how the last assertion sees logs expire.
        /// </summary>
        static GameObject[] Logs() => Engine.allObjects.Where(o => o && o.name == "LogCollider").Select(o => o.transform.parent.gameObject).ToArray();
        static Vector3[] Smokes() => EffectManager.spawned.Select(e => e.data.origin).ToArray();
        static Vector3 Toss(GameObject log) => log.GetComponent<Rigidbody>().velocity;
        [Fact]
        public void ArmedBodyRejectsTheHitAndSwapsToTheNodeFarthestFromTheAttacker()
        {
            var b = Armed(out var sub, true);
            var skill = b.GetComponent<GenericSkill>();
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.baseRechargeInterval = 6f;
            skill.AssignSkill(def);
            skill.stock = 0;
            sub.cooldownSkill = skill;
            // The enemy stands at Threat. The assertions expect Safe out of these five nodes, even
            // though the node at z = 25 lies farther from the enemy.
            Nodes(new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, -10f), new Vector3(12f, 0f, 0f), Safe, new Vector3(0f, 0f, 25f));
            var enemy = new GameObject("Enemy");
            enemy.transform.position = Threat;
            CameraRigController Rig(GameObject target)
            {
                var r = new GameObject("Camera").AddComponent<CameraRigController>();
                r.target = target;
                r.cameraMode = CameraModePlayerBasic.playerBasic;
                return r;
            }
            CameraRigController rig = Rig(b.gameObject), other = Rig(enemy);
            // While the controller is armed, the zero-stock skill's cooldown stays at its full 6 s
            // even after 0.5 s. It only counts down after the swap, reaching about 5 one second
            // later.
            Run(0.5f);
            Assert.Equal(6f, skill.cooldownRemaining, 1);
            // The hit lands at z = 20, but the attacker stands at Threat. The hit is rejected,
            // health stays at 100, and smoke appears at the origin and at Safe.
            Assert.True(Hit(b, new Vector3(0f, 1f, 20f), enemy).rejected);
            Assert.Equal(100f, b.healthComponent.health);
            Assert.True(b.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Equal(Safe, b.footPosition);
            Assert.Equal(new[] { Vector3.zero, Safe }, Smokes());
            // The player's camera turns back toward the origin, tilted down; other players' don't.
            Assert.InRange(Vector3.Distance(new Vector3(0f, -0.148f, -0.989f), rig.currentCameraState.rotation * Vector3.forward), 0f, 0.001f);
            Assert.Equal(Quaternion.identity, other.currentCameraState.rotation);
            var log = Assert.Single(Logs());
            // The log rests 0.02 above the ground at the spot the body left. It is tossed toward
            // positive z, away from the enemy at z = -5.
            Assert.Equal(0.02f, log.GetComponent<Renderer>().bounds.min.y, 3);
            Assert.True(Toss(log).z > 0f);
            Run(1f);
            Assert.InRange(skill.cooldownRemaining, 4.9f, 5.1f);
            // The charge is spent, so this hit lands in full: 100 - 10 = 90.
            Hit(b, Safe, enemy);
            Assert.Equal(90f, b.healthComponent.health);
            Run(3f);
            Assert.Empty(Logs());
        }
        [Fact]
        public void RemoteOwnersCopySwapsAndEveryClientTossesTheLogFromOneSeed()
        {
            var b = Body(go => go.AddComponent<SubstitutionController>());
            b.hasEffectiveAuthority = false; // a remote player's body; the owner's copy is c
            var c = Object.Instantiate(b.gameObject).GetComponent<CharacterBody>();
            c.hasEffectiveAuthority = true;
            ClientScene.SpawnCopy(c.gameObject, b.netId);
            Run(0.02f);
            Nodes(Safe);
            b.GetComponent<SubstitutionController>().Arm();
            // Hitting the remote copy still negates the damage, but only the authoritative copy c
            // moves to Safe.
            Hit(b, Threat);
            Assert.Equal(100f, b.healthComponent.health);
            Assert.Equal(Vector3.zero, b.footPosition);
            Assert.Equal(Safe, c.footPosition);
            var logs = Logs();
            // Each copy spawns its own log. Matching rotation, velocity and spin show that both
            // tosses come from the same seed.
            Assert.Equal(2, logs.Length);
            Assert.Equal(logs[0].transform.rotation, logs[1].transform.rotation);
            Assert.Equal(Toss(logs[0]), Toss(logs[1]));
            Assert.Equal(logs[0].GetComponent<Rigidbody>().angularVelocity, logs[1].GetComponent<Rigidbody>().angularVelocity);
        }
        [Fact]
        public void DamageOverTimeSwapsOnlyWhenAllowedAndHarmlessHitsKeepTheCharge()
        {
            var b = Armed(out var sub);
            // With DoT negation off, the burn tick lands. The zero-damage hit and the already
            // rejected hit leave the charge untouched, so health only drops to 90 and no smoke
            // spawns.
            sub.negateDamageOverTime = false;
            Assert.False(Hit(b, Threat, dot: Dot.Burn).rejected);
            Hit(b, Threat, dmg: 0f);
            Hit(b, Threat, rejected: true);
            Assert.Equal(90f, b.healthComponent.health);
            Assert.Empty(Smokes());
            sub.negateDamageOverTime = true;
            // With negation on, the burn triggers the swap. No node graph is set up in this test,
            // so the body stays at the origin and both smokes spawn there.
            Assert.True(Hit(b, Threat, dot: Dot.Burn).rejected);
            Assert.Equal(90f, b.healthComponent.health);
            Assert.Equal(new[] { Vector3.zero, Vector3.zero }, Smokes());
            Assert.Equal(Vector3.zero, b.footPosition);
            Assert.True(Toss(Assert.Single(Logs())).z > 0f);
        }
    }
}
