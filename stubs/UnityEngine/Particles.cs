// Stands in for the Unity engine (UnityEngine): the particle system and its modules, keeping the settings made on them; nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores each module setting in a dictionary on its particle system, keyed by module and
    /// property name; a getter returns its built-in default until that setting is written. The
    /// module structs hold only their owning system, so a module fetched once and written later
    /// still updates that system. Play, Stop and Clear only change flags and counts, on this system
    /// alone or, with children, on every particle system below it. Nothing moves, ages or renders.
    /// </summary>
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Circle = 10,
        Edge = 12,
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3,
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
    }

    public enum ParticleSystemRenderSpace
    {
        View = 0,
        World = 1,
        Local = 2,
    }

    public enum ParticleSystemAnimationType
    {
        WholeSheet = 0,
        SingleRow = 1,
    }

    public enum ParticleSystemAnimationMode
    {
        Grid = 0,
        Sprites = 1,
    }

    public enum ParticleSystemAnimationTimeMode
    {
        Lifetime = 0,
        Speed = 1,
        FPS = 2,
    }

    public sealed class ParticleSystem : Component
    {
        private readonly Dictionary<string, object> m_settings = new Dictionary<string, object>();
        private Burst[] m_bursts = new Burst[0];

        internal T Get<T>(string key, T fallback) => m_settings.TryGetValue(key, out object v) ? (T)v : fallback;
        internal void Set<T>(string key, T value) => m_settings[key] = value;

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float time, short count) : this(time, count, count) { }

            public Burst(float time, short minCount, short maxCount) : this()
            {
                this.time = time;
                this.minCount = minCount;
                this.maxCount = maxCount;
            }

            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem m_ps;

            public bool enabled { get => m_ps.Get("limitVelocityOverLifetime.enabled", false); set => m_ps.Set("limitVelocityOverLifetime.enabled", value); }
            public MinMaxCurve limit { get => m_ps.Get("limitVelocityOverLifetime.limit", new MinMaxCurve(1f)); set => m_ps.Set("limitVelocityOverLifetime.limit", value); }
            public float dampen { get => m_ps.Get("limitVelocityOverLifetime.dampen", 0f); set => m_ps.Set("limitVelocityOverLifetime.dampen", value); }
        }

        public struct MainModule
        {
            internal ParticleSystem m_ps;

            public float duration { get => m_ps.Get("main.duration", 5f); set => m_ps.Set("main.duration", value); }
            public bool loop { get => m_ps.Get("main.loop", true); set => m_ps.Set("main.loop", value); }
            public bool prewarm { get => m_ps.Get("main.prewarm", false); set => m_ps.Set("main.prewarm", value); }
            public bool playOnAwake { get => m_ps.Get("main.playOnAwake", true); set => m_ps.Set("main.playOnAwake", value); }
            public int maxParticles { get => m_ps.Get("main.maxParticles", 1000); set => m_ps.Set("main.maxParticles", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.Get("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => m_ps.Set("main.simulationSpace", value); }
            public float simulationSpeed { get => m_ps.Get("main.simulationSpeed", 1f); set => m_ps.Set("main.simulationSpeed", value); }
            public MinMaxCurve startLifetime { get => m_ps.Get("main.startLifetime", new MinMaxCurve(5f)); set => m_ps.Set("main.startLifetime", value); }
            public MinMaxCurve startSpeed { get => m_ps.Get("main.startSpeed", new MinMaxCurve(5f)); set => m_ps.Set("main.startSpeed", value); }
            public MinMaxCurve startSize { get => m_ps.Get("main.startSize", new MinMaxCurve(1f)); set => m_ps.Set("main.startSize", value); }
            public bool startSize3D { get => m_ps.Get("main.startSize3D", false); set => m_ps.Set("main.startSize3D", value); }
            public MinMaxCurve startSizeX { get => m_ps.Get("main.startSizeX", new MinMaxCurve(1f)); set => m_ps.Set("main.startSizeX", value); }
            public MinMaxCurve startSizeY { get => m_ps.Get("main.startSizeY", new MinMaxCurve(1f)); set => m_ps.Set("main.startSizeY", value); }
            public MinMaxCurve startSizeZ { get => m_ps.Get("main.startSizeZ", new MinMaxCurve(1f)); set => m_ps.Set("main.startSizeZ", value); }
            public MinMaxCurve startRotation { get => m_ps.Get("main.startRotation", new MinMaxCurve(0f)); set => m_ps.Set("main.startRotation", value); }
            public MinMaxGradient startColor { get => m_ps.Get("main.startColor", new MinMaxGradient(Color.white)); set => m_ps.Set("main.startColor", value); }
            public MinMaxCurve gravityModifier { get => m_ps.Get("main.gravityModifier", new MinMaxCurve(0f)); set => m_ps.Set("main.gravityModifier", value); }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ps;

            public bool enabled { get => m_ps.Get("emission.enabled", true); set => m_ps.Set("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => m_ps.Get("emission.rateOverTime", new MinMaxCurve(10f)); set => m_ps.Set("emission.rateOverTime", value); }

            public float rateOverTimeMultiplier
            {
                get => rateOverTime.curveMultiplier == 0f ? rateOverTime.constantMax : rateOverTime.constantMax;
                set { MinMaxCurve c = rateOverTime; c.constantMax = value; rateOverTime = c; }
            }

            public void SetBursts(Burst[] bursts) => m_ps.m_bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            internal ParticleSystem m_ps;

            public bool enabled { get => m_ps.Get("shape.enabled", true); set => m_ps.Set("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => m_ps.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => m_ps.Set("shape.shapeType", value); }
            public float radius { get => m_ps.Get("shape.radius", 1f); set => m_ps.Set("shape.radius", value); }
            public float radiusThickness { get => m_ps.Get("shape.radiusThickness", 1f); set => m_ps.Set("shape.radiusThickness", value); }
            public float angle { get => m_ps.Get("shape.angle", 25f); set => m_ps.Set("shape.angle", value); }
            public float arc { get => m_ps.Get("shape.arc", 360f); set => m_ps.Set("shape.arc", value); }
            public float length { get => m_ps.Get("shape.length", 5f); set => m_ps.Set("shape.length", value); }
            public Vector3 rotation { get => m_ps.Get("shape.rotation", Vector3.zero); set => m_ps.Set("shape.rotation", value); }
            public Vector3 scale { get => m_ps.Get("shape.scale", Vector3.one); set => m_ps.Set("shape.scale", value); }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem m_ps;

            public bool enabled { get => m_ps.Get("colorOverLifetime.enabled", false); set => m_ps.Set("colorOverLifetime.enabled", value); }
            public MinMaxGradient color { get => m_ps.Get("colorOverLifetime.color", new MinMaxGradient(Color.white)); set => m_ps.Set("colorOverLifetime.color", value); }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem m_ps;

            public bool enabled { get => m_ps.Get("sizeOverLifetime.enabled", false); set => m_ps.Set("sizeOverLifetime.enabled", value); }
            public MinMaxCurve size { get => m_ps.Get("sizeOverLifetime.size", new MinMaxCurve(1f)); set => m_ps.Set("sizeOverLifetime.size", value); }
        }

        public struct TextureSheetAnimationModule
        {
            internal ParticleSystem m_ps;

            public bool enabled { get => m_ps.Get("textureSheetAnimation.enabled", false); set => m_ps.Set("textureSheetAnimation.enabled", value); }
            public ParticleSystemAnimationMode mode { get => m_ps.Get("textureSheetAnimation.mode", ParticleSystemAnimationMode.Grid); set => m_ps.Set("textureSheetAnimation.mode", value); }
            public ParticleSystemAnimationType animation { get => m_ps.Get("textureSheetAnimation.animation", ParticleSystemAnimationType.WholeSheet); set => m_ps.Set("textureSheetAnimation.animation", value); }
            public ParticleSystemAnimationTimeMode timeMode { get => m_ps.Get("textureSheetAnimation.timeMode", ParticleSystemAnimationTimeMode.Lifetime); set => m_ps.Set("textureSheetAnimation.timeMode", value); }
            public int numTilesX { get => m_ps.Get("textureSheetAnimation.numTilesX", 1); set => m_ps.Set("textureSheetAnimation.numTilesX", value); }
            public int numTilesY { get => m_ps.Get("textureSheetAnimation.numTilesY", 1); set => m_ps.Set("textureSheetAnimation.numTilesY", value); }
            public float fps { get => m_ps.Get("textureSheetAnimation.fps", 30f); set => m_ps.Set("textureSheetAnimation.fps", value); }
        }

        public MainModule main => new MainModule { m_ps = this };
        public EmissionModule emission => new EmissionModule { m_ps = this };
        public ShapeModule shape => new ShapeModule { m_ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { m_ps = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { m_ps = this };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { m_ps = this };

        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { m_ps = this };

        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
                if (ps.isPlaying || ps.particleCount > 0) return true;
            return false;
        }

        /// <summary>
        /// Starts false even when main.playOnAwake is true, unlike Unity, which starts such a
        /// system playing when it wakes; only Play sets it here.
        /// </summary>
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.isPlaying = true;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particleCount = 0;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.particleCount = 0;
        }

        /// <summary>
        /// Only raises the count, and a negative count adds nothing; the total is capped at
        /// main.maxParticles, so 995 plus 10 gives 1000. Particles never expire in this stub, so
        /// after Emit the system stays alive until Clear or a Stop with StopEmittingAndClear. In
        /// Unity, particles die when their lifetime ends.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(particleCount + Math.Max(0, count), main.maxParticles);
        /// <summary>
        /// The emit parameters are ignored here, unlike Unity, which applies the given position and
        /// other overrides to the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Material trailMaterial { get; set; }
        public bool allowRoll { get; set; } = true;
    }
}
