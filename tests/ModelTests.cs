/*
 * Checks two model helpers on bodies built in code: a guard that puts bone scales pushed far out
 * of range back to their rest value, and an animation call that also reaches other clients. Both
 * tests advance the simulated engine before checking.
 */
using SurvivorFramework.Models;
using SurvivorFramework.Net;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
namespace SurvivorFramework.Tests
{
    public class ModelTests : Scene
    {
        [Fact]
        public void BoneScaledOutOfBoundsOnASpawnedBodyReturnsToRest()
        {
            var m = new GameObject("BodyPrefab");
            m.SetActive(false);
            Transform Bone(float rest) { var t = new GameObject("Bone").transform; t.SetParent(m.transform); t.localScale = Vector3.one * rest; return t; }
            Transform[] prefabBones = { Bone(2f), Bone(1f), Bone(2f) };
            m.AddComponent<SkinnedMeshRenderer>().bones = prefabBones;
            m.AddComponent<BoneScaleGuard>();
            m.AddComponent<RoR2.CharacterBody>();
            var master = new GameObject("Master").AddComponent<RoR2.CharacterMaster>();
            master.bodyPrefab = m;
            var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            var bones = body.GetComponent<SkinnedMeshRenderer>().bones;
            // The spawned body owns copies of the prefab bones, so later edits to prefabBones must
            // not reach it.
            Assert.All(bones, b => Assert.Same(body.transform, b.parent));
            Transform big = bones[0], small = bones[1], fine = bones[2];
            big.localScale = new Vector3(2f, 7f, 2f);
            small.localScale = new Vector3(1f, 1f, 0.2f);
            fine.localScale = new Vector3(5f, 0.7f, 2f);
            prefabBones[0].localScale = new Vector3(2f, 9f, 2f);
            Run(0.02f);
            // Axes at 3.5 and 0.2 times rest are reset to rest on every axis, while 2.5 and 0.35
            // times rest on the fine bone are left alone. The prefab's later change to 9 is not
            // taken as the rest value.
            Assert.Equal(Vector3.one * 2f, big.localScale);
            Assert.Equal(Vector3.one, small.localScale);
            Assert.Equal(new Vector3(5f, 0.7f, 2f), fine.localScale);
            Assert.Equal(new Vector3(2f, 9f, 2f), prefabBones[0].localScale);
        }
        [Fact]
        public void AnimationPlaysHereAndOnOtherClientsButIsNotReplayedOnTheAuthority()
        {
            var b = Body();
            var c = Object.Instantiate(b.gameObject).GetComponent<RoR2.CharacterBody>();
            c.hasEffectiveAuthority = false;
            ClientScene.SpawnCopy(c.gameObject, b.netId);
            Run(0.02f);
            AnimSync.Play(b, "FullBody, Override", "Dash", 0.1f);
            // The authority body plays the clip once locally, and its remote copy plays the same
            // layer index, clip and fade; the authority gets no second replay.
            Assert.Equal(new[] { (1, "Dash", 0.1f) }, Animator(b).crossFades);
            Assert.Equal(new[] { (1, "Dash", 0.1f) }, Animator(c).crossFades);
            AnimSync.Play(b, "No Such Layer", "Flip", 0.1f);
            // A layer name the animator lacks plays nothing on either side.
            Assert.Single(Animator(b).crossFades);
            Assert.Single(Animator(c).crossFades);
        }
    }
}
