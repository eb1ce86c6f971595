using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using SurvivorFramework.Effects;
using SurvivorFramework.Net;

namespace SurvivorFramework.Defense
{
    // Substitution. While armed, the next incoming hit is rejected, the body becomes briefly
    // invulnerable, and it teleports to a ground node away from the attacker. A smoke burst plays at
    // the origin and at the destination, and a physics log is tossed at the origin on every client.
    //
    // Works for players and buff-immune enemies (pure HealthComponent interception).
    [DisallowMultipleComponent]
    public class SubstitutionController : MonoBehaviour
    {
        public float minDistance = 8f;
        public float maxDistance = 18f;
        public float invulnSeconds = 0.5f;
        public bool negateDamageOverTime = true;          // also trigger on damage-over-time ticks
        public GameObject logPrefab;                      // assign in init script (Addressables or AssetBundle)

        private CharacterBody body;
        private bool armedServer;
        public bool armedLocal { get; private set; }
        public GenericSkill cooldownSkill;                // the teleport skill whose recharge is held while armed
        private static GameObject smokeEffect;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void Arm()
        {
            // armedServer gates the hit on the server and armedLocal holds the cooldown on the
            // owner; on a listen host both flags are set.
            if (NetworkServer.active) armedServer = true;
            if (body && body.hasEffectiveAuthority) armedLocal = true;
        }

        // While armed, keep resetting the skill's recharge stopwatch so the cooldown does not progress.
        // Once the swap fires, the cooldown drains normally.
        private void FixedUpdate()
        {
            // Only the owning client holds the cooldown; armedLocal is cleared in DoSwap.
            if (!armedLocal || !cooldownSkill) return;
            cooldownSkill.rechargeStopwatch = 0f;
        }

        internal static void InstallHooks()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        private static void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            try
            {
                // Only the server decides; hits already rejected or with zero or negative damage
                // neither consume the charge nor trigger a swap.
                if (NetworkServer.active && self && self.body && damageInfo != null && !damageInfo.rejected && damageInfo.damage > 0f)
                {
                    var sub = self.body.GetComponent<SubstitutionController>();
                    // A hit with no damage-over-time index counts as an impact; ticks only trigger
                    // when negateDamageOverTime is set.
                    bool isImpact = damageInfo.dotIndex == DotController.DotIndex.None;
                    if (sub && sub.armedServer)
                    {
                        if (isImpact || sub.negateDamageOverTime)
                        {
                            // Cleared before anything else so a second hit in the same frame, or a
                            // damage-over-time tick, cannot fire the swap twice.
                            sub.armedServer = false;
                            damageInfo.rejected = true;
                            self.body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, sub.invulnSeconds);

                            // With no attacker object, the hit's own position stands in as the
                            // threat.
                            Vector3 threat = damageInfo.attacker ? damageInfo.attacker.transform.position : damageInfo.position;
                            Vector3 flat = self.body.footPosition - threat; flat.y = 0f;
                            // The log is tossed away from the threat; every client spawns it from the same seed.
                            Vector3 fwd = flat.sqrMagnitude > 1e-4f ? flat.normalized : self.body.transform.forward;
                            // The seed is drawn once on the server and sent to all clients, so
                            // every copy of the log tosses the same way.
                            new SubstitutionLogMessage(self.body.netId, self.body.footPosition, fwd, UnityEngine.Random.Range(0, 100000)).Send(NetworkDestination.Clients);
                            // The teleport must run where the body has authority: inline when the
                            // server owns it, otherwise sent to clients, where DoSwap ignores
                            // every copy but the owner's.
                            if (self.body.hasEffectiveAuthority) sub.DoSwap(threat);
                            else new SubstitutionMessage(self.body.netId, threat).Send(NetworkDestination.Clients);
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogError($"[SurvivorFramework] Substitution hook error: {e}"); }

            // orig always runs, even after rejecting the hit or catching an exception; the
            // rejected flag is what stops the damage, so skipping orig would break the rest of the
            // damage pipeline.
            orig(self, damageInfo);
        }

        internal void DoSwap(Vector3 threat)
        {
            // Every client receives SubstitutionMessage, but only the owner moves the body, so
            // non-owners return before any smoke or teleport.
            if (!body || !body.hasEffectiveAuthority) return;
            armedLocal = false;
            Vector3 from = body.footPosition;

            // Smoke burst at the spot she leaves.
            if (!smokeEffect) smokeEffect = VanillaEffects.Find("Substitution smoke", new[] { "Prefabs/Effects/ImpactEffects/Bandit2SmokeBomb", "Prefabs/Effects/SmokescreenEffect", "Prefabs/Effects/ImpactEffects/CharacterLandImpact" });
            VanillaEffects.Spawn(smokeEffect, from, 2f, true);

            // Null when the scene has no ground graph or no node in range; the body then stays put
            // and the second smoke plays at the origin.
            Vector3? dest = FindSafeSpot(from, threat);
            if (dest.HasValue)
            {
                TeleportHelper.TeleportBody(body, dest.Value, false);
                try { FaceCameraTowards(from - dest.Value); }
                catch (Exception e) { Debug.LogError($"[SurvivorFramework] camera turn failed: {e.Message}"); }
            }

            // Smoke burst at the landing spot (or the origin again if no spot was found).
            VanillaEffects.Spawn(smokeEffect, dest.GetValueOrDefault(from), 1.5f, true);
        }

        // Turn the local player's camera toward dir, tilted slightly downward.
        private void FaceCameraTowards(Vector3 dir)
        {
            dir.y = 0f;
            // Skips the turn when the landing spot is almost straight above or below the origin,
            // where LookRotation would have no usable direction.
            if (dir.sqrMagnitude < 0.01f) return;
            // For example, a flat (1,0,0) becomes about (0.989,-0.148,0) after normalizing, a
            // downward tilt of about 8.5 degrees.
            dir = (dir.normalized + Vector3.down * 0.15f).normalized;
            RoR2.CameraModes.CameraModeBase.CameraModeContext ctx = default;
            for (int i = 0; i < CameraRigController.readOnlyInstancesList.Count; i++)
            {
                var c = CameraRigController.readOnlyInstancesList[i];
                if (!c || c.target != gameObject || c.cameraMode == null) continue;
                c.GenerateCameraModeContext(ref ctx);
                var cs = c.currentCameraState;
                cs.rotation = Quaternion.LookRotation(dir);
                // Only camera rigs targeting this body are turned, so other players' views are
                // unaffected.
                c.cameraMode.MatchState(ref ctx, ref cs);
            }
        }

        // Picks a ground node within [minDistance, maxDistance] of the origin, preferring nodes far
        // from the threat, with a little random jitter.
        private Vector3? FindSafeSpot(Vector3 from, Vector3 threat)
        {
            if (!SceneInfo.instance) return null;
            NodeGraph graph = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
            if (!graph) return null;

            List<NodeGraph.NodeIndex> inRange = graph.FindNodesInRange(from, minDistance, maxDistance, HullMask.Human);
            Vector3? best = null;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < inRange.Count; i++)
            {
                if (!graph.GetNodePosition(inRange[i], out Vector3 p)) continue;
                // The jitter of up to 3 units means a node at most 3 units nearer the threat can
                // still win, so repeated swaps from one spot vary.
                float score = Vector3.Distance(p, threat) + UnityEngine.Random.Range(0f, 3f);
                if (score > bestScore) { bestScore = score; best = p; }
            }
            return best;
        }

        // Spawns a tossed log at the swap origin. Runs on every client as a local visual. Uses logPrefab
        // if assigned, otherwise a brown cylinder. The log is put on the debris layer.
        public static float logLifetime = 3.5f;
        public static float logMass = 40f;
        public static float logPush = 2.5f;
        public static float logPop = 2f;
        public static float logTip = 5f;
        public static float logTwist = 3f;
        public float logHeightScale = 0.9f;   // lengthwise scale of the log; 1.0 = full size

        internal void SpawnLog(Vector3 at, Vector3 away, int seed)
        {
            try {
            // Deterministic toss: `seed` comes over the wire so every copy of the same log matches.
            var rng = new System.Random(seed);
            float RandomRange(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            // For example, a body radius of 0.5 gives max(0.6, 1.7) = 1.7, times 0.9 = 1.53 units
            // long.
            float size = Mathf.Max(0.6f, (body ? body.radius : 0.5f) * 3.4f) * logHeightScale;

            GameObject log;
            if (logPrefab)
            {
                log = UnityEngine.Object.Instantiate(logPrefab);
                // rescale uniformly so the prefab's Y extent matches the target length
                var bb = new Bounds(log.transform.position, Vector3.zero); bool first = false;
                // Bounds start empty and grow with each renderer's world bounds; with no renderers
                // the source length falls back to 1.
                foreach (var r in log.GetComponentsInChildren<Renderer>()) { if (!first) { bb = r.bounds; first = true; } else bb.Encapsulate(r.bounds); }
                float srcSize = first ? Mathf.Max(0.05f, bb.size.y) : 1f;
                // For example, a prefab 4 units tall with size 1.53 is scaled by 0.3825.
                log.transform.localScale *= size / srcSize;
            }
            else
            {
                log = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The primitive's own collider is removed because the capsule added below takes
                // its place.
                UnityEngine.Object.Destroy(log.GetComponent<Collider>());
                var r = log.GetComponent<Renderer>(); if (r) r.material.color = new Color(0.45f, 0.30f, 0.15f);
                // Unity's cylinder is 2 units tall, so a Y scale of size*0.5 yields a length equal
                // to size.
                log.transform.localScale = new Vector3(size * 0.3f, size * 0.5f, size * 0.3f);
            }

            foreach (var t in log.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = LayerIndex.debris.intVal;

            // Place flat at the swap origin with a random yaw; the fallback cylinder is pivoted at its
            // centre, so it is raised half a length to rest its base there too.
            log.transform.SetPositionAndRotation(at + Vector3.up * (logPrefab ? 0.02f : 0.02f + size * 0.5f), Quaternion.Euler(0f, RandomRange(0f, 360f), 0f));

            // Own capsule collider on a child so the rigidbody settles on the ground.
            var colHost = new GameObject("LogCollider") { layer = LayerIndex.debris.intVal };
            colHost.transform.SetParent(log.transform, false);
            var col = colHost.AddComponent<CapsuleCollider>();
            col.direction = 1; // Y = the log's lengthwise axis
            Vector3 ls = log.transform.lossyScale;
            // The collider lives in scaled local space, so world sizes are divided by the lossy
            // scale; the 0.0001 floor avoids dividing by zero.
            float hAxis = Mathf.Max(0.0001f, Mathf.Abs(ls.y)), rAxis = Mathf.Max(0.0001f, Mathf.Abs(ls.x));
            col.height = size / hAxis;
            col.radius = size * 0.17f / rAxis;
            // For a prefab the center is shifted up half a length, so the capsule spans from the pivot
            // upward, matching a prefab pivoted at its base; the fallback's capsule stays centred on it.
            col.center = logPrefab ? new Vector3(0f, size * 0.5f / hAxis, 0f) : Vector3.zero;

            var rb = log.AddComponent<Rigidbody>();
            rb.mass = logMass; rb.drag = 0.1f; rb.angularDrag = 0.6f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.velocity = away * logPush * RandomRange(0.7f, 1.2f) + Vector3.up * logPop;
            // Spin about the horizontal axis perpendicular to the push, plus a random-direction twist.
            Vector3 tipAxis = Vector3.Cross(Vector3.up, away).normalized;
            // Cross gives zero when away is vertical; the code then spins around world X.
            if (tipAxis.sqrMagnitude < 1e-4f) tipAxis = Vector3.right;
            rb.angularVelocity = tipAxis * logTip * RandomRange(0.8f, 1.2f)
                                   + Vector3.up * logTwist * (rng.NextDouble() < 0.5 ? -1f : 1f) * RandomRange(0.6f, 1.2f);
            rb.maxAngularVelocity = 20f;
            // Each log removes itself after logLifetime seconds with a small smoke puff.
            log.AddComponent<LogVanish>().life = logLifetime;
            } catch (Exception e) { Debug.LogError($"[SurvivorFramework] substitution log: {e.Message}"); }
        }

        private class LogVanish : MonoBehaviour
        {
            public float life = 3.5f;
            private float age;
            private void Update()
            {
                age += Time.deltaTime;
                if (age < life) return;
                if (!smokeEffect) smokeEffect = VanillaEffects.Find("Substitution smoke", new[] { "Prefabs/Effects/ImpactEffects/Bandit2SmokeBomb", "Prefabs/Effects/SmokescreenEffect", "Prefabs/Effects/ImpactEffects/CharacterLandImpact" });
                VanillaEffects.Spawn(smokeEffect, transform.position, 1.2f, false);
                Destroy(gameObject);
            }
        }
    }

    public class SubstitutionLogMessage : INetMessage
    {
        private NetworkInstanceId bodyId; private Vector3 at, away; private int seed;
        public SubstitutionLogMessage() { }
        public SubstitutionLogMessage(NetworkInstanceId id, Vector3 at, Vector3 away, int seed) { bodyId = id; this.at = at; this.away = away; this.seed = seed; }
        public void Serialize(NetworkWriter w) { w.Write(bodyId); w.Write(at); w.Write(away); w.Write(seed); }
        public void Deserialize(NetworkReader r) { bodyId = r.ReadNetworkId(); at = r.ReadVector3(); away = r.ReadVector3(); seed = r.ReadInt32(); }
        public void OnReceived()
        {
            var body = Net.Util.FindNetworkObject(bodyId);
            var sub = body ? body.GetComponent<SubstitutionController>() : null;
            if (sub) sub.SpawnLog(at, away, seed);
        }
    }
    public class SubstitutionMessage : INetMessage
    {
        private NetworkInstanceId bodyId; private Vector3 threat;
        public SubstitutionMessage() { }
        public SubstitutionMessage(NetworkInstanceId id, Vector3 threat) { bodyId = id; this.threat = threat; }
        public void Serialize(NetworkWriter w) { w.Write(bodyId); w.Write(threat); }
        public void Deserialize(NetworkReader r) { bodyId = r.ReadNetworkId(); threat = r.ReadVector3(); }
        public void OnReceived()
        {
            var body = Net.Util.FindNetworkObject(bodyId);
            var sub = body ? body.GetComponent<SubstitutionController>() : null;
            if (sub) sub.DoSwap(threat);
        }
    }
}
