// Stand-in for UnityEngine's animation types (AnimationModule, CoreModule): Animator, AnimationCurve,
// Keyframe, Gradient and its keys. The Animator plays nothing: it keeps its parameters and records the
// states each layer was crossfaded to.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        string[] layers = { "Base Layer" };
        string[] current = new string[1];
        Dictionary<int, bool> bools = new Dictionary<int, bool>();
        Dictionary<int, float> floats = new Dictionary<int, float>();
        public List<(int layer, string state, float fade)> crossFades { get; private set; } = new List<(int, string, float)>();

        // Stand-in helper: the controller's layers, in order (names[0] is layer 0).
        public void SetLayers(params string[] names)
        {
            layers = (string[])names.Clone();
            current = new string[names.Length];
        }
        public int GetLayerIndex(string layerName) => Array.IndexOf(layers, layerName);
        public string GetCurrentStateName(int layer) => layer >= 0 && layer < current.Length ? current[layer] : null;

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer)
        {
            if (layer < 0 || layer >= layers.Length)
            {
                Debug.LogWarning($"Invalid Layer Index '{layer}'");
                return;
            }
            current[layer] = stateName;
            crossFades.Add((layer, stateName, fixedTransitionDuration));
        }

        // FNV-1a: stable across runs, like Unity's hash.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }
        /// <summary>
        /// Any id is stored and read back here, for bools and floats alike; Unity's Animator only
        /// knows parameters defined in its controller and logs a warning for any other.
        /// </summary>
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));

        protected internal override void OnCloned()
        {
            current = (string[])current.Clone();
            bools = new Dictionary<int, bool>(bools);
            floats = new Dictionary<int, float>(floats);
            crossFades = new List<(int, string, float)>(crossFades);
        }
    }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Linear between keys (smoothstep for EaseInOut curves), held at the end values outside them.
    public class AnimationCurve
    {
        Keyframe[] keys_;
        bool smooth;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys
        {
            get => (Keyframe[])keys_.Clone();
            set { keys_ = (Keyframe[])value.Clone(); Array.Sort(keys_, (a, b) => a.time.CompareTo(b.time)); }
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd)) { smooth = true };

        public float Evaluate(float time)
        {
            if (keys_.Length == 0) return 0f;
            int i = Segment(keys_.Length, k => keys_[k].time, time, out float f);
            if (f <= 0f) return keys_[i].value;
            if (smooth) f = f * f * (3f - 2f * f);
            return keys_[i].value + (keys_[i + 1].value - keys_[i].value) * f;
        }

        // The key at or before t among n keys sorted by time, and the fraction of the way to the next
        // key (0 before the first key and after the last).
        internal static int Segment(int n, Func<int, float> timeOf, float t, out float f)
        {
            f = 0f;
            if (t <= timeOf(0)) return 0;
            for (int i = 1; i < n; i++)
                if (t < timeOf(i))
                {
                    f = (t - timeOf(i - 1)) / (timeOf(i) - timeOf(i - 1));
                    return i - 1;
                }
            return n - 1;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Colour and alpha keys are interpolated separately; a gradient starts as opaque white.
    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])colors.Clone();
            // Unity allows at most eight colour keys and eight alpha keys per gradient; these
            // setters keep any number.
            set { colors = (GradientColorKey[])value.Clone(); Array.Sort(colors, (a, b) => a.time.CompareTo(b.time)); }
        }
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])alphas.Clone();
            set { alphas = (GradientAlphaKey[])value.Clone(); Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            var c = Color.white;
            float a = 1f;
            if (colors.Length > 0)
            {
                int i = AnimationCurve.Segment(colors.Length, k => colors[k].time, time, out float f);
                c = f > 0f ? Color.Lerp(colors[i].color, colors[i + 1].color, f) : colors[i].color;
            }
            if (alphas.Length > 0)
            {
                int i = AnimationCurve.Segment(alphas.Length, k => alphas[k].time, time, out float f);
                a = f > 0f ? Mathf.Lerp(alphas[i].alpha, alphas[i + 1].alpha, f) : alphas[i].alpha;
            }
            return new Color(c.r, c.g, c.b, a);
        }
    }
}
