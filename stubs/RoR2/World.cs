// Stand-in for the game's world services (RoR2): effects (EffectManager, EffectComponent, EffectData,
// VFXAttributes, DestroyOnTimer), sounds and rotations (Util), asset lookup (LegacyResourcesAPI),
// teleporting, the scene's node graphs, camera rigs and camera modes, local users and pause, and the
// model helpers (ModelLocator, CharacterModel, ChildLocator). Nothing is drawn or played: spawned
// effects and played sounds are recorded for a host to read.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.CameraModes;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Vector3 start;

        internal EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
        public string soundName;

        void Start()
        {
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
        }

        protected internal override void OnCloned() => effectData = effectData?.Clone();
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low = 0, Medium = 1, Always = 2 }
        public enum VFXIntensity { Low = 0, Medium = 1, High = 2 }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration - 1e-4f) Destroy(gameObject); // tolerance for the summed float steps
        }
    }

    public static class EffectManager
    {
        public static readonly List<(GameObject instance, EffectData data, bool transmit)> spawned = new List<(GameObject, EffectData, bool)>();

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // Any prefab spawns, unlike RoR2, which logs an error for one missing from the effect
            // catalog and, with transmit set, sends the effect over the network.
            if (!effectPrefab || effectData == null) return;
            // Copied inactive, so it is placed and given its data before it wakes, as an
            // Instantiate(prefab, position, rotation) would be.
            bool was = effectPrefab.activeSelf;
            effectPrefab.SetActiveQuiet(false);
            var go = Object.Instantiate(effectPrefab);
            effectPrefab.SetActiveQuiet(was);
            go.transform.SetPositionAndRotation(effectData.origin, effectData.rotation);
            var ec = go.GetComponent<EffectComponent>();
            if (ec)
            {
                if (ec.applyScale) go.transform.localScale = Vector3.one * effectData.scale;
                ec.effectData = effectData.Clone();
            }
            spawned.Add((go, effectData, transmit));
            go.SetActive(was);
        }
    }

    public static class Util
    {
        public static readonly List<(string sound, GameObject gameObject)> playedSounds = new List<(string, GameObject)>();
        static uint nextSoundId;

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            playedSounds.Add((soundString, gameObject));
            // Returns a running count, not a Wwise playing ID from the sound engine as in RoR2.
            return ++nextSoundId;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => QuaternionSafeLookRotation(forward, Vector3.up);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
            forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;
    }

    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static void Register(string path, Object asset) => assets[path] = asset;
        // A path that was not registered throws rather than giving null (VanillaEffects expects either).
        public static T Load<T>(string path) where T : Object =>
            assets.TryGetValue(path, out var a) ? a as T : throw new System.InvalidOperationException($"Invalid key: {path}");
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
        {
            // forceOutOfVehicle is ignored, unlike RoR2, which uses it to eject the body from a
            // vehicle seat first.
            if (body) body.transform.position += targetFootPosition - body.footPosition;
        }
    }

    [System.Flags]
    public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes;
        public NodeGraph airNodes;

        void Awake() => instance = this;
        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Rail gives null here, unlike RoR2, whose SceneInfo also keeps a rail node graph.
        /// </summary>
        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType nodeGraphType) =>
            nodeGraphType == MapNodeGroup.GraphType.Ground ? groundNodes : nodeGraphType == MapNodeGroup.GraphType.Air ? airNodes : null;
    }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject target { get; set; }
        public CameraModeBase cameraMode { get; set; }
        public CameraState currentCameraState { get; set; } = new CameraState { rotation = Quaternion.identity, fov = 60f };

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        public void GenerateCameraModeContext(ref CameraModeBase.CameraModeContext result)
        {
            result.cameraRig = this;
            result.target = target;
        }
    }

    public class LocalUser
    {
        public CharacterBody cachedBody { get; set; }
        public bool isUIFocused { get; set; }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();

        public static void AddUser(LocalUser user) => users.Add(user);
        public static void ClearUsers() => users.Clear();
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;
    }

    public static class PauseManager
    {
        public static bool isPaused { get; set; }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform { get; set; }
    }

    public class CharacterModel : MonoBehaviour
    {
        public int invisibilityCount { get; set; }
    }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs;
        // After Instantiate, the child-index path from this transform to each paired transform (null for
        // one outside the hierarchy); the pairs are pointed into the copy on first use.
        List<int>[] paths;

        public Transform FindChild(string childName)
        {
            Resolve();
            if (transformPairs != null)
                foreach (var p in transformPairs)
                    if (p.name == childName) return p.transform;
            return null;
        }

        void Resolve()
        {
            if (paths == null) return;
            for (int i = 0; i < paths.Length; i++)
            {
                if (paths[i] == null) continue;
                var t = transform;
                for (int j = paths[i].Count - 1; j >= 0 && t; j--) t = paths[i][j] < t.childCount ? t.GetChild(paths[i][j]) : null;
                transformPairs[i].transform = t;
            }
            paths = null;
        }

        // Runs while this copy still sits on the original, so transform is the original's.
        protected internal override void OnCloned()
        {
            if (transformPairs == null) return;
            transformPairs = (NameTransformPair[])transformPairs.Clone();
            Resolve();
            paths = new List<int>[transformPairs.Length];
            for (int i = 0; i < paths.Length; i++)
            {
                var path = new List<int>();
                var t = transformPairs[i].transform;
                for (; t && t != transform; t = t.parent) path.Add(t.parent ? t.parent.children.IndexOf(t) : -1);
                paths[i] = t ? path : null;
            }
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : NetworkBehaviour
    {
        public GameObject ghostPrefab;
        public AssetReference ghostPrefabReference;
    }
}

namespace RoR2.Navigation
{
    public class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType { Ground = 0, Air = 1, Rail = 2 }
    }

    public class NodeGraph : ScriptableObject
    {
        public struct Node
        {
            public Vector3 position;
            public HullMask forbiddenHulls;
        }

        public struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
        }

        public Node[] nodes;

        public List<NodeIndex> FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask)
        {
            var result = new List<NodeIndex>();
            for (int i = 0; nodes != null && i < nodes.Length; i++)
            {
                float d = Vector3.Distance(nodes[i].position, position);
                if (d >= minRange && d <= maxRange && (nodes[i].forbiddenHulls & hullMask) == 0) result.Add(new NodeIndex(i));
            }
            return result;
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool ok = nodes != null && nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length;
            position = ok ? nodes[nodeIndex.nodeIndex].position : default;
            return ok;
        }

        protected internal override void OnCloned() => nodes = (Node[])nodes?.Clone();
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        public struct CameraModeContext
        {
            public CameraRigController cameraRig;
            public GameObject target;
        }

        public void MatchState(ref CameraModeContext context, ref CameraState cameraStateToMatch) => MatchStateInternal(ref context, ref cameraStateToMatch);
        protected abstract void MatchStateInternal(ref CameraModeContext context, ref CameraState cameraStateToMatch);
    }

    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();

        protected override void MatchStateInternal(ref CameraModeContext context, ref CameraState cameraStateToMatch)
        {
            if (!context.cameraRig) return;
            var s = context.cameraRig.currentCameraState;
            s.rotation = cameraStateToMatch.rotation;
            context.cameraRig.currentCameraState = s;
        }
    }
}
