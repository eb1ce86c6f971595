// Stand-in for UnityEngine's rendering types (CoreModule): Shader, Texture/Texture2D (pixels kept in
// memory), Material (a table of named properties), MaterialPropertyBlock, the renderers, Mesh, Light and
// QualitySettings. Nothing is drawn: the objects keep the state code sets, so it can be read back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum SkinWeights { OneBone = 1, TwoBones = 2, FourBones = 4, Unlimited = 255 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        Shader() { }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        // Any name is found: the shader is made on first use and the same one returned after.
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var s)) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The format and mipChain arguments are ignored: each pixel is kept as a
            // full-precision Color, so alpha and fractional channel values read back unchanged,
            // whereas Unity stores them in the chosen format, where RGB24 drops alpha and the
            // 8-bit formats round each channel.
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(white.pixels, Color.white);
                }
                return white;
            }
        }

        void CheckReadable()
        {
            if (!isReadable) throw new UnityException($"Texture '{name}' is not readable");
        }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && x < width && y >= 0 && y < height) pixels[y * width + x] = color; // as in Unity, outside is ignored
        }
        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            // Out-of-range coordinates are always clamped to the edge here and wrapMode is
            // ignored, whereas Unity repeats them when wrapMode is Repeat.
            return pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) isReadable = false;
        }

        protected internal override void OnCloned() => pixels = (Color[])pixels.Clone();
    }

    // HasProperty is true for the properties set on the material (or on the one it was copied from).
    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            props = new Dictionary<string, object>(source.props);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        T Get<T>(string name) => props.TryGetValue(name, out var v) && v is T t ? t : default;
        public bool HasProperty(string name) => props.ContainsKey(name);
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);

        protected internal override void OnCloned() => props = new Dictionary<string, object>(props);
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        Material instance;
        Dictionary<int, Color> block = new Dictionary<int, Color>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        // Stand-in setting: the box (in the object's local space) that bounds is computed from.
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        // As in Unity, reading material gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (shared && shared != instance)
                    sharedMaterial = instance = new Material(shared) { name = shared.name + " (Instance)" };
                return sharedMaterial;
            }
        }

        public Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix;
                var lb = localBounds;
                var b = new Bounds(m.MultiplyPoint3x4(lb.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? new Dictionary<int, Color>() : new Dictionary<int, Color>(properties.colors);

        protected internal override void OnCloned()
        {
            materials = (Material[])materials.Clone();
            block = new Dictionary<int, Color>(block);
            instance = null;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] bones_ = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])bones_.Clone(); set => bones_ = (Transform[])value.Clone(); }
        public SkinQuality quality { get; set; }
    }

    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    // The arrays are copied in and out and never changed in place, so copies of a mesh may share them.
    public sealed class Mesh : Object
    {
        Vector3[] vertices_ = new Vector3[0];
        BoneWeight[] boneWeights_ = new BoneWeight[0];
        Matrix4x4[] bindposes_ = new Matrix4x4[0];
        public bool isReadable { get; private set; } = true;

        static T[] Read<T>(T[] a, bool readable) => readable ? (T[])a.Clone() : new T[0];
        public Vector3[] vertices { get => Read(vertices_, isReadable); set => vertices_ = (Vector3[])value.Clone(); }
        public BoneWeight[] boneWeights { get => Read(boneWeights_, isReadable); set => boneWeights_ = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => Read(bindposes_, isReadable); set => bindposes_ = (Matrix4x4[])value.Clone(); }
        public int vertexCount => vertices_.Length;

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, this.positions, Math.Min(positions.Length, this.positions.Length));
        public Vector3 GetPosition(int index) => positions[index];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }

        protected internal override void OnCloned()
        {
            base.OnCloned();
            positions = (Vector3[])positions.Clone();
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public static class QualitySettings
    {
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
    }
}
