// Stand-in for UnityEngine's object model (UnityEngine.CoreModule): Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour and ScriptableObject, the component attributes, Time and Debug.
// Objects live in one process-wide scene; Engine.Step advances the frame loop that calls the
// Unity messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal bool destroyed;
        readonly int instanceId = ++nextId;
        public virtual string name { get; set; } = "";


        public static implicit operator bool(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && !this;
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// Destruction happens at once here: OnDisable and OnDestroy are sent during this call and
        /// the object tests false straight away. Unity's Destroy waits until after the current
        /// Update loop, so there the object stays usable for the rest of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }

        // One scene only: nothing is unloaded, so this has nothing to keep.
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Cloner.Clone(go);
            if (original is Component c) return (T)(Object)Cloner.Clone(c.gameObject).GetComponents<Component>()[c.gameObject.IndexOf(c)];
            var copy = (T)original.MemberwiseClone();
            copy.OnCloned();
            return copy;
        }

        // Deep-copies whatever mutable state a stand-in object keeps in reference fields.
        protected internal virtual void OnCloned() { }
        internal Object ShallowCopy() => (Object)MemberwiseClone();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Creates the object with new, so it gets no Awake or OnEnable message. Unity sends both
        /// to a ScriptableObject made by CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] types;
        public RequireComponent(Type requiredComponent) { types = new[] { requiredComponent }; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { types = new[] { requiredComponent, requiredComponent2 }; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf_ = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        // The network identity of the object (stand-in for NetworkIdentity.netId); 0 until spawned.
        internal uint netId;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.Register(this);
        }

        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelf_) return;
            bool was = activeInHierarchy;
            activeSelf_ = value;
            if (was != activeInHierarchy) Engine.ActivationChanged(this, !was);
        }

        internal int IndexOf(Component c) => components.IndexOf(c);
        internal void SetActiveQuiet(bool value) => activeSelf_ = value;

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (destroyed) return null;
            if (type.GetCustomAttribute<DisallowMultipleComponent>() != null && GetComponent(type))
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var t in req.types)
                    if (t != null && !GetComponent(t)) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (c && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (var c in components) if (c && c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.children.ToArray())
                if (child) Collect(child.gameObject, includeInactive, list);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Default-Material" };
            // Plane and Quad fall through to the last branch and get a BoxCollider here. Unity
            // gives those two primitives a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder)
            {
                go.AddComponent<CapsuleCollider>();
                // Cylinder and capsule meshes are 2 units tall and 1 across, centred on the pivot.
                go.GetComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
            }
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyComponent(true);
            destroyed = true;
            if (transform.parent) transform.parent.children.Remove(transform);
            Engine.Unregister(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject ? gameObject.transform : null;
        public override string name { get => gameObject ? gameObject.name : ""; set { if (gameObject) gameObject.name = value; } }
        public string tag => gameObject.tag;

        internal bool awoken, started, enabledCalled;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyComponent(bool withObject = false)
        {
            if (destroyed) return;
            // Destroying a Transform on its own silently does nothing here. Unity also refuses to
            // do it, but logs an error.
            if (this is Transform && !withObject) return; // a Transform goes only with its object
            if (enabledCalled) { enabledCalled = false; Engine.Send(this, "OnDisable"); }
            if (awoken) Engine.Send(this, "OnDestroy");
            destroyed = true;
            if (!withObject) gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool enabled_ = true;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return;
                enabled_ = value;
                if (gameObject && gameObject.activeInHierarchy && awoken) Engine.SetEnabledState(this, value);
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        Vector3 localPosition_;
        Quaternion localRotation_ = Quaternion.identity;
        Vector3 localScale_ = Vector3.one;
        Transform parent_;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => parent_; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Transform root => parent_ ? parent_.root : this;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parent_) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            if (parent_) parent_.children.Remove(this);
            parent_ = p;
            if (p) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p ? p.lossyScale : Vector3.one;
                localScale_ = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (was != gameObject.activeInHierarchy) Engine.ActivationChanged(gameObject, !was);
        }
        static float Div(float a, float b) => Mathf.Abs(b) > 1e-8f ? a / b : a;

        public Vector3 localPosition { get => localPosition_; set => localPosition_ = value; }
        public Quaternion localRotation { get => localRotation_; set => localRotation_ = value; }
        public Vector3 localScale { get => localScale_; set => localScale_ = value; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition_, localRotation_, localScale_);
                return parent_ ? parent_.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parent_ ? parent_.localToWorldMatrix.MultiplyPoint3x4(localPosition_) : localPosition_;
            set => localPosition_ = parent_ ? parent_.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parent_ ? parent_.rotation * localRotation_ : localRotation_;
            set => localRotation_ = parent_ ? Quaternion.Inverse(parent_.rotation) * value : value;
        }
        public Vector3 lossyScale => parent_ ? Vector3.Scale(parent_.lossyScale, localScale_) : localScale_;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        /// <summary>
        /// Only a direct child whose name matches exactly is found. Unity's Find also follows a
        /// path of names separated by '/'.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var c in children) if (c.name == n) return c;
            return null;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        // Every line logged, so a host (the example, a test) can read what the code reported.
        public static readonly List<string> lines = new List<string>();
        public static bool echo = true;
        static void Write(string level, object message)
        {
            var s = level + message;
            lines.Add(s);
            if (echo) Console.WriteLine(s);
        }
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception e) => Write("Exception: ", e);
    }

    // The frame loop that stands in for the engine's player loop. Each Step is one frame of
    // Time.fixedDeltaTime with one fixed step: Start for new behaviours, then FixedUpdate, Update,
    // LateUpdate and OnGUI on every enabled behaviour of an active object, ordered by
    // DefaultExecutionOrder and then by creation.
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        // Exceptions thrown by messages; the engine logs them and carries on, as Unity does.
        public static readonly List<Exception> errors = new List<Exception>();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        public static IReadOnlyList<GameObject> allObjects => objects;

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                // Every frame lasts exactly fixedDeltaTime and there is no time scale. In Unity,
                // deltaTime varies from frame to frame.
                Time.deltaTime = Time.fixedDeltaTime;
                Time.time += Time.deltaTime;
                Time.unscaledTime = Time.time;
                Time.frameCount++;
                // FixedUpdate runs exactly once per frame. Unity runs it as many times as fit the
                // elapsed time, which may be none.
                Phase("FixedUpdate");
                Phase("Update");
                Phase("LateUpdate");
                GUI.BeginFrame();
                // OnGUI is sent once per frame. Unity sends it once per GUI event, which is
                // usually several times a frame.
                Phase("OnGUI");
            }
        }

        // Runs whole frames for the given time, calling perFrame (a host's input) before each.
        public static void Run(float seconds, Action perFrame = null)
        {
            for (int i = Mathf.CeilToInt(seconds / Time.fixedDeltaTime - 1e-4f); i > 0; i--)
            {
                perFrame?.Invoke();
                Step();
            }
        }

        // Destroys every object and sets the clock back to zero.
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go && !go.transform.parent) Object.Destroy(go);
            objects.Clear();
            errors.Clear();
            Networking.NetworkServer.objects.Clear();
            Networking.ClientScene.objects.Clear();
            Time.time = Time.unscaledTime = 0f;
            Time.frameCount = 0;
        }

        // Behaviours that are enabled, and other components (a ParticleSystem) that tick by themselves.
        static IEnumerable<Component> Live()
        {
            var list = new List<Component>();
            foreach (var go in objects)
                if (go && go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c && c.awoken && !(c is Transform) && (!(c is Behaviour b) || b.enabled)) list.Add(c);
            return list.OrderBy(c => Order(c.GetType()));
        }
        static bool Running(Component c) => c && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out var o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        static void Phase(string message)
        {
            foreach (var c in Live().ToArray())
            {
                if (!Running(c)) continue;
                if (!c.started) { c.started = true; Send(c, "Start"); }
                if (Running(c)) Send(c, message);
            }
        }

        internal static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Send(c, "Awake");
            if (c is Behaviour b && b && b.enabled && b.gameObject.activeInHierarchy && !b.enabledCalled)
            {
                b.enabledCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void SetEnabledState(Behaviour b, bool on)
        {
            if (on == b.enabledCalled) return;
            b.enabledCalled = on;
            Send(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!c) continue;
                if (nowActive)
                {
                    if (!c.awoken) Awaken(c);
                    else if (c is Behaviour b && b.enabled) SetEnabledState(b, true);
                }
                else if (c is Behaviour b) SetEnabledState(b, false);
            }
            foreach (var child in go.transform.children.ToArray())
                if (child && child.gameObject.activeSelf) ActivationChanged(child.gameObject, nowActive);
        }

        internal static void Send(Component c, string message)
        {
            var m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                errors.Add(e.InnerException);
                Debug.LogException(e.InnerException);
            }
        }

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }
    }

    // Object.Instantiate for a hierarchy: the stand-in's own components are copied whole, others keep
    // the fields Unity serializes (public and [SerializeField], not [NonSerialized]); references into the
    // copied hierarchy, single or in arrays and lists, are pointed at the copy. The copy then wakes like
    // a newly added object.
    static class Cloner
    {
        static readonly Assembly stubs = typeof(Cloner).Assembly;

        public static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, null, map);
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) Remap(c, map);
            if (copy.activeInHierarchy) Engine.ActivationChanged(copy, true);
            return copy;
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(parent ? src.name : src.name + "(Clone)") { layer = src.layer, tag = src.tag };
            go.SetActiveQuiet(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (!c || c is Transform) continue;
                var n = Copy(c);
                go.Attach(n);
                map[c] = n;
            }
            foreach (var child in src.transform.children) if (child) CopyTree(child.gameObject, go.transform, map);
            return go;
        }

        static Component Copy(Component c)
        {
            Component n;
            if (c.GetType().Assembly == stubs)
            {
                n = (Component)c.ShallowCopy();
                n.OnCloned();
            }
            else
            {
                n = (Component)Activator.CreateInstance(c.GetType(), true);
                // Field values are copied by reference, so arrays, lists and serializable class
                // instances end up shared between the original and the copy. Remap replaces only
                // the collections whose elements are Objects. Unity's Instantiate gives the copy
                // its own copies of these.
                for (var t = c.GetType(); t != null && t.Assembly != stubs; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly)
                            f.SetValue(n, f.GetValue(c));
                if (c is Behaviour b) ((Behaviour)n).enabled = b.enabled;
            }
            n.awoken = n.started = n.enabledCalled = false;
            return n;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.Name.Contains("<gameObject>")) continue;
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var to))
                        f.SetValue(c, to);
                    else if (f.GetValue(c) is System.Collections.IList l && typeof(Object).IsAssignableFrom(ElementType(f.FieldType)))
                    {
                        var copy = l is Array a ? (System.Collections.IList)a.Clone() : (System.Collections.IList)Activator.CreateInstance(f.FieldType, l);
                        for (var i = 0; i < copy.Count; i++) if (copy[i] is Object x && map.TryGetValue(x, out var xto)) copy[i] = xto;
                        f.SetValue(c, copy);
                    }
                }
        }

        // The element type of an array or List<T> field (the collections Unity serializes), else null.
        static Type ElementType(Type t) =>
            t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
    }
}
