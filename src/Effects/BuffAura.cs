/*
 * Register stores one flame-aura definition per buff. On its first successful call it also
 * subscribes to body start, so every body that starts afterwards gets a single BuffAura component.
 * Each frame the component picks the first registered definition whose buff the body has and eases
 * a 0–1 level toward full or off. That level scales every particle emission rate and the lamp. The
 * particle rig is built lazily under one root object the first time the level rises with a
 * definition in hand; after that it is only moved to the feet, dragged by the body's smoothed
 * movement and driven through the level. Emission falls to zero rather than stopping, so particles
 * already alive finish their lives as the fade-out.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RoR2;

namespace SurvivorFramework.Effects
{
    /// <summary>
    /// Turns a buff into a flame aura on the body that carries it. Custom colours and materials, with a smooth
    /// fade-in/out around the buff's lifetime. Turns off while invisible or dead, or while another chakra aura
    /// component on the body is showing.
    ///
    ///   BuffAura.Register("Name", YourBuff, flameMaterial, glowMaterial,
    ///       bodySheetMaterialOrNull, lightColor, midColor, deepColor, lampColor);
    ///
    /// Passing null for the body sheet skips the full-body sheet.
    /// </summary>
    public class BuffAura : MonoBehaviour
    {
        /// <summary>
        /// One registered aura: the buff that switches it on, its particle materials (body may be
        /// null), light and mid for the start colour range, deep as the colour flames fade toward,
        /// and lamp for the point light.
        /// </summary>
        public class Def
        {
            public string name;
            public BuffDef buff;
            public Material flame, glow, body;
            public Color light, mid, deep, lamp;
        }

        /// <summary>
        /// Shared by every BuffAura instance; registration order is priority order, since ActiveDef
        /// returns the first match.
        /// </summary>
        static readonly List<Def> defs = new List<Def>();
        /// <summary>
        /// Set once so the body-start hook is subscribed a single time, however many defs are
        /// registered.
        /// </summary>
        static bool hooked;

        public static void Register(string name, BuffDef buff, Material flame, Material glow, Material bodySheet,
            Color light, Color mid, Color deep, Color lamp)
        {
            // Unity's overloaded bool test, so destroyed objects count as missing too; the body
            // sheet is not checked because null means skip it.
            if (!buff || !flame || !glow)
            {
                Debug.LogWarning("[SurvivorFramework] BuffAura '" + name + "': missing buff or materials, not registered");
                return;
            }
            defs.Add(new Def
            {
                name = name, buff = buff, flame = flame, glow = glow, body = bodySheet,
                light = light, mid = mid, deep = deep, lamp = lamp
            });
            // Reached only after a def was accepted, since a rejected Register returns above, so
            // the hook never exists without at least one def.
            if (hooked) return;
            hooked = true;
            // Only bodies that start after this point get the component; the GetComponent check
            // keeps a body from getting a second one.
            CharacterBody.onBodyStartGlobal += b =>
            {
                if (b && !b.GetComponent<BuffAura>()) b.gameObject.AddComponent<BuffAura>();
            };
        }

        /// <summary>
        /// Returns the first def, in registration order, whose buff the body currently has, or null
        /// when none matches or Start found no body.
        /// </summary>
        Def ActiveDef()
        {
            if (!body) return null;
            foreach (Def d in defs)
                if (d.buff && body.HasBuff(d.buff)) return d;
            return null;
        }

        /// <summary>
        /// The def last seen active. It is not cleared when the buff falls off, so the rig can
        /// still be built from its materials and keeps fading out.
        /// </summary>
        Def current;
        Behaviour ninjaAura;
        /// <summary>
        /// Reflected Showing property of the other aura component; ninjaLooked makes the component
        /// search happen once per BuffAura.
        /// </summary>
        System.Reflection.PropertyInfo showingProp;
        bool ninjaLooked;

        CharacterBody body;
        CharacterModel model;
        GameObject root;
        ParticleSystem flames, baseFlames, aura, glow, ground;
        /// <summary>
        /// Base emission rates per second at full level, set in Build and multiplied by level in
        /// Update.
        /// </summary>
        float flamesRate, baseFlamesRate, auraRate, glowRate, groundRate;
        /// <summary>
        /// Fade level from 0 (off) to 1 (full).
        /// </summary>
        float level;
        Light lamp;

        /// <summary>
        /// The search runs on the first call only, so a matching component added to the body later
        /// is not seen. Any failure to read Showing, including a non-bool value, counts as not
        /// showing.
        /// </summary>
        bool NinjaAuraShowing()
        {
            if (!ninjaLooked)
            {
                ninjaLooked = true;
                foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
                    if (mb && (mb.GetType().Name == "NinjaChakraAura" || mb.GetType().Name == "NarutoChakraAura"))
                    { ninjaAura = mb; showingProp = mb.GetType().GetProperty("Showing"); break; }
            }
            if (!ninjaAura || showingProp == null) return false;
            try { return (bool)showingProp.GetValue(ninjaAura); } catch { return false; }
        }

        void Start()
        {
            body = GetComponent<CharacterBody>();
            ModelLocator ml = GetComponent<ModelLocator>();
            model = ml && ml.modelTransform ? ml.modelTransform.GetComponent<CharacterModel>() : null;
            CapsuleCollider col = GetComponent<CapsuleCollider>();
            // Height in world units from the capsule and the object's vertical scale, floored at
            // 1; without a capsule the 1.8 default stays. A 1-unit capsule on a body scaled by 2.4
            // gives 2.4.
            if (col) height = Mathf.Max(1f, col.height * transform.lossyScale.y);
        }

        void OnDestroy()
        {
            // The root is parented to this object, so it would go with the GameObject anyway; this
            // also removes it when only the component is destroyed.
            if (root) Destroy(root);
        }

        void Update()
        {
            if (!body) return;
            Def d = ActiveDef();
            // Only a found def replaces current, so during fade-out the previous one is still the
            // build source.
            if (d != null) current = d;

            // Invisible, dead or missing health, or the other aura showing, all force the target
            // to zero even while the buff is present.
            bool off = (model && model.invisibilityCount > 0)
                       || (!body.healthComponent || !body.healthComponent.alive)
                       || NinjaAuraShowing();

            // FULL FLAMES while the buff is in play, a smooth burnout once it falls off,
            // and they light up again the instant it is reapplied.
            bool wanted = d != null && !off;
            // Rises at 3.5 per second and falls at 2.5, so full from zero takes about 0.29 s and
            // burnout from full about 0.4 s; a reapply mid-fade climbs from wherever level is.
            level = Mathf.MoveTowards(level, wanted ? 1f : 0f, Time.deltaTime * (wanted ? 3.5f : 2.5f));

            if (!root)
            {
                // Nothing is built while the level is zero or no usable def has been seen, so
                // bodies that never get a buff create no objects.
                if (level <= 0f || current == null || !current.flame) return;
                // Runs only while root is missing, so the rig is made once and afterwards only its
                // rates change.
                Build();
            }
            // Alignment and drag run every frame once built, even at level zero, so the rig is
            // already in place when the level climbs.
            Align();
            Drag();

            // Flicker factor for the lamp only: the sine term swings 0.70–1.00 and the Perlin term
            // adds about ±0.05, so f stays roughly between 0.65 and 1.05.
            float f = 0.85f + 0.15f * Mathf.Sin(Time.time * 7f) + 0.1f * (Mathf.PerlinNoise(Time.time * 6f, 0.3f) - 0.5f);
            // Emission is scaled, not stopped, so at level 0 new particles cease and live ones die
            // out on their own lifetimes; at level 0.5 the flames emit 65 per second.
            Rate(flames, flamesRate * level);
            Rate(baseFlames, baseFlamesRate * level);
            Rate(aura, auraRate * level);
            Rate(glow, glowRate * level);
            Rate(ground, groundRate * level);
            if (lamp)
            {
                // At full level with f at its 0.85 centre this gives 1.87.
                lamp.intensity = 2.2f * level * f;
                // The light is switched off near zero rather than left at a negligible intensity.
                lamp.enabled = level > 0.01f;
            }
        }

        // ---------------- movement -> drag ----------------
        Vector3 lastPos, vel;
        /// <summary>
        /// False until the first Drag, so the first frame measures no speed instead of a jump from
        /// the origin.
        /// </summary>
        bool hasLast;

        void Drag()
        {
            // Only the full-body flames are dragged.
            if (!flames) return;
            // Floor on the frame time so the division below is never by zero.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            Vector3 p = transform.position;
            Vector3 raw = hasLast ? (p - lastPos) / dt : Vector3.zero;
            lastPos = p;
            hasLast = true;
            // A squared speed over 2500 is more than 50 units per second; it is treated as a
            // teleport and ignored rather than flinging the flames.
            if (raw.sqrMagnitude > 2500f) raw = Vector3.zero;
            // Frame-rate independent smoothing: at 60 fps dt is about 0.0167, giving a factor of
            // about 0.15, and the smoothed velocity closes about 95% of the gap within 0.3 s.
            vel = Vector3.Lerp(vel, raw, 1f - Mathf.Exp(-10f * dt));

            ParticleSystem.ForceOverLifetimeModule f = flames.forceOverLifetime;
            f.enabled = true;
            // World space, OPPOSITE to travel: sprint right and the fire drags behind to the left.
            f.space = ParticleSystemSimulationSpace.World;
            // Running at 8 units per second along +x gives a constant force of -2.4 on x; the
            // vertical factor is halved so jumps and falls stretch the flames less.
            f.x = new ParticleSystem.MinMaxCurve(-vel.x * 0.30f);
            f.y = new ParticleSystem.MinMaxCurve(-vel.y * 0.15f);
            f.z = new ParticleSystem.MinMaxCurve(-vel.z * 0.30f);
        }

        // ---------------- follow the body ----------------
        void Align()
        {
            // The facing is flattened to the ground plane. If it points straight up or down the
            // projection is near zero and world forward is used, since LookRotation needs a
            // non-zero direction.
            Vector3 f = body.characterDirection ? body.characterDirection.forward : transform.forward;
            Vector3 flat = Vector3.ProjectOnPlane(f, Vector3.up);
            if (flat.sqrMagnitude < 1e-4f) flat = Vector3.forward;
            // Root is placed in world space at the feet each frame, so every child offset is a
            // height above the foot position.
            root.transform.SetPositionAndRotation(body.footPosition, Quaternion.LookRotation(flat.normalized, Vector3.up));
        }

        /// <summary>
        /// Null-tolerant so the optional aura system can be passed when it was never built.
        /// </summary>
        static void Rate(ParticleSystem ps, float r)
        {
            if (!ps) return;
            ParticleSystem.EmissionModule e = ps.emission;
            // NewPS sets a constant rate, so this multiplier becomes the rate per second.
            e.rateOverTimeMultiplier = r;
        }

        // ---------------- build ----------------
        float height = 1.8f;

        /// <summary>
        /// Makes a child of root holding a stopped, empty, looping system that emits nothing until
        /// Update sets its rate; the caller configures it and Build plays them all together.
        /// </summary>
        ParticleSystem NewPS(string name, Material mat, Vector3 localPos, int max)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = localPos;
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which the lookup below
            // relies on.
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right away, as a newly added system can begin playing before it
            // is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            // Local simulation keeps live particles with the root as the body moves; the flames'
            // world-space force supplies the trailing.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.maxParticles = max;
            m.startSpeed = 0f;
            // Local scaling ignores parent scale, so the body's own scale does not enlarge
            // particles a second time on top of s.
            m.scalingMode = ParticleSystemScalingMode.Local;
            ParticleSystem.EmissionModule e = ps.emission;
            e.enabled = true;
            e.rateOverTime = 0f;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            // sharedMaterial points at the registered material itself, so every aura built from
            // the same def shares it.
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Colour runs from a to b over life. Alpha fades in from 0 to peak at inAt, eases to 70%
        /// of peak by outFrom, then reaches 0. For the flames that is 0.38 at 12% of life, 0.266 at
        /// 55%, and 0 at death.
        /// </summary>
        static Gradient Fade(Color a, Color b, float peak, float inAt, float outFrom)
        {
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, inAt), new GradientAlphaKey(peak * 0.7f, outFrom), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // Steps a particle through the sheet frames over its life, so each
        // one flickers like a flame and never sits as a static blob
        static void Flicker(ParticleSystem ps, int cycles)
        {
            ParticleSystem.TextureSheetAnimationModule t = ps.textureSheetAnimation;
            t.enabled = true;
            t.numTilesX = 4;
            t.numTilesY = 1;
            t.animation = ParticleSystemAnimationType.WholeSheet;
            // Random start frame across all four tiles, so neighbouring particles are out of step.
            t.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);
            t.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            // With 3 cycles a 0.6 s flame plays the 4 tiles three times, changing frame every 0.05
            // s.
            t.cycleCount = cycles;
        }

        void Build()
        {
            // A 3.6-unit body gets s = 2, doubling radii, sizes, speeds and noise; shape length
            // and the sheet and glow sizes use height directly.
            float s = height / 1.8f;        // scale everything to the body's own size
            root = new GameObject("BuffAura_" + current.name);
            root.transform.SetParent(transform, false);

            // ---------------- FULL FLAMES: leaping flames over the whole body ----------------
            flames = NewPS("Flames", current.flame, Vector3.zero, 420);
            // At 130 per second and up to 0.75 s of life about 98 flames are alive, well under the
            // 420 cap.
            flamesRate = 130f;
            {
                ParticleSystem.MainModule m = flames.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.30f, 0.75f);
                m.startSize3D = true;
                m.startSizeX = new ParticleSystem.MinMaxCurve(0.82f * s, 1.30f * s);
                m.startSizeY = new ParticleSystem.MinMaxCurve(1.00f * s, 1.70f * s);
                m.startSizeZ = 1f;
                m.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                m.startColor = new ParticleSystem.MinMaxGradient(current.light, current.mid);

                ParticleSystem.ShapeModule sh = flames.shape;
                sh.enabled = true;
                // A cone with zero angle is a cylinder. Rotated -90 about X it stands upright from
                // the feet, so flames spawn through the lower three quarters of the body.
                sh.shapeType = ParticleSystemShapeType.ConeVolume;
                sh.angle = 0f;
                sh.radius = 0.32f * s;
                sh.radiusThickness = 1f;
                sh.length = height * 0.75f;
                sh.rotation = new Vector3(-90f, 0f, 0f);

                ParticleSystem.VelocityOverLifetimeModule v = flames.velocityOverLifetime;
                v.enabled = true;
                v.space = ParticleSystemSimulationSpace.Local;
                v.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                v.y = new ParticleSystem.MinMaxCurve(1.10f * s, 2.20f * s);
                v.z = new ParticleSystem.MinMaxCurve(0f, 0f);
                // Orbit around the local vertical makes the column swirl as it rises.
                v.orbitalY = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);

                ParticleSystem.NoiseModule nz = flames.noise;
                nz.enabled = true;
                nz.separateAxes = true;
                nz.strengthX = 0.20f * s; nz.strengthY = 0.55f * s; nz.strengthZ = 0.20f * s;
                nz.frequency = 2.6f;
                nz.scrollSpeed = 2.8f;
                nz.octaveCount = 2;
                nz.damping = true;

                ParticleSystem.RotationOverLifetimeModule ro = flames.rotationOverLifetime;
                ro.enabled = true;
                ro.z = new ParticleSystem.MinMaxCurve(-1.3f, 1.3f);

                ParticleSystem.ColorOverLifetimeModule c = flames.colorOverLifetime;
                c.enabled = true;
                // Colour over life multiplies the start colour, so each flame begins between light
                // and mid and darkens toward deep as it fades.
                c.color = Fade(Color.white, current.deep, 0.38f, 0.12f, 0.55f);

                ParticleSystem.SizeOverLifetimeModule so = flames.sizeOverLifetime;
                so.enabled = true;
                so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.5f), new Keyframe(0.18f, 1f), new Keyframe(0.42f, 0.82f),
                    new Keyframe(0.66f, 1.06f), new Keyframe(1f, 0.55f)));
                Flicker(flames, 3);
                // Vertical billboards face the camera but stay upright, so tall flames don't tip
                // when seen from above.
                flames.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            }

            // ---------------- BASE FLAMES: low fire hugging the feet ----------------
            baseFlames = NewPS("BaseFlames", current.flame, Vector3.zero, 160);
            baseFlamesRate = 55f;
            {
                ParticleSystem.MainModule m = baseFlames.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.50f);
                m.startSize3D = true;
                m.startSizeX = new ParticleSystem.MinMaxCurve(0.60f * s, 1.00f * s);
                m.startSizeY = new ParticleSystem.MinMaxCurve(0.55f * s, 0.95f * s);
                m.startSizeZ = 1f;
                m.startRotation = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
                m.startColor = new ParticleSystem.MinMaxGradient(current.light, current.mid);

                ParticleSystem.ShapeModule sh = baseFlames.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Circle;
                sh.radius = 0.6f * s;
                // Emits from the outer 45% of the radius, a ring between about 0.33 and 0.6 of s,
                // and the negative radial speed below pulls each flame inward as it rises.
                sh.radiusThickness = 0.45f;
                sh.rotation = new Vector3(-90f, 0f, 0f);

                ParticleSystem.VelocityOverLifetimeModule v = baseFlames.velocityOverLifetime;
                v.enabled = true;
                v.space = ParticleSystemSimulationSpace.Local;
                v.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                v.y = new ParticleSystem.MinMaxCurve(0.9f * s, 1.7f * s);
                v.z = new ParticleSystem.MinMaxCurve(0f, 0f);
                v.radial = new ParticleSystem.MinMaxCurve(-0.35f * s, -0.15f * s);
                v.orbitalY = new ParticleSystem.MinMaxCurve(0.4f, 1.0f);

                ParticleSystem.NoiseModule nz = baseFlames.noise;
                nz.enabled = true;
                nz.separateAxes = true;
                nz.strengthX = 0.18f * s; nz.strengthY = 0.4f * s; nz.strengthZ = 0.18f * s;
                nz.frequency = 2.8f;
                nz.scrollSpeed = 3f;
                nz.octaveCount = 2;
                nz.damping = true;

                ParticleSystem.RotationOverLifetimeModule ro = baseFlames.rotationOverLifetime;
                ro.enabled = true;
                ro.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);

                ParticleSystem.ColorOverLifetimeModule c = baseFlames.colorOverLifetime;
                c.enabled = true;
                c.color = Fade(Color.white, current.deep, 0.34f, 0.12f, 0.5f);

                ParticleSystem.SizeOverLifetimeModule so = baseFlames.sizeOverLifetime;
                so.enabled = true;
                so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.5f), new Keyframe(0.2f, 1f), new Keyframe(0.6f, 0.9f), new Keyframe(1f, 0.4f)));
                Flicker(baseFlames, 3);
                baseFlames.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            }

            // ---------------- dynamic body aura: full-body colour FLOW (optional) ----------------
            if (current.body)
            {
                // Only built when a body sheet was registered; otherwise aura stays null and Rate
                // and Play skip it.
                aura = NewPS("Aura", current.body, new Vector3(0f, height * 0.56f, 0f), 24);
                auraRate = 12f;
                ParticleSystem.MainModule m = aura.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
                m.startSize3D = true;
                // One large sheet about the body's width and a little taller than it, centred just
                // above mid-height; with the shape disabled each spawns at that point.
                m.startSizeX = new ParticleSystem.MinMaxCurve(height * 0.83f, height * 0.99f);
                m.startSizeY = new ParticleSystem.MinMaxCurve(height * 1.15f, height * 1.32f);
                m.startSizeZ = 1f;
                m.startRotation = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
                m.startColor = new ParticleSystem.MinMaxGradient(current.light, Color.Lerp(current.light, current.mid, 0.5f));

                ParticleSystem.ShapeModule sh = aura.shape;
                sh.enabled = false;

                ParticleSystem.ColorOverLifetimeModule c = aura.colorOverLifetime;
                c.enabled = true;
                c.color = Fade(Color.white, Color.white, 0.28f, 0.25f, 0.6f);

                ParticleSystem.SizeOverLifetimeModule so = aura.sizeOverLifetime;
                so.enabled = true;
                so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.94f, 1f, 1.06f));
                Flicker(aura, 2);
                aura.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            }

            // ---------------- upper glow: light around the head and torso ----------------
            glow = NewPS("Glow", current.glow, new Vector3(0f, height * 0.52f, 0f), 12);
            glowRate = 6f;
            {
                ParticleSystem.MainModule m = glow.main;
                // About 6.6 glows are alive at 6 per second with a 1.1 s life, under the cap of
                // 12.
                m.startLifetime = 1.1f;
                m.startSize3D = true;
                m.startSizeX = new ParticleSystem.MinMaxCurve(height * 0.78f, height * 0.9f);
                m.startSizeY = new ParticleSystem.MinMaxCurve(height * 1.15f, height * 1.25f);
                m.startSizeZ = 1f;
                m.startColor = current.mid;

                ParticleSystem.ShapeModule sh = glow.shape;
                sh.enabled = false;

                ParticleSystem.ColorOverLifetimeModule c = glow.colorOverLifetime;
                c.enabled = true;
                c.color = Fade(Color.white, Color.white, 0.13f, 0.35f, 0.65f);
                glow.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            }

            // ---------------- ground: expanding ring that grounds the effect ----------------
            ground = NewPS("Ground", current.glow, new Vector3(0f, 0.05f, 0f), 8);
            groundRate = 2.5f;
            {
                ParticleSystem.MainModule m = ground.main;
                m.startLifetime = 0.9f;
                m.startSize = height * 0.5f;
                m.startColor = Color.Lerp(current.mid, current.light, 0.3f);

                ParticleSystem.ShapeModule sh = ground.shape;
                sh.enabled = false;

                ParticleSystem.ColorOverLifetimeModule c = ground.colorOverLifetime;
                c.enabled = true;
                c.color = Fade(Color.white, Color.white, 0.22f, 0.2f, 0.5f);

                ParticleSystem.SizeOverLifetimeModule so = ground.sizeOverLifetime;
                so.enabled = true;
                // Horizontal billboards lie flat at the feet and grow from 0.6 to 1.5 of their
                // start size over life, reading as an expanding ring.
                so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.5f));
                ground.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            }

            // aura may be null here; the check keeps the optional sheet out of Play.
            foreach (ParticleSystem ps in new[] { flames, baseFlames, aura, glow, ground })
                if (ps) ps.Play();

            // colour wash: a point light around the body in the aura's lamp colour
            GameObject lgo = new GameObject("Light");
            lgo.transform.SetParent(root.transform, false);
            lgo.transform.localPosition = new Vector3(0f, height * 0.55f, 0f);
            lamp = lgo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = current.lamp;
            // Range scales with body height, 4.32 units for the 1.8 default.
            lamp.range = height * 2.4f;
            // Starts dark; Update sets intensity and enabled from the level each frame.
            lamp.intensity = 0f;
            lamp.shadows = LightShadows.None;
        }
    }
}
