using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;
using SurvivorFramework.Movement;

namespace SurvivorFramework.Ninja
{
    /// <summary>
    /// Draws the feet-only glow for the ninja wall cling: a hard-edged line around each planted sole (the
    /// convex outline of the lowest vertices skinned to that foot and its toe), a soft additive halo over
    /// it, and a point light at the sole's centre so the geometry catches it.
    ///
    /// The outline is found once per renderer in bind pose, then skinned every frame with the renderer's
    /// own bones and skin quality, so it stays on the posed mesh.
    ///
    /// Runs LateUpdate (after Animator) and is client-side only: no network.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class NinjaWallFeetGlow : MonoBehaviour
    {
        private CharacterBody body;
        private SurfaceWalker walker;

        public Color color = new Color(0.35f, 0.68f, 1f);
        public Material glowMaterial;

        public string headBone = "bone_Head";
        public string footL = "bone_LeftAnkle";
        public string toeL = "bone_LeftToe";
        public string footR = "bone_RightAnkle";
        public string toeR = "bone_RightToe";

        /// <summary>
        /// Bone name prefixes whose bones are added to that foot's set. Null = plain ankle/toe only.
        /// </summary>
        public string[] solePrefixL;
        public string[] solePrefixR;

        private Transform modelT;

        /// <summary>Memoised per renderer; a null entry means no usable outline, so that renderer draws nothing.</summary>
        private readonly Dictionary<SkinnedMeshRenderer, Outline[]> cache = new Dictionary<SkinnedMeshRenderer, Outline[]>();

        /// <summary>
        /// Its own copy of the glow material with a soft-edged line texture, shared per source material.
        /// </summary>
        private Material lineMat;
        private static readonly Dictionary<Material, Material> lineMats = new Dictionary<Material, Material>();

        private SkinnedMeshRenderer smr;
        private Outline[] outlines;
        private Foot left;
        private Foot right;
        private float level;

        /// <summary>Vertices within this height of the lowest foot vertex count as the sole.</summary>
        private const float SoleBand = 0.015f;
        private const int MaxPoints = 40;

        private class Outline
        {
            /// <summary>Padded boundary vertices, bind-pose space.</summary>
            public Vector3[] verts;
            /// <summary>Their unchanged skin weights.</summary>
            public BoneWeight[] weights;
            /// <summary>Skinned each frame.</summary>
            public Vector3[] world;
        }

        private class Foot
        {
            public LineRenderer core;
            public LineRenderer halo;
            public Light light;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            walker = GetComponent<SurfaceWalker>();
        }

        /// <summary>On a wall or the ceiling, where feet-only makes sense.</summary>
        private bool OnSurface()
        {
            // Without a walking state (remote copies) fall back to the model's own up vs world up, with
            // ground under the feet along it.
            if (walker && walker.onWall) return true;
            // Only remote copies use the fallback; the authority relies on its own walker, so a
            // false onWall there is final.
            if (!body || body.hasEffectiveAuthority || !modelT) return false;
            var up = modelT.up;
            // Under 40 degrees from world up counts as floor, not wall or ceiling.
            if (Vector3.Angle(up, Vector3.up) < 40f) return false;
            // Casts from 0.3 m above the feet down 0.6 m along the model's down, so a surface
            // within 0.3 m beyond the feet counts.
            Vector3 o = body.footPosition + up * 0.3f, d = -up;
            return Physics.Raycast(o, d, 0.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// A copy of the glow material with a texture that is bright across the line's centre and
        /// feathers off to its edges.
        /// </summary>
        private Material LineMaterial()
        {
            if (lineMat) return lineMat;
            var src = glowMaterial;
            if (!src) return null;
            // The texture material is shared per source material across all instances, so it is
            // never destroyed by one of them.
            if (lineMats.TryGetValue(src, out lineMat) && lineMat) return lineMat;
            var tex = new Texture2D(4, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "texNinjaSoleLine" };
            for (int y = 0; y < 32; y++)
            {
                // t runs from -1 at the bottom row to +1 at the top; alpha at the edges is
                // exp(-5), about 0.007, and 1 at the centre.
                float t = (y + 0.5f) / 32f * 2f - 1f;
                float w = Mathf.Exp(-t * t * 5f); // centre on the line, feather off it
                for (int x = 0; x < 4; x++) tex.SetPixel(x, y, new Color(1, 1, 1, w));
            }
            tex.Apply(false, true);
            lineMat = new Material(src) { name = "matNinjaSoleLine", mainTexture = tex };
            lineMats[src] = lineMat;
            return lineMat;
        }

        /// <summary>
        /// The current renderer while it stays visible; otherwise the enabled skinned renderer carrying the
        /// toe bone with the most vertices.
        /// </summary>
        private SkinnedMeshRenderer ActiveRenderer()
        {
            // Keeps the chosen renderer while it is still shown so the cached outline is not
            // rebuilt each frame.
            if (smr && smr.enabled && smr.gameObject.activeInHierarchy) return smr;
            SkinnedMeshRenderer best = null;
            int bestVerts = -1;
            foreach (var r in modelT.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                if (r.enabled && r.sharedMesh && BoneIndex(r, toeL) >= 0 && r.sharedMesh.vertexCount > bestVerts)
                    { best = r; bestVerts = r.sharedMesh.vertexCount; }
            return best;
        }

        private static int BoneIndex(SkinnedMeshRenderer r, string name)
        {
            var bones = r.bones;
            for (int i = 0; i < bones.Length; i++) if (bones[i] && bones[i].name == name) return i;
            return -1;
        }

        /// <summary>
        /// The sole outline of each foot, computed ONCE per renderer from the bind pose: the vertices
        /// mostly weighted to the foot set, the lowest band of them along the toe-to-head axis, and the
        /// convex hull of that band in the sole plane, padded slightly outward and down.
        /// </summary>
        private Outline[] Build(SkinnedMeshRenderer r)
        {
            var mesh = r.sharedMesh;
            // Not readable -> bind poses and weights can't be read, so this renderer is skipped.
            if (!mesh || !mesh.isReadable) return null;

            var bp = mesh.bindposes;
            int head = BoneIndex(r, headBone);
            var outlines = new Outline[2];
            var verts = mesh.vertices;
            var bw = mesh.boneWeights;
            if (bw == null || bw.Length != verts.Length || head < 0) return null;

            // Column 3 of the inverse bind pose is the bone's position in mesh space.
            Vector3 BindPos(int b) => bp[b].inverse.GetColumn(3);

            for (int f = 0; f < 2; f++)
            {
                int ankle = BoneIndex(r, f == 0 ? footL : footR);
                int toe = BoneIndex(r, f == 0 ? toeL : toeR);
                if (ankle < 0 || toe < 0) return null;

                var bones = new HashSet<int> { ankle, toe };
                var prefixes = f == 0 ? solePrefixL : solePrefixR;
                if (prefixes != null)
                    for (int b = 0; b < r.bones.Length; b++)
                        if (r.bones[b])
                            foreach (var p in prefixes)
                                if (r.bones[b].name.StartsWith(p)) bones.Add(b);

                // Up = from the toe toward the head; forward = ankle to toe in that up's plane.
                Vector3 up = (BindPos(head) - BindPos(toe)).normalized;
                // Toe direction can be zero if toe sits straight above the ankle along up, which
                // leaves side and the hull plane undefined.
                Vector3 toeDir = Vector3.ProjectOnPlane(BindPos(toe) - BindPos(ankle), up).normalized;
                Vector3 side = Vector3.Cross(up, toeDir).normalized;

                // Every vertex skinned mostly to the foot set.
                var set = new List<int>();
                for (int i = 0; i < verts.Length; i++)
                {
                    var w = bw[i];
                    float s = (bones.Contains(w.boneIndex0) ? w.weight0 : 0f) + (bones.Contains(w.boneIndex1) ? w.weight1 : 0f)
                            + (bones.Contains(w.boneIndex2) ? w.weight2 : 0f) + (bones.Contains(w.boneIndex3) ? w.weight3 : 0f);
                    // More than 60% of the vertex's weight must be on the foot set, so shin
                    // vertices blended with the ankle are left out.
                    if (s > .6f) set.Add(i);
                }
                // Fewer than 8 vertices is treated as no foot mesh; a null return makes the whole
                // renderer draw nothing, even if the other foot was fine.
                if (set.Count < 8) return null;

                float minH = float.MaxValue;
                foreach (int s in set) minH = Mathf.Min(minH, Vector3.Dot(verts[s], up));
                // The sole is every foot vertex within 1.5 cm of the lowest one along up.
                var sole = set.FindAll(i => Vector3.Dot(verts[i], up) < minH + SoleBand);

                // Convex hull (monotone chain) of the sole in its own plane.
                var pts = new List<(Vector2 p, int i)>();
                foreach (int s in sole)
                    pts.Add((new Vector2(Vector3.Dot(verts[s], side), Vector3.Dot(verts[s], toeDir)), s));
                pts.Sort((a, b) => a.p.x != b.p.x ? a.p.x.CompareTo(b.p.x) : a.p.y.CompareTo(b.p.y));

                var hull = new List<(Vector2 p, int i)>();
                foreach (var q in pts)
                {
                    while (hull.Count >= 2 && Turn(hull[hull.Count - 2], hull[hull.Count - 1], q) <= 0f) hull.RemoveAt(hull.Count - 1);
                    hull.Add(q);
                }
                // The lower hull ends one past here, so the upper pass never pops below it;
                // pts.Count - 2 skips the last point, which already closes the lower hull.
                int lower = hull.Count + 1;
                for (int i = pts.Count - 2; i >= 0; i--)
                {
                    var q = pts[i];
                    while (hull.Count >= lower && Turn(hull[hull.Count - 2], hull[hull.Count - 1], q) <= 0f) hull.RemoveAt(hull.Count - 1);
                    hull.Add(q);
                }
                // The upper pass ends on the first point again, which would close the loop twice
                // because the LineRenderer already loops.
                if (hull.Count > 1) hull.RemoveAt(hull.Count - 1);
                if (hull.Count < 3) return null;

                // Fixed count so one frame's outline is always the size the LineRenderer is sized to.
                int n = Mathf.Min(MaxPoints, hull.Count);
                var o = new Outline { verts = new Vector3[n], weights = new BoneWeight[n], world = new Vector3[n] };
                // Pad AWAY from the hull centre, within the sole plane, and slightly below it.
                var center = Vector3.zero;
                foreach (var d in hull) center += verts[d.i];
                center /= hull.Count;
                for (int i = 0; i < n; i++)
                {
                    // Samples hull.Count points down to at most 40 evenly by index; e.g. 100 hull
                    // points and n = 40 take indices 0, 2, 5, 7, ... (i * 100 / 40, floored).
                    var k = hull[Mathf.FloorToInt((float)(i * hull.Count) / n)].i;
                    var v = verts[k];
                    var push = Vector3.ProjectOnPlane(v - center, up).normalized;
                    // 3 mm out and 2 mm down, so the line sits just outside and under the sole
                    // instead of z-fighting with it.
                    o.verts[i] = v + push * 0.003f - up * 0.002f;
                    o.weights[i] = bw[k];
                }
                outlines[f] = o;
            }
            return outlines;
        }

        private static float Turn((Vector2 p, int i) o, (Vector2 p, int i) a, (Vector2 p, int i) b)
        {
            return (a.p.x - o.p.x) * (b.p.y - o.p.y) - (a.p.y - o.p.y) * (b.p.x - o.p.x);
        }

        private static Vector3 Skin(SkinnedMeshRenderer r, Matrix4x4[] bp, Vector3 v, BoneWeight b)
        {
            var bones = r.bones;
            // The renderer's own quality wins; Auto falls back to the project's skin weight
            // setting, so the outline is skinned with as many bones as the mesh itself.
            int q = r.quality == SkinQuality.Bone1 ? 1 : r.quality == SkinQuality.Bone2 ? 2 : r.quality == SkinQuality.Bone4 ? 4
                : QualitySettings.skinWeights == SkinWeights.OneBone ? 1 : QualitySettings.skinWeights == SkinWeights.TwoBones ? 2 : 4;
            // Dropped weights are renormalised by sum so the point stays on the posed mesh, e.g.
            // weights 0.6/0.4 at one bone give 0.6/0.6 = 1.
            float w0 = b.weight0, w1 = q > 1 ? b.weight1 : 0f, w2 = q > 2 ? b.weight2 : 0f, w3 = q > 3 ? b.weight3 : 0f;
            float sum = w0 + w1 + w2 + w3;
            // A vertex with no usable weight lands at the world origin rather than dividing by
            // zero.
            if (sum <= 1e-5f) return Vector3.zero;
            var p = Vector3.zero;
            for (int s = 0; s < 4; s++)
            {
                float weight = s == 0 ? w0 : s == 1 ? w1 : s == 2 ? w2 : w3;
                if (weight <= 0f) continue;
                int i = s == 0 ? b.boneIndex0 : s == 1 ? b.boneIndex1 : s == 2 ? b.boneIndex2 : b.boneIndex3;
                if (i < 0 || i >= bones.Length || !bones[i]) continue;
                // Bind pose then bone's world matrix takes the bind-space vertex to world space,
                // matching the GPU skinning of the same bone.
                p += (bones[i].localToWorldMatrix * bp[i]).MultiplyPoint3x4(v) * (weight / sum);
            }
            return p;
        }

        void LateUpdate()
        {
            if (!body) return;
            if (!modelT)
            {
                var ml = body.modelLocator;
                modelT = ml ? ml.modelTransform : null;
                if (!modelT) return;
            }

            if (left == null)
            {
                var mat = LineMaterial();
                if (!mat) return;
                left = Make(mat);
                right = Make(mat);
            }

            // Not drawn while the model is invisible.
            var cm = modelT.GetComponent<CharacterModel>();
            bool hidden = cm && cm.invisibilityCount > 0;
            bool onSurface = OnSurface() && !hidden;
            // Fades in at 6 per second and out at 3, so the glow takes about 0.17 s to appear and
            // 0.33 s to vanish; level stays in [0, 1] and scales every alpha and the light below.
            level = Mathf.MoveTowards(level, onSurface ? 1f : 0f, Time.deltaTime * (onSurface ? 6f : 3f));
            bool draw = level > 0.01f;

            if (draw)
            {
                var active = ActiveRenderer();
                if (active != smr)
                {
                    smr = active;
                    outlines = null;
                    // Build results, including null, are cached per renderer so a failed build is
                    // never retried.
                    if (active && !cache.TryGetValue(active, out outlines))
                        cache[active] = outlines = Build(active);
                }
                // Also covers no renderer found: outlines stays null after a switch.
                if (outlines == null) draw = false;
            }

            // A gentle pulse on the glow.
            float breathe = 0.85f + 0.15f * Mathf.Sin(Time.time * 9f);

            var c = color;
            var bp = draw ? smr.sharedMesh.bindposes : null;
            for (int f = 0; f < 2; f++)
            {
                var foot = f == 0 ? left : right;
                foot.core.enabled = draw;
                foot.halo.enabled = draw;
                foot.light.enabled = draw;
                if (!draw) continue;

                var o = outlines[f];
                var centroid = Vector3.zero;
                for (int i = 0; i < o.verts.Length; i++)
                {
                    o.world[i] = Skin(smr, bp, o.verts[i], o.weights[i]);
                    centroid += o.world[i];
                }
                centroid /= o.verts.Length;

                // Only resized when the outline changes, as positionCount reallocates the line.
                if (foot.core.positionCount != o.world.Length)
                {
                    foot.core.positionCount = foot.halo.positionCount = o.world.Length;
                }
                foot.core.SetPositions(o.world);
                foot.halo.SetPositions(o.world);
                // The core is pushed 45% toward white so it reads brighter than the halo in the
                // same hue.
                var core = Color.Lerp(c, Color.white, 0.45f); core.a = level * breathe;
                foot.core.startColor = foot.core.endColor = core;
                var halo = c; halo.a = 0.45f * level * breathe;
                foot.halo.startColor = foot.halo.endColor = halo;
                // 2 cm below the sole centre so the light reaches the surface it stands on.
                foot.light.transform.position = centroid - modelT.up * 0.02f;
                foot.light.color = c;
                foot.light.intensity = 0.7f * level * breathe;
            }
        }

        private Foot Make(Material mat)
        {
            var f = new Foot { core = Line("NinjaSoleLine", mat, 0.014f), halo = Line("NinjaSoleHalo", mat, 0.045f) };
            var g = new GameObject("NinjaSoleLight");
            // Lines and lights are children of this object, not of the model, so they need
            // destroying here.
            g.transform.SetParent(transform, false);
            f.light = g.AddComponent<Light>();
            f.light.type = LightType.Point;
            f.light.range = 0.45f;
            f.light.shadows = LightShadows.None;
            f.light.enabled = false;
            return f;
        }

        private LineRenderer Line(string name, Material mat, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = 3;
            lr.widthMultiplier = width;
            lr.numCornerVertices = 2;
            lr.numCapVertices = 0;
            lr.textureMode = LineTextureMode.Stretch;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            return lr;
        }

        void OnDestroy()
        {
            foreach (var foot in new[] { left, right })
            {
                if (foot == null) continue;
                if (foot.core) Destroy(foot.core.gameObject);
                if (foot.halo) Destroy(foot.halo.gameObject);
                if (foot.light) Destroy(foot.light.gameObject);
            }
        }
    }
}
