using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace SurvivorFramework.Ninja
{
    public static class NinjaSpeedLines
    {
        private static GameObject holder;

        public static GameObject Build(Material dotSource, string name, float lengthMult = 1f, string sound = "Play_commando_shift")
        {
            if (!dotSource)
                return null;

            if (!holder)
            {
                // One shared inactive holder parents every built template, so the templates never
                // run in the scene and survive scene loads.
                holder = new GameObject("SurvivorFrameworkLines");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }

            Material m = SolidDark(dotSource);
            GameObject go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);

            EffectComponent ec = go.AddComponent<EffectComponent>();
            ec.applyScale = false;
            ec.soundName = sound;

            VFXAttributes v = go.AddComponent<VFXAttributes>();
            v.vfxPriority = VFXAttributes.VFXPriority.Always;
            v.vfxIntensity = VFXAttributes.VFXIntensity.Low;

            // This one-second timer bounds the effect: the longest slash lifetime is 0.25 * 1.2 *
            // 1.1, about 0.33 s.
            go.AddComponent<DestroyOnTimer>().duration = 1f;

            // lengthMult is clamped to 0..1 here, so lifetimes scale between 0.6 and 1.0.
            // lengthMult 2 gives the same lifetimes as 1, yet the stretch below still doubles.
            float life = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(lengthMult));

            // the snapping bolts: short dashes at the front of the pool
            ParticleSystem lines = PS(go.transform, "Lines", m, 120);
            ParticleSystem.MainModule lm = lines.main;
            lm.loop = false;
            lm.duration = 0.05f;
            lm.startLifetime = new ParticleSystem.MinMaxCurve(0.12f * life, 0.22f * life);
            lm.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.10f);
            lm.startSpeed = 0.10f;                   // the bolt head dashes a short way ahead
            lm.startColor = new ParticleSystem.MinMaxGradient(new Color(0f, 0f, 0f), new Color(0.04f, 0.04f, 0.05f));

            // bolts spawn across the whole pool
            ParticleSystem.ShapeModule ls = lines.shape;
            ls.enabled = true;
            ls.shapeType = ParticleSystemShapeType.Box;
            ls.scale = new Vector3(0.6f, 0.7f, 1f);

            ParticleSystem.ColorOverLifetimeModule lc = lines.colorOverLifetime;
            lc.enabled = true;
            lc.color = Fade(1f, 0.02f, 0.30f);

            ParticleSystem.SizeOverLifetimeModule lsize = lines.sizeOverLifetime;
            lsize.enabled = true;
            lsize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.35f));

            ParticleSystemRenderer lr = lines.GetComponent<ParticleSystemRenderer>();
            lr.renderMode = ParticleSystemRenderMode.Stretch;
            // Velocity scale 0 makes the stretch come only from lengthScale, which Anim rescales
            // by distance.
            lr.velocityScale = 0f;
            lr.lengthScale = 12f * lengthMult;
            Burst(lines, 48);

            // the cut line that sweeps along it
            ParticleSystem slashes = PS(go.transform, "Slashes", m, 20);
            ParticleSystem.MainModule sm = slashes.main;
            sm.loop = false;
            sm.duration = 0.05f;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.15f * life, 0.25f * life);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.16f);
            sm.startSpeed = 0.10f;
            sm.startColor = new ParticleSystem.MinMaxGradient(Color.black);

            ParticleSystem.ShapeModule ss = slashes.shape;
            ss.enabled = true;
            ss.shapeType = ParticleSystemShapeType.Box;
            ss.scale = new Vector3(0.4f, 0.5f, 1f);

            ParticleSystem.ColorOverLifetimeModule sc = slashes.colorOverLifetime;
            sc.enabled = true;
            sc.color = Fade(1f, 0.02f, 0.30f);

            ParticleSystem.SizeOverLifetimeModule ssz = slashes.sizeOverLifetime;
            ssz.enabled = true;
            ssz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.20f));

            ParticleSystemRenderer sr = slashes.GetComponent<ParticleSystemRenderer>();
            sr.renderMode = ParticleSystemRenderMode.Stretch;
            sr.velocityScale = 0f;
            sr.lengthScale = 8f * lengthMult;
            Burst(slashes, 8);

            go.AddComponent<Anim>();
            return go;
        }

        // spawns an effect whose internal axis runs start -> origin, however far apart they are
        public static void Spawn(GameObject effect, Vector3 from, Vector3 to, bool transmit)
        {
            if (!effect)
                return;

            Vector3 d = to - from;
            // The origin is the destination and the start is the departure point. Anim reads both
            // to place the pool at the midpoint.
            EffectManager.SpawnEffect(effect, new EffectData
            {
                origin = to,
                start = from,
                rotation = Util.QuaternionSafeLookRotation(d.sqrMagnitude > 0.0001f ? d : Vector3.forward),
            }, transmit);
        }

        // a solid colour dot for the whole pool: glow's source overbrightens it white
        // and shimmers it, and the bolt stretching fights its edge softness.
        private static Material SolidDark(Material src)
        {
            Texture2D dot = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "texNinjaSolidDot",
            };

            Color[] px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f) / 32f * 2f - 1f;
                    float dy = (y + 0.5f) / 32f * 2f - 1f;
                    // Alpha is 1 out to 55% of the radius, then falls linearly to 0 at the edge.
                    // This gives a mostly solid dot with a short soft rim.
                    float a = Mathf.Clamp01((1f - Mathf.Sqrt(dx * dx + dy * dy)) / 0.45f);
                    px[y * 32 + x] = new Color(1f, 1f, 1f, a);
                }
            }
            dot.SetPixels(px);
            // makeNoLongerReadable frees the CPU copy. The pixels cannot be changed after this
            // call.
            dot.Apply(false, true);

            Material m = new Material(src) { name = "matNinjaSolidDark", mainTexture = dot };

            // hold the material at full strength: intensity sliders, the warm grade, and
            // the glow option's pulse all scale the printed colour
            foreach ((string prop, float value) in new[]
            {
                ("_Alpha", 1f), ("_AlphaMul", 1f), ("_LumAlpha", 0f), ("_Mono", 0f),
                ("_Intensity", 1f), ("_Bright", 1f),
            })
            {
                if (m.HasProperty(prop))
                    m.SetFloat(prop, value);
            }
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", Color.white);

            // Queue 3100 draws after the default transparent queue of 3000.
            m.renderQueue = 3100;
            return m;
        }

        private static ParticleSystem PS(Transform parent, string name, Material mat, int max)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopping and clearing before setup keeps playOnAwake from emitting with the default
            // settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.playOnAwake = true;
            m.maxParticles = max;
            m.startSpeed = 0f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;

            ParticleSystem.EmissionModule em = ps.emission;
            // Output comes only from bursts or manual Emit calls, never from a continuous rate.
            em.rateOverTime = 0f;

            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = false;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        private static Gradient Fade(float peak, float inAt, float outFrom)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(peak, inAt),
                    new GradientAlphaKey(peak * 0.7f, outFrom),
                    new GradientAlphaKey(0f, 1f),
                });
            return g;
        }

        private static void Burst(ParticleSystem ps, int n)
        {
            // The count is cast to short, so values above 32767 wrap.
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)n) });
        }

        public class Anim : MonoBehaviour
        {
            private readonly Dictionary<ParticleSystemRenderer, float> baseLength = new Dictionary<ParticleSystemRenderer, float>();
            private readonly Dictionary<ParticleSystem, int> burstCount = new Dictionary<ParticleSystem, int>();

            private bool ready;

            // poolable effects reset the whole object when the game hands them back out
            private void OnEnable()
            {
                // Clearing the flag makes a reused instance re-aim and re-emit on its next frame,
                // since Update runs the setup only once per enable.
                ready = false;
            }

            private void Update()
            {
                if (ready)
                    return;

                // the axis start -> origin, whatever direction the caller spawned it along
                ready = true;
                EffectComponent ec = GetComponent<EffectComponent>();
                Vector3 origin = transform.position;
                Vector3 start = ec && ec.effectData != null ? ec.effectData.start : origin;
                Vector3 delta = origin - start;
                float dist = delta.magnitude;
                // A non-identity rotation from the effect data takes priority. Without one, the
                // start to origin delta gives the direction, and a gap under 0.1 falls back to the
                // current forward.
                Vector3 dir = ec && ec.effectData != null && ec.effectData.rotation != Quaternion.identity
                    ? ec.effectData.rotation * Vector3.forward
                    : (dist > 0.1f ? delta / dist : transform.forward);

                // the whole pool lives at the midpoint
                transform.position = dist > 0.1f ? (start + origin) * 0.5f : origin;
                // Near-vertical directions swap the up hint to forward, so LookRotation never gets
                // an up vector parallel to its direction.
                transform.rotation = Quaternion.LookRotation(dir,
                    Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up);

                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                    // Base lengths are cached on first sight only, so the next run scales from the
                    // authored length and not from the value set last time.
                    if (!baseLength.ContainsKey(r))
                        baseLength[r] = r.lengthScale;

                    // the streaks read as bolts, not a wall: the trail trims with the gap, but
                    // the long dashes are held at a fixed proportion to it, so close in all
                    // you see is the satisfying part of the line rather than a mass of bolts
                    float storedSize = ps.main.startSize.constantMax;
                    // Length scales with the gap and is clamped to a quarter at least: at dist 3 a
                    // base of 12 becomes 12 * 0.5 = 6, and at dist 12 it stays at 12.
                    float len = baseLength[r] * Mathf.Clamp(dist / 6f, 0.25f, 1f);
                    r.lengthScale = len;
                    float half = storedSize * len;

                    ParticleSystem.ShapeModule shape = ps.shape;
                    Vector3 s = shape.scale;
                    // Depth is the gap minus a stretched half-length at each end, so streaks stay
                    // inside the span, with a floor of 0.05 for short gaps. Each Update after a
                    // re-enable runs this again on the current shape depth.
                    shape.scale = new Vector3(s.x, s.y, Mathf.Max(0.05f, dist - 2f * half));

                    // the depth opens out from where the player stood, so every burst reads the
                    // same however wide the gap is: the front of the field does not move
                    ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
                    v.enabled = true;
                    v.space = ParticleSystemSimulationSpace.Local;
                    v.x = new ParticleSystem.MinMaxCurve(0f);
                    v.y = new ParticleSystem.MinMaxCurve(0f);
                    v.z = new ParticleSystem.MinMaxCurve(0.05f, 0.08f);

                    // a burst is ONE firing: emission runs flat out for the whole life, and a
                    // looping system that emits into its spawn window back-fills every elapsed
                    // instant, so at width the spawn window has many times the travel in it and
                    // each slot becomes a dash. Spawning once, then stopping, leaves the whole
                    // window for that single emit to fill and the slots packed.
                    ParticleSystem.EmissionModule em = ps.emission;
                    if (!burstCount.ContainsKey(ps))
                        burstCount[ps] = em.burstCount > 0 ? (int)em.GetBurst(0).count.constant : 20;

                    // Emission is turned off before Play so the authored burst does not fire on
                    // top of the manual Emit and double the count.
                    em.enabled = false;
                    ps.Clear(true);
                    ps.Play(true);

                    int n = burstCount[ps];
                    ps.Emit(n);

                    ParticleSystem.Particle[] buf = new ParticleSystem.Particle[n];
                    // GetParticles may return fewer than n if maxParticles caps the emit. Only
                    // that many are rewritten.
                    int count = ps.GetParticles(buf);
                    float lo = ps.main.startLifetime.constantMin;
                    float hi = ps.main.startLifetime.constantMax;
                    for (int i = 0; i < count; i++)
                    {
                        // the opening ripples out from the start: the near end is short-lived
                        float t = dist > 0.1f ? Mathf.Clamp01(Vector3.Dot(buf[i].position - start, dir) / dist) : 1f;
                        // Near-end particles live about 0.45 of the shortest lifetime and far-end
                        // ones up to 1.2 of the longest, jittered by -15% to +10%. The fade
                        // therefore moves from the start towards the end.
                        float life = Mathf.Lerp(lo * 0.45f, hi * 1.2f, t) * Random.Range(0.85f, 1.10f);
                        buf[i].startLifetime = life;
                        buf[i].remainingLifetime = life;
                    }
                    ps.SetParticles(buf, count);
                }
            }
        }
    }
}
