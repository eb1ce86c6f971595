/*
 * Builds and drives a particle-and-light effect parented to a character body. It shows while the
 * body charges, or while an optional passive predicate holds. Update drives everything: it
 * resolves the charge state, eases level, opacity and scale toward their targets, and calls Build
 * once on the first visible frame with materials present. After that it re-tints, aligns the
 * effect, applies alpha and scales emission by level. Build places a root at the capsule's feet
 * holding up to five particle systems and a point light, all sized from the height learned in
 * Start. Palette changes wait behind a dirty flag, and an active curse buff overrides the palette
 * until it ends.
 */
using System;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using SurvivorFramework.Movement;
using UnityEngine;
using UnityEngine.Networking;

namespace SurvivorFramework.Ninja
{
    // One of these per ninja body: a wisp wreathed around the body - flames
    // streaming up from the feet, an aura over the torso, a soft glow, a
    // ground ring and a point light. It leans with the head, trails behind
    // movement and faintly flickers. Built lazily on first sight.
    public class NinjaChakraAura : MonoBehaviour
    {
        // Charge palette; every system is recoloured from these three colours.
        public Color Light = new Color(0.62f, 0.88f, 1f);
        public Color Mid = new Color(0.35f, 0.65f, 1f);
        public Color Deep = new Color(0.18f, 0.45f, 1f);

        /// <summary>
        /// Assigned from outside; Update builds nothing until flameMat and glowMat are both set,
        /// while bodyMat only decides whether the aura system is created at all.
        /// </summary>
        public Material flameMat;
        public Material glowMat;
        public Material bodyMat;
        // Charge state for bodies this client has no authority over, set from
        // the network messages.
        [NonSerialized] public bool remoteCharging;
        // Optional passive override: when no charge is active and this says on,
        // the wisp shows faintly and smaller.
        public Func<bool> passive;
        // The passive's look, as fractions of the full charging wisp:
        // brightness (1 is full) and size scale.
        public static float PassiveOpacity = 0.05f;
        /// <summary>
        /// Applied as the root's localScale, so a passive wisp is 0.42 as wide and deep and 0.88 as
        /// tall as the charging one.
        /// </summary>
        public static Vector3 PassiveScale = new Vector3(0.42f, 0.88f, 0.42f);
        /// <summary>
        /// Cached shader property id that the property block writes to set each particle renderer's
        /// tint and alpha.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Created on the first alpha change and reused afterwards for every renderer.
        /// </summary>
        private MaterialPropertyBlock mpb;
        /// <summary>
        /// shownOpacity starts at -1, so the first built frame always differs by more than the
        /// 0.005 threshold and pushes alpha to the renderers.
        /// </summary>
        private float opacity = 1f, shownOpacity = -1f;
        private Vector3 shownScale = Vector3.one;
        private CharacterBody body;
        private NinjaChakra ctl;
        private CharacterModel model;
        private GameObject root;
        /// <summary>
        /// Any of these stays null until Build, and aura stays null for good when bodyMat is
        /// missing; every user checks before touching them.
        /// </summary>
        private ParticleSystem flames, aura, glow, ground, baseFlames;
        /// <summary>
        /// Base emission rates set in Build; each frame Update multiplies them by level, so a level
        /// of 0.5 halves every stream.
        /// </summary>
        private float flamesRate, baseFlamesRate, auraRate, glowRate, groundRate;
        private Light lamp;
        /// <summary>
        /// level eases between 0 and 1 and gates visibility; height defaults to 1.8 and is replaced
        /// in Start from the capsule.
        /// </summary>
        private float level, height = 1.8f;
        /// <summary>
        /// Last charge value sent over the network; it starts false, so the first true reading is
        /// sent while an initial false sends nothing.
        /// </summary>
        private bool lastSent;
        private static readonly Color CurseLight = new Color(0.86f, 0.62f, 1f);
        private static readonly Color CurseMid = new Color(0.62f, 0.2f, 0.95f);
        private static readonly Color CurseDeep = new Color(0.32f, 0.04f, 0.55f);
        /// <summary>
        /// Shared by all instances; curseLooked stays false until the buff catalog has entries, so
        /// calls made before the catalog loads simply try again later.
        /// </summary>
        private static bool curseLooked;
        private static BuffIndex curseBuff = BuffIndex.None;
        /// <summary>
        /// cursed records which palette is currently applied; tintDirty marks a pending SetColors.
        /// </summary>
        private bool cursed, tintDirty;

        /// <summary>
        /// Null-tolerant lookup: a null or destroyed object yields null instead of reaching
        /// GetComponent.
        /// </summary>
        public static NinjaChakraAura Of(GameObject o)
        {
            return o ? o.GetComponent<NinjaChakraAura>() : null;
        }

        /// <summary>
        /// Searches for the buff by name once; if that yields BuffIndex.None, every later call
        /// returns false without searching again, because curseLooked is already set.
        /// </summary>
        private static bool CurseActive(CharacterBody b)
        {
            if (!curseLooked && BuffCatalog.buffCount > 0)
            {
                curseLooked = true;
                curseBuff = BuffCatalog.FindBuffIndex("OrochimaruCurseMarkActive");
            }
            return curseBuff != BuffIndex.None && b && b.HasBuff(curseBuff);
        }

        // The halo leans toward the head, at most this many degrees off up.
        public float maxLean = 12f;
        /// <summary>
        /// Previous position and smoothed world velocity used by Drag; hasLast keeps the first
        /// frame from measuring velocity against a zero position.
        /// </summary>
        private Vector3 lastPos, vel;
        private bool hasLast;
        /// <summary>
        /// Current up direction of the root, slerped toward its target each frame.
        /// </summary>
        private Vector3 smoothUp = Vector3.up;
        /// <summary>
        /// Bone transforms found lazily through the model's ChildLocator.
        /// </summary>
        private Transform headT, pelvisT;
        private SurfaceWalker walker;
        // How hard the flames lag behind when the body moves
        public static float TipDrag = 0.3f;

        /// <summary>
        /// True only once the root exists; level can rise above 0.01 while materials are missing,
        /// and this still reads false.
        /// </summary>
        public bool Showing => level > 0.01f && root;

        // One place every wisp takes its palette from.
        private void Recolour(Color li, Color mid, Color deep)
        {
            // Start sets a random-between-two-colours start colour; Life rebuilds the
            // colour-over-lifetime gradient from white to the end colour. Both skip absent
            // systems, so calling Recolour before Build or without an aura only touches the light.
            void Start(ParticleSystem ps, Color a, Color b) { if (ps) { ParticleSystem.MainModule m = ps.main; m.startColor = new ParticleSystem.MinMaxGradient(a, b); } }
            void Life(ParticleSystem ps, Color end, float peak, float inAt, float outFrom) { if (ps) { ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime; c.color = Fade(Color.white, end, peak, inAt, outFrom); } }
            Start(flames, li, mid);
            // These envelope values repeat the ones Build uses, so recolouring keeps each flame
            // system's alpha shape unchanged.
            Life(flames, deep, 0.38f, 0.12f, 0.55f);
            Start(baseFlames, li, mid);
            Life(baseFlames, deep, 0.34f, 0.12f, 0.5f);
            // Aura, glow and ground keep the lifetime gradients Build gave them; only their start
            // colours change, with the aura ranging from light to halfway toward mid.
            Start(aura, li, Color.Lerp(li, mid, 0.5f));
            Start(glow, mid, mid);
            // The ground ring takes a single colour 30% of the way from mid toward light.
            Start(ground, Color.Lerp(mid, li, 0.3f), Color.Lerp(mid, li, 0.3f));
            if (lamp) { lamp.color = mid; }
        }

        // Palette change: queued as a dirty flag, applied on the next Update.
        public void SetColors(Color light, Color mid, Color deep)
        {
            // The new colours are not applied here; if the curse palette is showing, they wait
            // until the curse ends, when Update recolours from these fields.
            Light = light; Mid = mid; Deep = deep; tintDirty = true;
        }

        /// <summary>
        /// Runs once and caches components from the same object. Example: a 2 m capsule on a body
        /// scaled 1.5 gives a height of 3, so Build's scale factor is 3/1.8 ≈ 1.67; anything under
        /// 1 clamps to 1.
        /// </summary>
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            ctl = GetComponent<NinjaChakra>();
            ModelLocator loc = GetComponent<ModelLocator>();
            model = (loc && loc.modelTransform) ? loc.modelTransform.GetComponent<CharacterModel>() : null;
            // Learn the hero's height from its capsule: the wisp is authored for
            // an ~1.8m body and scales up around bigger ones.
            CapsuleCollider cap = GetComponent<CapsuleCollider>();
            if (cap) { height = Mathf.Max(1f, cap.height * transform.lossyScale.y); }
        }

        /// <summary>
        /// Destroying the root here also removes the effect when only this component is destroyed
        /// and the body lives on.
        /// </summary>
        private void OnDestroy()
        {
            if (root) { Destroy(root); }
        }

        // The body's authority reads the local controller and broadcasts each
        // change; every other copy uses the synced remote flag.
        private bool Charging()
        {
            // Only a body with effective authority reads isCharging; if the controller or body is
            // missing, the remote flag is used even with authority.
            if (ctl && body && body.hasEffectiveAuthority)
            {
                bool c = ctl.isCharging;
                // Sending only on a change keeps it to one message per transition; lastSent is
                // updated before sending, so a send that is skipped or throws is not retried until
                // the value flips again.
                if (c != lastSent)
                {
                    lastSent = c;
                    Broadcast(c);
                }
                return c;
            }
            return remoteCharging;
        }

        private void Broadcast(bool on)
        {
            // Nothing is sent without a body, a network manager, or any active server or client.
            if (!body || !NetworkManager.singleton || (!NetworkServer.active && !NetworkClient.active)) { return; }
            try
            {
                // A server or host sends the broadcast type to clients, and a pure client sends
                // the message type to the server; both carry the body's netId and the flag.
                if (NetworkServer.active)
                {
                    new NinjaChargeBroadcast(body.netId, on).Send(NetworkDestination.Clients);
                }
                else
                {
                    new NinjaChargeMessage(body.netId, on).Send(NetworkDestination.Server);
                }
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and swallowed, so Update keeps running.
                Debug.LogWarning("[SurvivorFramework] chakra charge sync failed: " + e.Message);
            }
        }

        private void Update()
        {
            // Without a body nothing runs, neither the broadcast nor the build.
            if (!body) { return; }
            // Gone with the body when invisible or dead
            bool hidden = (model && model.invisibilityCount > 0) || (!body.healthComponent || !body.healthComponent.alive);
            // Charging runs before any early return, so changes are sent even while the effect is
            // hidden or not yet built.
            bool ch = Charging();
            bool pass = passive != null && passive();
            // Being hidden forces the target to 0 even while charging.
            float target = hidden ? 0f : (ch || pass ? 1f : 0f);
            // Rises at 3.5 per second and falls at 2.5, so fading in from 0 takes about 0.29 s and
            // fading out from 1 about 0.4 s.
            level = Mathf.MoveTowards(level, target, Time.deltaTime * (target > level ? 3.5f : 2.5f));
            // The passive rests as a faint residue instead of the full wisp;
            // charging brings it back to full.
            float wantOp = (ch || !pass) ? 1f : PassiveOpacity;
            // Going from charge to passive moves opacity from 1 to 0.05 in about 0.32 s. With
            // neither charge nor passive the wanted opacity is 1, so a fading passive brightens
            // again while its level falls.
            opacity = Mathf.MoveTowards(opacity, wantOp, Time.deltaTime * 3f);
            Vector3 wantScale = (ch || !pass) ? Vector3.one : PassiveScale;
            // The scale distance between full and passive is about 0.83, so at 2.5 per second the
            // change takes roughly 0.33 s.
            shownScale = Vector3.MoveTowards(shownScale, wantScale, Time.deltaTime * 2.5f);
            // Built on the first actual sight, once the materials are there.
            if (!root)
            {
                // Build happens on the first frame level is above zero with both required
                // materials set; until then nothing else in Update runs.
                if (level <= 0f || !flameMat || !glowMat) { return; }
                Build();
            }
            if (root)
            {
                // The curse mark swaps in its own palette while active
                bool cs = CurseActive(body);
                // cursed starts false, so a curse already active when the effect is built
                // recolours it on the first built frame.
                if (cs != cursed)
                {
                    cursed = cs;
                    if (cs) { Recolour(CurseLight, CurseMid, CurseDeep); }
                    else { Recolour(Light, Mid, Deep); }
                }
                if (tintDirty)
                {
                    tintDirty = false;
                    if (!cursed) { Recolour(Light, Mid, Deep); }
                }
                Align();
                // The eased scale goes on the root itself after Align has set its pose.
                root.transform.localScale = shownScale;
                // Alpha only when it moves, through a property block on every
                // particle renderer.
                if (Mathf.Abs(opacity - shownOpacity) > 0.005f)
                {
                    shownOpacity = opacity;
                    if (mpb == null) { mpb = new MaterialPropertyBlock(); }
                    // The block sets _Color to white with the current opacity, replacing any
                    // _Color the shared materials carry for these renderers.
                    mpb.SetColor(ColorId, new Color(1f, 1f, 1f, opacity));
                    foreach (ParticleSystemRenderer r in root.GetComponentsInChildren<ParticleSystemRenderer>())
                    {
                        r.SetPropertyBlock(mpb);
                    }
                }
                if (hidden)
                {
                    // Every system is cleared each frame while hidden, so particles vanish at once
                    // instead of burning out while level's rates ease to zero.
                    foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>()) { ps.Clear(); }
                }
                // Ranges about 0.65 to 1.05: the sine adds ±0.15 at about 1.1 Hz and the Perlin
                // term adds up to ±0.05.
                float breathe = 0.85f + 0.15f * Mathf.Sin(Time.time * 7f) + 0.1f * (Mathf.PerlinNoise(Time.time * 6f, 0.3f) - 0.5f);
                Drag();
                // Emission scales linearly with level; at level 0.4 the flames emit 52 per second
                // from their base of 130.
                Rate(flames, flamesRate * level);
                Rate(baseFlames, baseFlamesRate * level);
                Rate(aura, auraRate * level);
                Rate(glow, glowRate * level);
                Rate(ground, groundRate * level);
                if (lamp)
                {
                    // At full level and opacity the light reaches 2.2 times breathe, up to about
                    // 2.3; as a passive residue it gets 0.05 of that.
                    lamp.intensity = 2.2f * level * breathe * opacity;
                    // Disabled below 0.01 so a faded wisp leaves no light on.
                    lamp.enabled = level > 0.01f;
                }
            }
        }

        // Refreshed every frame: when the body moves the flames are pushed
        // against its smoothed velocity, easing out again once it settles.
        private void Drag()
        {
            if (!flames) { return; }
            // The clamp avoids dividing by zero on a zero-length frame.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            Vector3 now = transform.position;
            // The first call has no previous position and reports zero velocity.
            Vector3 raw = hasLast ? (now - lastPos) / dt : Vector3.zero;
            lastPos = now;
            hasLast = true;
            // teleports shouldn't whip the flame around
            if (raw.sqrMagnitude > 2500f) { raw = Vector3.zero; }
            // Exponential smoothing at rate 10 per second, independent of frame rate: at 60 fps
            // each frame moves vel about 15% toward the raw value.
            vel = Vector3.Lerp(vel, raw, 1f - Mathf.Exp(-10f * dt));
            ParticleSystem.ForceOverLifetimeModule f = flames.forceOverLifetime;
            f.enabled = true;
            // World space makes the force oppose world motion whatever the root's orientation.
            f.space = ParticleSystemSimulationSpace.World;
            f.x = new ParticleSystem.MinMaxCurve(-vel.x * TipDrag);
            f.y = new ParticleSystem.MinMaxCurve(-vel.y * TipDrag * 0.5f);
            f.z = new ParticleSystem.MinMaxCurve(-vel.z * TipDrag);
        }

        // The halo leans toward the head (limited by maxLean); smoothed
        // up-vector so it never snaps.
        private void Align()
        {
            // Nothing to align before Build has made the root.
            if (!root) { return; }
            if (!headT || !pelvisT)
            {
                // Bones are searched only while either one is missing; without a ChildLocator or
                // either bone, Align returns and the root keeps its last pose, at first the
                // placement from Build.
                ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
                if (locator)
                {
                    headT = locator.FindChild("Head");
                    pelvisT = locator.FindChild("Pelvis");
                }
                if (!headT || !pelvisT) { return; }
            }
            Vector3 raw = headT.position - pelvisT.position;
            // RotateTowards caps the tilt: with maxLean 12, a torso leaning 30° gives an up vector
            // 12° off vertical, while one leaning 5° is followed exactly.
            Vector3 target = raw.sqrMagnitude > 0.0001f
                ? Vector3.RotateTowards(Vector3.up, raw.normalized, maxLean * Mathf.Deg2Rad, 0f)
                : Vector3.up;
            // A head below the pelvis snaps to straight up.
            if (Vector3.Dot(raw, Vector3.up) < 0f) { target = Vector3.up; }
            // Looked up lazily and cached once found.
            if (!walker) { walker = GetComponent<SurfaceWalker>(); }
            // On a wall the wisp stands along the surface normal.
            if (walker && walker.onWall) { target = walker.surfaceNormal; }
            // Frame-rate independent: at 60 fps each frame covers about 12.5% of the remaining
            // angle.
            smoothUp = Vector3.Slerp(smoothUp, target, 1f - Mathf.Exp(-8f * Time.deltaTime));
            // Forward is the body's forward flattened onto the plane of smoothUp, with world
            // forward as the fallback when the body faces along up.
            Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, smoothUp);
            if (fwd.sqrMagnitude < 0.0001f) { fwd = Vector3.ProjectOnPlane(Vector3.forward, smoothUp); }
            // Root at the feet, oriented along the smoothed up.
            Vector3 anchor = body ? body.footPosition : transform.position;
            if (walker && walker.onWall)
            {
                // On a wall the feet are placed half a body below the pelvis
                // along the wall normal.
                anchor = pelvisT.position - smoothUp * (height * 0.5f);
            }
            // The world pose set here overrides, every frame, the local placement made in Build.
            root.transform.SetPositionAndRotation(anchor, Quaternion.LookRotation(fwd.normalized, smoothUp));
        }

        /// <summary>
        /// Writes the rate through the multiplier; a missing system, such as an absent aura, is
        /// skipped.
        /// </summary>
        private static void Rate(ParticleSystem ps, float r)
        {
            if (ps)
            {
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTimeMultiplier = r;
            }
        }

        /// <summary>
        /// Creates a stopped child of root, so root must already exist. Play on awake is off, start
        /// speed and emission rate are zero, scaling is local and shadows are off; Build configures
        /// the system afterwards and starts it in its final loop.
        /// </summary>
        private ParticleSystem NewPS(string name, Material mat, Vector3 localPos, ParticleSystemSimulationSpace space, int max)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = localPos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = space;
            main.maxParticles = max;
            main.startSpeed = 0f;
            main.scalingMode = ParticleSystemScalingMode.Local;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0f;
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Colour blends from a to b over the whole life. Alpha rises from 0 to the peak at inAt,
        /// eases to 70% of the peak by outFrom, then reaches 0 at death. Example: 0.38, 0.12, 0.55
        /// gives 0.38 at 12% of life and about 0.27 at 55%.
        /// </summary>
        private static Gradient Fade(Color a, Color b, float peakAlpha, float inAt, float outFrom)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peakAlpha, inAt), new GradientAlphaKey(peakAlpha * 0.7f, outFrom), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // Flicker: a 4-frame sheet cycled per life.
        private static void Flicker(ParticleSystem ps, int cycles)
        {
            ParticleSystem.TextureSheetAnimationModule tex = ps.textureSheetAnimation;
            tex.enabled = true;
            tex.numTilesX = 4;
            tex.numTilesY = 1;
            tex.animation = ParticleSystemAnimationType.WholeSheet;
            // Each particle starts on a random one of the four tiles, and frameOverTime sweeps the
            // whole sheet once per cycle, so cycles of 3 run through it three times per life.
            tex.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);
            tex.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            tex.cycleCount = cycles;
        }

        private void Build()
        {
            // s is the body's size relative to the 1.8 authored height; the flame sizes, radii,
            // speeds and noise use it, while the aura, glow, ground and light scale with height
            // directly.
            float s = height / 1.8f;
            root = new GameObject("NinjaChakraAura");
            root.transform.SetParent(transform, false);
            // Root at the feet of the capsule.
            CapsuleCollider cap = GetComponent<CapsuleCollider>();
            // Without a capsule the feet sit half the height below the origin; with one of center
            // y 0 and height 2, they sit at -1.
            float feetY = cap ? cap.center.y - cap.height * 0.5f : -height * 0.5f;
            root.transform.localPosition = new Vector3(0f, feetY, 0f);
            flames = NewPS("Flames", flameMat, Vector3.zero, ParticleSystemSimulationSpace.Local, 420);
            ParticleSystem.MainModule fm = flames.main;
            fm.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.75f);
            fm.startSize3D = true;
            fm.startSizeX = new ParticleSystem.MinMaxCurve(0.82f * s, 1.3f * s);
            fm.startSizeY = new ParticleSystem.MinMaxCurve(1f * s, 1.7f * s);
            fm.startSizeZ = 1f;
            fm.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            fm.startColor = new ParticleSystem.MinMaxGradient(Light, new Color(0.35f, 0.65f, 1f));
            ParticleSystem.ShapeModule fs = flames.shape;
            fs.enabled = true;
            // A zero-angle cone volume turned -90 on x points upward, so flames spawn anywhere in
            // a column 0.32·s wide that runs from the feet to three quarters of the height.
            fs.shapeType = ParticleSystemShapeType.ConeVolume;
            fs.angle = 0f;
            fs.radius = 0.32f * s;
            fs.radiusThickness = 1f;
            fs.length = height * 0.75f;
            fs.rotation = new Vector3(-90, 0, 0);
            ParticleSystem.VelocityOverLifetimeModule fv = flames.velocityOverLifetime;
            fv.enabled = true;
            fv.space = ParticleSystemSimulationSpace.Local;
            fv.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            fv.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // The flames rise at 1.1 to 2.2·s per second while orbiting slowly about the local y
            // axis.
            fv.y = new ParticleSystem.MinMaxCurve(1.1f * s, 2.2f * s);
            fv.orbitalY = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            ParticleSystem.NoiseModule nz = flames.noise;
            nz.enabled = true;
            nz.separateAxes = true;
            // The noise is stronger vertically than sideways, so the flames stretch and waver more
            // up and down.
            nz.strengthX = 0.2f * s;
            nz.strengthY = 0.55f * s;
            nz.strengthZ = 0.2f * s;
            nz.frequency = 2.6f;
            nz.scrollSpeed = 2.8f;
            nz.octaveCount = 2;
            nz.damping = true;
            ParticleSystem.RotationOverLifetimeModule rv = flames.rotationOverLifetime;
            rv.enabled = true;
            rv.z = new ParticleSystem.MinMaxCurve(-1.3f, 1.3f);
            ParticleSystem.ColorOverLifetimeModule fc = flames.colorOverLifetime;
            fc.enabled = true;
            // light wash at birth, deeper colour over life, faded out at the end
            fc.color = Fade(Color.white, Deep, 0.38f, 0.12f, 0.55f);
            ParticleSystem.SizeOverLifetimeModule ss = flames.sizeOverLifetime;
            ss.enabled = true;
            // Size pulses over life: half at birth, full at 18%, a dip to 0.82, a swell to 1.06,
            // and down to 0.55 at death.
            ss.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.18f, 1f), new Keyframe(0.42f, 0.82f), new Keyframe(0.66f, 1.06f), new Keyframe(1f, 0.55f)));
            Flicker(flames, 3);
            // Vertical billboards stay upright and turn only around the vertical axis toward the
            // camera.
            flames.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            flamesRate = 130f;

            baseFlames = NewPS("BaseFlames", flameMat, Vector3.zero, ParticleSystemSimulationSpace.Local, 160);
            ParticleSystem.MainModule bfm = baseFlames.main;
            bfm.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            bfm.startSize3D = true;
            bfm.startSizeX = new ParticleSystem.MinMaxCurve(0.6f * s, 1f * s);
            bfm.startSizeY = new ParticleSystem.MinMaxCurve(0.55f * s, 0.95f * s);
            bfm.startSizeZ = 1f;
            bfm.startRotation = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            ParticleSystem.ShapeModule bfs = baseFlames.shape;
            bfs.enabled = true;
            // A flat ring of radius 0.6·s that emits only from its outer 45%; the negative radial
            // velocity then pulls the base flames inward as they rise.
            bfs.shapeType = ParticleSystemShapeType.Circle;
            bfs.radius = 0.6f * s;
            bfs.radiusThickness = 0.45f;
            bfs.rotation = new Vector3(-90, 0, 0);
            ParticleSystem.VelocityOverLifetimeModule bfv = baseFlames.velocityOverLifetime;
            bfv.enabled = true;
            bfv.space = ParticleSystemSimulationSpace.Local;
            bfv.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            bfv.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            bfv.y = new ParticleSystem.MinMaxCurve(0.9f * s, 1.7f * s);
            bfv.radial = new ParticleSystem.MinMaxCurve(-0.35f * s, -0.15f * s);
            bfv.orbitalY = new ParticleSystem.MinMaxCurve(0.4f, 1f);
            ParticleSystem.NoiseModule bfz = baseFlames.noise;
            bfz.enabled = true;
            bfz.separateAxes = true;
            bfz.strengthX = 0.18f * s;
            bfz.strengthY = 0.4f * s;
            bfz.strengthZ = 0.18f * s;
            bfz.frequency = 2.8f;
            bfz.scrollSpeed = 3f;
            bfz.octaveCount = 2;
            bfz.damping = true;
            ParticleSystem.RotationOverLifetimeModule brv = baseFlames.rotationOverLifetime;
            brv.enabled = true;
            brv.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            ParticleSystem.ColorOverLifetimeModule bfc = baseFlames.colorOverLifetime;
            bfc.enabled = true;
            bfc.color = Fade(Color.white, Deep, 0.34f, 0.12f, 0.5f);
            ParticleSystem.SizeOverLifetimeModule bfso = baseFlames.sizeOverLifetime;
            bfso.enabled = true;
            bfso.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.2f, 1f), new Keyframe(0.6f, 0.9f), new Keyframe(1f, 0.4f)));
            Flicker(baseFlames, 3);
            baseFlames.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            baseFlamesRate = 55f;

            // The body aura, only when its material is there.
            if (bodyMat)
            {
                // Centred at 56% of height with its shape disabled, so every particle spawns at
                // that point; for a 1.8 m body the sprites are about 1.49–1.78 wide and 2.07–2.38
                // tall.
                aura = NewPS("Aura", bodyMat, new Vector3(0f, height * 0.56f, 0f), ParticleSystemSimulationSpace.Local, 24);
                ParticleSystem.MainModule am = aura.main;
                am.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
                // Non-uniform sizes per axis so the aura is taller than wide.
                am.startSize3D = true;
                am.startSizeX = new ParticleSystem.MinMaxCurve(height * 0.83f, height * 0.99f);
                am.startSizeY = new ParticleSystem.MinMaxCurve(height * 1.15f, height * 1.32f);
                am.startSizeZ = 1f;
                am.startRotation = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
                am.startColor = new ParticleSystem.MinMaxGradient(Light, new Color(0.4f, 0.7f, 1f));
                ParticleSystem.ShapeModule asm = aura.shape;
                asm.enabled = false;
                ParticleSystem.ColorOverLifetimeModule ac = aura.colorOverLifetime;
                ac.enabled = true;
                ac.color = Fade(Color.white, Color.white, 0.28f, 0.25f, 0.6f);
                ParticleSystem.SizeOverLifetimeModule asz = aura.sizeOverLifetime;
                asz.enabled = true;
                asz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.94f, 1f, 1.06f));
                Flicker(aura, 2);
                aura.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
                auraRate = 12f;
            }

            // A lifetime of 1.1 s at 6 per second keeps six or seven sprites alive, within the cap
            // of 12.
            glow = NewPS("Glow", glowMat, new Vector3(0f, height * 0.52f, 0f), ParticleSystemSimulationSpace.Local, 12);
            ParticleSystem.MainModule gm = glow.main;
            gm.startLifetime = 1.1f;
            gm.startSize3D = true;
            gm.startSizeX = new ParticleSystem.MinMaxCurve(height * 0.78f, height * 0.9f);
            gm.startSizeY = new ParticleSystem.MinMaxCurve(height * 1.15f, height * 1.25f);
            gm.startSizeZ = 1f;
            gm.startColor = new Color(0.35f, 0.65f, 1f);
            ParticleSystem.ShapeModule gsm = glow.shape;
            gsm.enabled = false;
            ParticleSystem.ColorOverLifetimeModule gc = glow.colorOverLifetime;
            gc.enabled = true;
            gc.color = Fade(Color.white, Color.white, 0.13f, 0.35f, 0.65f);
            glow.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            glowRate = 6f;

            // Flat ring on the floor, faintly flickering
            ground = NewPS("Ground", glowMat, new Vector3(0f, 0.05f, 0f), ParticleSystemSimulationSpace.Local, 8);
            ParticleSystem.MainModule gmain = ground.main;
            gmain.startLifetime = 0.9f;
            // The ground sprite starts at half the height and grows from 0.6 to 1.5 of that over
            // 0.9 s; at 2.5 per second about two are alive at once.
            gmain.startSize = height * 0.5f;
            gmain.startColor = new Color(0.4f, 0.7f, 1f);
            ParticleSystem.ShapeModule gshape = ground.shape;
            gshape.enabled = false;
            ParticleSystem.ColorOverLifetimeModule gcg = ground.colorOverLifetime;
            gcg.enabled = true;
            gcg.color = Fade(Color.white, Color.white, 0.22f, 0.2f, 0.5f);
            ParticleSystem.SizeOverLifetimeModule gso = ground.sizeOverLifetime;
            gso.enabled = true;
            gso.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.5f));
            // Horizontal billboards lie flat, so the sprite reads as a ring on the floor.
            ground.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            groundRate = 2.5f;

            // The systems start together only after all of them are configured; the aura entry may
            // be null and is skipped.
            foreach (ParticleSystem ps in new[] { flames, baseFlames, aura, glow, ground })
            {
                if (ps) { ps.Play(); }
            }

            GameObject lg = new GameObject("Light");
            lg.transform.SetParent(root.transform, false);
            // The light sits at 55% of height with a range of 2.4 heights (4.32 for a 1.8 m body);
            // it starts at intensity 0 and Update drives it from then on.
            lg.transform.localPosition = new Vector3(0f, height * 0.55f, 0f);
            lamp = lg.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = Mid;
            lamp.range = height * 2.4f;
            lamp.intensity = 0f;
            lamp.shadows = LightShadows.None;
        }
    }
}
