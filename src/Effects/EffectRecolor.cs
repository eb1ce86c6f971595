using System.Linq;
using UnityEngine;

namespace SurvivorFramework.Effects
{
    /// <summary>
    /// Recolours a VANILLA effect for a kit: builds a colour-ramp texture from a graded
    /// palette (dark fringe -> vivid body -> bright core) and applies it to every renderer
    /// under a prefab. Every material the effect uses is cloned first, so vanilla's own
    /// assets are never touched. The built-in combat effects all sample a remap ramp, so
    /// pointing them at one of these reskins them outright; direction, motion and timing
    /// are untouched.
    /// </summary>
    public static class EffectRecolor
    {
        /// <summary>
        /// Graded ramp. The rim is banded rather than a single dark colour: each stop is a
        /// visible layer along the effect's gradient, which gives a layered ink/watercolour
        /// depth instead of a flat edge.
        /// </summary>
        public static Texture2D MakeRamp(Color dark, Color main, Color highlight, string name = "CustomRamp")
        {
            // Eight rows of the same colour, so a sampler that reads the texture's V coordinate
            // gets the same value on every row.
            Texture2D ramp = new Texture2D(256, 8, TextureFormat.RGBA32, false);
            ramp.wrapMode = TextureWrapMode.Clamp;
            ramp.name = name;

            (float pos, Color col)[] stops =
            {
                (0.00f, new Color(0, 0, 0, 0)),
                (0.30f, dark),
                (0.60f, main),
                (1.00f, highlight)
            };
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                // The default is the last stop; the loop always matches before x reaches 255,
                // because the last stop sits at 1.
                Color c = stops[stops.Length - 1].col;
                for (int i = 0; i < stops.Length - 1; i++)
                {
                    if (t <= stops[i + 1].pos)
                    {
                        // Linear between the two stops around t. For example, x = 204 gives t =
                        // 0.8, which is halfway from main to highlight.
                        c = Color.Lerp(stops[i].col, stops[i + 1].col,
                            (t - stops[i].pos) / (stops[i + 1].pos - stops[i].pos));
                        break;
                    }
                }
                for (int y = 0; y < 8; y++) ramp.SetPixel(x, y, c);
            }
            // Apply uploads the SetPixel writes to the GPU; without it the texture samples as
            // blank.
            ramp.Apply();
            return ramp;
        }

        /// <summary>
        /// Recolours everything under <paramref name="go"/>. The primary colour goes through
        /// the ramp's mapping; the second colour is applied flat as a tint (the vanilla
        /// shaders' tint/emission), which is how a kit picks WHICH parts read as the primary
        /// and which as the accent. A kit that wants two wholly different colours alongside
        /// the gradient can pass a ramp that bakes it in instead.
        /// </summary>
        public static void Tint(GameObject go, Color a, Color b, Texture2D ramp)
        {
            if (!go) return;

            // The particle COLOUR is what the additive shaders actually multiply the sprite by, so it has to
            // go too - recolouring only the material leaves vanilla's own blue/red/orange riding the new art.
            // Primary and accent alternate across the particle systems.
            int slot = 0;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                // Alternates by the order GetComponentsInChildren returns, inactive children
                // included: the first system gets a, the second b, and so on.
                Color key = slot++ % 2 == 0 ? a : b;

                ParticleSystem.MinMaxGradient g = m.startColor;
                // keep the particle's own transparency - a constant full tint would make every one OPAQUE, and an
                // additive blend cannot darken a solid -> one uniform square per layer instead of a soft fade
                float alpha = g.mode == ParticleSystemGradientMode.Color ? g.color.a : 1f;
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(key.r, key.g, key.b, alpha));

                // a gradient-driven colour carries vanilla's own hues through, so it goes too
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                // Only systems that already fade over their lifetime are changed; disabled modules
                // are left off.
                if (col.enabled)
                {
                    // replaced by a plain white band that holds full alpha and then fades out, so the start
                    // colour alone decides the hue while particles still fade away at the end of their life
                    Gradient band = new Gradient();
                    band.SetKeys(new GradientColorKey[]
                        {
                            // pure white, not the key colour - the start colour already carries the key
                            new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(Color.white, 1f)
                        },
                        new GradientAlphaKey[]
                        {
                            new GradientAlphaKey(1f, 0f),
                            new GradientAlphaKey(1f, 0.6f),
                            new GradientAlphaKey(0f, 1f)
                        });
                    col.color = new ParticleSystem.MinMaxGradient(band);
                }
            }

            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    // The material is cloned before changing it, so the shared asset other
                    // instances use is not modified.
                    Material m = new Material(mats[i]);
                    if (ramp && m.HasProperty("_RemapTex")) m.SetTexture("_RemapTex", ramp);
                    // each colour is pulled most of the way to its key, NOT fully, so the
                    // material keeps some of its own character
                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.Lerp(m.GetColor("_TintColor"), a, 0.85f));
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), a, 0.6f));
                    if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", b);
                    mats[i] = m;
                }
                // The array has to be assigned back; changing the copy from sharedMaterials alone
                // changes nothing on the renderer.
                r.sharedMaterials = mats;
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = a;
        }
    }
}
