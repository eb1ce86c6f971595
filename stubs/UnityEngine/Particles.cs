// Stand-in for UnityEngine.ParticleSystemModule: ParticleSystem with its module structs, MinMaxCurve,
// MinMaxGradient, Burst, Particle, and ParticleSystemRenderer. The simulation is plain CPU code: emission
// by rate, bursts and Emit, lifetimes, and straight-line motion. The over-lifetime modules (colour, size,
// noise, forces and the rest) only keep their settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, ConeVolume = 8, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Every module's values; the module structs read and write through to it.
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true, startSize3D;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startRotation;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemSimulationSpace simulationSpace;

            public bool emissionOn = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];

            public bool shapeOn = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f, length = 5f;
            public Vector3 shapeRotation, shapeScale = Vector3.one;

            public bool velocityOn;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve velocityX, velocityY, velocityZ, orbitalY, radial;

            public bool limitOn;
            public MinMaxCurve limit = 1f;
            public float dampen;

            public bool forceOn;
            public ParticleSystemSimulationSpace forceSpace;
            public MinMaxCurve forceX, forceY, forceZ;

            public bool colorOn;
            public MinMaxGradient colorOverLifetime = Color.white;

            public bool sizeOn;
            public MinMaxCurve sizeOverLifetime = 1f;

            public bool rotationOn;
            public MinMaxCurve rotationZ = 0.7853982f;

            public bool noiseOn, separateAxes, damping = true;
            public float frequency = 0.5f;
            public int octaveCount = 1;
            public MinMaxCurve scrollSpeed, strengthX = 1f, strengthY = 1f, strengthZ = 1f;

            public bool sheetOn;
            public ParticleSystemAnimationType animation;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public MinMaxCurve frameOverTime, startFrame;

            // Curves and gradients are shared: they are treated as values once assigned.
            public Settings Copy() => (Settings)MemberwiseClone();
        }

        Settings s = new Settings();
        List<Particle> particles = new List<Particle>();
        bool playing, emitting;
        float time_, rateCarry;

        public MainModule main => new MainModule(s);
        public EmissionModule emission => new EmissionModule(s);
        public ShapeModule shape => new ShapeModule(s);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(s);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(s);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(s);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(s);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(s);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(s);
        public NoiseModule noise => new NoiseModule(s);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(s);

        public int particleCount => particles.Count;
        public float time => time_;

        void Awake()
        {
            if (s.playOnAwake) Play(false);
        }

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.playing = ps.emitting = true;
                ps.time_ = ps.rateCarry = 0f;
            }
        }

        // Stopped systems keep ageing the particles they have until those die.
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.playing = ps.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles.Clear();
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren)) ps.particles.Clear();
        }

        void Update()
        {
            float dt = Time.deltaTime;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.remainingLifetime -= dt;
                p.position += p.velocity * dt;
                if (p.remainingLifetime <= 0f) particles.RemoveAt(i);
                else particles[i] = p;
            }
            if (emitting)
            {
                if (s.emissionOn)
                {
                    rateCarry += s.rateOverTime.Evaluate(time_ / s.duration, Random.value) * dt;
                    int n = (int)rateCarry;
                    rateCarry -= n;
                    Emit(n);
                }
                // Bursts fire once per loop, for the span [time_, now) of the loop clock.
                float now = time_ + dt;
                while (true)
                {
                    if (s.emissionOn)
                        foreach (var b in s.bursts)
                            if (b.time >= time_ && b.time < now) Emit(Mathf.RoundToInt(b.count.Evaluate(time_ / s.duration, Random.value)));
                    if (now < s.duration) { time_ = now; break; }
                    if (!s.loop) { time_ = s.duration; emitting = false; break; }
                    now -= s.duration;
                    time_ = 0f;
                }
            }
            if (!emitting && particles.Count == 0) playing = false;
        }

        public void Emit(int count)
        {
            // Only the transform's position and rotation are used, and only for World space; the
            // transform's scale is never applied and scalingMode is kept but unused, whereas Unity
            // scales the emission shape by the transform's scale according to that mode.
            bool world = s.simulationSpace == ParticleSystemSimulationSpace.World;
            var rot = world ? transform.rotation : Quaternion.identity;
            var origin = world ? transform.position : Vector3.zero;
            float t = time_ / s.duration;
            for (int i = 0; i < count && particles.Count < s.maxParticles; i++)
            {
                Vector3 offset = Vector3.zero, dir = Vector3.forward;
                if (s.shapeOn) ShapePoint(out offset, out dir);
                float life = s.startLifetime.Evaluate(t, Random.value);
                // Only startLifetime, startSpeed, startSize and startColor reach a new particle;
                // startSize3D with startSizeX/Y/Z and startRotation are kept but never applied,
                // whereas Unity gives particles per-axis sizes and start rotations from them.
                particles.Add(new Particle
                {
                    position = origin + rot * offset,
                    velocity = rot * dir * s.startSpeed.Evaluate(t, Random.value),
                    startLifetime = life,
                    remainingLifetime = life,
                    startSize = s.startSize.Evaluate(t, Random.value),
                    startColor = s.startColor.Evaluate(t, Random.value),
                });
            }
        }

        // A random point of the shape (in the system's own space) and the direction a particle leaves it.
        void ShapePoint(out Vector3 offset, out Vector3 dir)
        {
            // radiusThickness and length play no part here, so points fill the whole disc or ball
            // and ConeVolume starts at the base like Cone, whereas in Unity a radiusThickness of 0
            // emits from the edge only and ConeVolume emits from anywhere inside the cone up to
            // length.
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Box:
                    offset = Vector3.Scale(s.shapeScale, new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f)));
                    dir = Vector3.forward;
                    break;
                case ParticleSystemShapeType.Sphere:
                    offset = InsideUnit(false) * s.radius;
                    dir = offset.normalized;
                    break;
                default: // circles and cones: from a disc, outwards (circle) or spread forwards by the angle (cones)
                    var disc = InsideUnit(true);
                    offset = disc * s.radius;
                    dir = s.shapeType == ParticleSystemShapeType.Circle ? disc.normalized : (Vector3.forward + disc * MathF.Tan(s.angle * Mathf.Deg2Rad)).normalized;
                    break;
            }
            var r = Quaternion.Euler(s.shapeRotation);
            offset = r * offset;
            dir = r * dir;
        }

        static Vector3 InsideUnit(bool flat)
        {
            Vector3 v;
            do v = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), flat ? 0f : Random.Range(-1f, 1f));
            while (v.sqrMagnitude > 1f);
            return v;
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, this.particles.Count);
            this.particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            this.particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) this.particles.Add(particles[i]);
        }

        // A copy gets its own settings and starts without particles, as in Unity.
        protected internal override void OnCloned()
        {
            s = s.Copy();
            particles = new List<Particle>();
            playing = emitting = false;
            time_ = rateCarry = 0f;
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Color startColor { get; set; }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // time is the normalized point (0..1) for curves; lerp picks between the two constants.
            public float Evaluate(float time, float lerp) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerp),
                ParticleSystemCurveMode.Curve => (curve?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => constantMax,
            };
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color Evaluate(float time, float lerp) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerp),
                ParticleSystemGradientMode.RandomColor => gradient?.Evaluate(lerp) ?? Color.white,
                _ => gradient?.Evaluate(time) ?? Color.white,
            };
        }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            // Unity's shortest duration, which also keeps the loop clock moving.
            public float duration { get => s.duration; set => s.duration = Mathf.Max(0.05f, value); }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.startSizeZ; set => s.startSizeZ = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            // The curve's multiplier; for constants the multiplier is the constant.
            public float rateOverTimeMultiplier
            {
                get => s.rateOverTime.mode == ParticleSystemCurveMode.Curve ? s.rateOverTime.curveMultiplier : s.rateOverTime.constant;
                set
                {
                    var c = s.rateOverTime;
                    if (c.mode == ParticleSystemCurveMode.Curve) c.curveMultiplier = value;
                    else c.constant = value;
                    s.rateOverTime = c;
                }
            }
            public int burstCount => s.bursts.Length;
            public void SetBursts(Burst[] bursts) => s.bursts = (Burst[])bursts.Clone();
            public Burst GetBurst(int index) => s.bursts[index];
        }

        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float length { get => s.length; set => s.length = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.velocityOn; set => s.velocityOn = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
            public MinMaxCurve orbitalY { get => s.orbitalY; set => s.orbitalY = value; }
            public MinMaxCurve radial { get => s.radial; set => s.radial = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly Settings s;
            internal LimitVelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.limitOn; set => s.limitOn = value; }
            public MinMaxCurve limit { get => s.limit; set => s.limit = value; }
            public float dampen { get => s.dampen; set => s.dampen = value; }
        }

        public struct ForceOverLifetimeModule
        {
            readonly Settings s;
            internal ForceOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.forceOn; set => s.forceOn = value; }
            public ParticleSystemSimulationSpace space { get => s.forceSpace; set => s.forceSpace = value; }
            public MinMaxCurve x { get => s.forceX; set => s.forceX = value; }
            public MinMaxCurve y { get => s.forceY; set => s.forceY = value; }
            public MinMaxCurve z { get => s.forceZ; set => s.forceZ = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sizeOn; set => s.sizeOn = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly Settings s;
            internal RotationOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.rotationOn; set => s.rotationOn = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        public struct NoiseModule
        {
            readonly Settings s;
            internal NoiseModule(Settings s) { this.s = s; }
            public bool enabled { get => s.noiseOn; set => s.noiseOn = value; }
            public bool separateAxes { get => s.separateAxes; set => s.separateAxes = value; }
            public bool damping { get => s.damping; set => s.damping = value; }
            public float frequency { get => s.frequency; set => s.frequency = value; }
            public int octaveCount { get => s.octaveCount; set => s.octaveCount = value; }
            public MinMaxCurve scrollSpeed { get => s.scrollSpeed; set => s.scrollSpeed = value; }
            public MinMaxCurve strengthX { get => s.strengthX; set => s.strengthX = value; }
            public MinMaxCurve strengthY { get => s.strengthY; set => s.strengthY = value; }
            public MinMaxCurve strengthZ { get => s.strengthZ; set => s.strengthZ = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly Settings s;
            internal TextureSheetAnimationModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sheetOn; set => s.sheetOn = value; }
            public ParticleSystemAnimationType animation { get => s.animation; set => s.animation = value; }
            public int numTilesX { get => s.numTilesX; set => s.numTilesX = value; }
            public int numTilesY { get => s.numTilesY; set => s.numTilesY = value; }
            public int cycleCount { get => s.cycleCount; set => s.cycleCount = value; }
            public MinMaxCurve frameOverTime { get => s.frameOverTime; set => s.frameOverTime = value; }
            public MinMaxCurve startFrame { get => s.startFrame; set => s.startFrame = value; }
        }
    }
}
