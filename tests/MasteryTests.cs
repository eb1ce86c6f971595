/*
 * Checks a per-form mastery tracker that turns elapsed time and kills into XP, levels the active
 * form along a growth curve and keeps progress on the character master. Each test builds bodies or
 * a master through the shared Scene helpers and drives the simulated engine with Run. It then
 * reads progress back through Xp. Setup gives every tracker a base of 90 and a growth of 2, so the
 * expected levels and remainders can be traced by hand.
 */
using System.Collections.Generic;
using RoR2;
using SurvivorFramework.Mastery;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SurvivorFramework.Tests
{
    public class MasteryTests : Scene
    {
        /// <summary>
        /// Gives the tracker a fixed XP rate so XP can be predicted from elapsed time; a rate of
        /// zero leaves kills as the only source.
        /// </summary>
        static void Setup(MasteryTracker t, float perSecond) { t.xpPerSecond = () => perSecond; t.xpBase = 90f; t.xpGrowth = 2f; }

        static MasteryTracker Tracker(float perSecond)
        {
            MasteryTracker t = null;
            // t is assigned inside the callback while Body builds the object, so it is set by the
            // time it is returned.
            Body(go => Setup(t = go.AddComponent<MasteryTracker>(), perSecond));
            return t;
        }

        static CharacterMaster Master(float perSecond)
        {
            var prefab = new GameObject("Prefab");
            // The prefab stays inactive and only serves as the template SpawnBody copies, so every
            // spawned body carries a tracker with the same settings.
            prefab.SetActive(false);
            prefab.AddComponent<CharacterBody>();
            prefab.AddComponent<HealthComponent>();
            Setup(prefab.AddComponent<MasteryTracker>(), perSecond);
            var m = new GameObject("Master").AddComponent<CharacterMaster>();
            m.bodyPrefab = prefab;
            return m;
        }

        /// <summary>
        /// Turns the level fraction back into XP points; for example, a fraction of 1/6 at a level
        /// needing 180 gives 30.
        /// </summary>
        static float Xp(MasteryTracker t) => t.GetXpFraction(t.activeForm) * t.XpNeeded(t.GetLevel(t.activeForm));

        static void Kill(GameObject by, bool elite = false, bool boss = false)
        {
            var v = Body(at: new Vector3(5f, 1f, 0f), name: "Victim");
            v.isElite = elite;
            v.isBoss = boss;
            // One short step lets the victim settle before it takes the lethal 1000 damage
            // credited to by.
            Run(0.02f);
            v.healthComponent.TakeDamage(new DamageInfo { attacker = by, damage = 1000f });
        }

        [Fact]
        public void XpFlowsIntoTheActiveFormAndLevelsItOnTheCurve()
        {
            var t = Tracker(100f);
            var ups = new List<(int, int)>();
            t.onLevelUp += (form, level) => ups.Add((form, level));
            Run(1f);
            Assert.Equal(2, t.GetLevel(0));
            Run(2f);
            Assert.Equal(3, t.GetLevel(0));
            // 100 XP after one second leaves 10 past a first level of 90. Two more seconds add 200
            // for 210, and a second level of 180 leaves 30, which fits the doubling growth.
            Assert.Equal(30f, Xp(t), 1);
            t.SetActiveForm(1);
            // Switching to a form that is not yet unlocked is ignored.
            Assert.Equal(0, t.activeForm);
            t.Unlock(1, 2);
            t.SetActiveForm(1);
            Run(2f);
            Assert.Equal(3, t.GetLevel(1));
            Assert.Equal(3, t.GetLevel(0));
            Assert.Equal(6, t.totalMastery);
            // Unlocking form 1 straight to level 2 raises no level-up event; only levels earned
            // through XP are reported.
            Assert.Equal(new[] { (0, 2), (0, 3), (1, 3) }, ups);
            t.GetComponent<CharacterBody>().hasEffectiveAuthority = false;
            Run(1f);
            // Without effective authority no XP accrues: form 1 still shows the 20 left after its
            // 200 XP passed the 180 needed at level 2.
            Assert.Equal(20f, Xp(t), 1);
        }

        [Fact]
        public void KillsCreditTheKillerScaledForElitesAndBosses()
        {
            var t = Tracker(0f);
            t.xpBase = 1000f;
            Kill(t.gameObject);
            Assert.Equal(4f, Xp(t), 3);
            Kill(t.gameObject, elite: true);
            Kill(t.gameObject, boss: true);
            Kill(t.gameObject, true, true);
            // A plain kill gives 4, an elite doubles it, a boss gives ten times and an elite boss
            // twenty times, so 4 + 8 + 40 + 80 = 132.
            Assert.Equal(132f, Xp(t), 3);
        }

        [Fact]
        public void ARemoteOwnerIsCreditedForItsOwnAndItsMinionsKillsOnItsClient()
        {
            var owner = Master(0f);
            var body = owner.SpawnBody(Vector3.up, Quaternion.identity);
            body.hasEffectiveAuthority = false;
            var copy = UnityEngine.Object.Instantiate(body.gameObject);
            var master = UnityEngine.Object.Instantiate(owner.gameObject);
            ClientScene.SpawnCopy(master, owner.netId);
            ClientScene.SpawnCopy(copy, body.netId);
            var cb = copy.GetComponent<CharacterBody>();
            cb.hasEffectiveAuthority = true;
            cb.masterObject = master;
            Kill(body.gameObject, boss: true);
            var t = copy.GetComponent<MasteryTracker>();
            // The boss kill by the server-side body credits the client copy that holds authority
            // and points at the copied master: 4 × 10 = 40.
            Assert.Equal(40f, Xp(t), 3);
            var minionMaster = new GameObject("MinionMaster").AddComponent<CharacterMaster>();
            minionMaster.gameObject.AddComponent<MinionOwnership>().SetOwner(owner);
            var minion = Body(at: new Vector3(-5f, 1f, 0f), name: "Minion");
            minion.masterObject = minionMaster.gameObject;
            Kill(minion.gameObject);
            // A minion owned by this master credits its plain kill of 4 to the same client
            // tracker, while the body without authority gains nothing.
            Assert.Equal(44f, Xp(t), 3);
            Assert.Equal(0f, Xp(body.GetComponent<MasteryTracker>()));
        }

        [Fact]
        public void ProgressStaysOnTheMasterAcrossARespawn()
        {
            var m = Master(100f);
            var t = m.SpawnBody(Vector3.up, Quaternion.identity).GetComponent<MasteryTracker>();
            Run(1f);
            t.Unlock(1);
            t.SetActiveForm(1);
            UnityEngine.Object.Destroy(t.gameObject);
            t = m.SpawnBody(Vector3.up, Quaternion.identity).GetComponent<MasteryTracker>();
            Run(0.02f);
            // The respawned body reads level, active form and XP back from the master. The 2 XP is
            // form 1's gain over 0.02 s at 100 per second, and total mastery 3 is form 0 at level
            // 2 plus form 1 at level 1.
            Assert.Equal(2, t.GetLevel(0));
            Assert.Equal(1, t.activeForm);
            Assert.Equal(2f, Xp(t), 3);
            Assert.Equal(3, t.totalMastery);
        }
    }
}
