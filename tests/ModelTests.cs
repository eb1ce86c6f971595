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
        public void BoneScaledOutOfBoundsReturnsToRest()
        {
            var m = new GameObject("Model");
            m.SetActive(false);
            Transform Bone(float rest) { var t = new GameObject("Bone").transform; t.SetParent(m.transform); t.localScale = Vector3.one * rest; return t; }
            Transform big = Bone(2f), small = Bone(1f), fine = Bone(2f);
            m.AddComponent<SkinnedMeshRenderer>().bones = new[] { big, small, fine };
            m.AddComponent<BoneScaleGuard>();
            m.SetActive(true);
            big.localScale = new Vector3(2f, 7f, 2f);
            small.localScale = new Vector3(1f, 1f, 0.2f);
            fine.localScale = new Vector3(5f, 0.7f, 2f);
            Run(0.02f);
            Assert.Equal(Vector3.one * 2f, big.localScale);
            Assert.Equal(Vector3.one, small.localScale);
            Assert.Equal(new Vector3(5f, 0.7f, 2f), fine.localScale);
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
            Assert.Equal(new[] { (1, "Dash", 0.1f) }, Animator(b).crossFades);
            Assert.Equal(new[] { (1, "Dash", 0.1f) }, Animator(c).crossFades);
            AnimSync.Play(b, "No Such Layer", "Flip", 0.1f);
            Assert.Single(Animator(b).crossFades);
            Assert.Single(Animator(c).crossFades);
        }
    }
}
