// Stand-in for Unity's ParticleSystem: its settings (modules) and a count of live particles that are emitted and age out.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }

        public float velocityScale { get; set; }

        public float lengthScale { get; set; } = 2f;
    }

    public partial class ParticleSystem : Component
    {
        // main module
        bool playOnAwake = true, loop = true;
        float duration = 5f, simulationSpeed = 1f;
        int maxParticles = 1000;
        /// <summary>
        /// The simulation space is only stored. Particles here have no positions, so Local and
        /// World behave alike. In Unity, World space leaves emitted particles behind when the
        /// system moves.
        /// </summary>
        ParticleSystemSimulationSpace simulationSpace;
        /// <summary>
        /// startSpeed, startSize and startColor, like the shape and over-lifetime settings below,
        /// are only stored and read back through the modules. A particle here is just an age and a
        /// lifetime, whereas Unity uses these values to give its particles speed, size and colour.
        /// </summary>
        MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        MinMaxGradient startColor = Color.white;
        // emission module
        MinMaxCurve rateOverTime = 10f;
        // shape module
        bool shapeEnabled = true;
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        float shapeRadius = 1f, shapeRadiusThickness = 1f, shapeAngle = 25f;
        // colour and size over lifetime
        bool colorEnabled, sizeEnabled;
        MinMaxGradient colorOverLifetimeColor = Color.white;
        MinMaxCurve sizeOverLifetimeSize = 1f;

        /// <summary>Playing from the start, as a new system with playOnAwake is.</summary>
        bool playing = true;
        [NonSerialized] float playTime, emitDue;
        /// <summary>Each live particle's age and lifetime, in seconds.</summary>
        [NonSerialized] readonly List<Vector2> particles = new List<Vector2>();

        /// <summary>
        /// One generator with a fixed seed serves every system, so sampled lifetimes repeat from
        /// run to run, and ResetRandom restarts the sequence. Unity gives each system its own seed,
        /// chosen at random by default.
        /// </summary>
        static System.Random random = new System.Random(1);

        public bool isPlaying { get { return playing; } }

        /// <summary>Live particles: emitted and not yet past their lifetime.</summary>
        public int particleCount { get { return particles.Count; } }

        public MainModule main { get { return new MainModule(this); } }

        public EmissionModule emission { get { return new EmissionModule(this); } }

        public ShapeModule shape { get { return new ShapeModule(this); } }

        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }

        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                if (!ps.playing) ps.playTime = 0f;
                ps.playing = true;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.playing = false;
                ps.emitDue = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles.Clear();
            }
        }

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            yield return this;
            if (!withChildren) yield break;
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps != this) yield return ps;
            }
        }

        /// <summary>Emits count particles with the main module's start values (up to maxParticles).</summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
            {
                particles.Add(new Vector2(0f, startLifetime.Sample(random)));
            }
        }

        /// <summary>Emits count particles; the given values replace the start values (nothing here depends on them).</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            // emitParams is ignored here, whereas Unity gives the emitted particles the position,
            // velocity, size and colour it carries.
            Emit(count);
        }

        /// <summary>One frame: particles age and die, and a playing system emits at rateOverTime.</summary>
        void Simulate(float dt)
        {
            dt *= simulationSpeed;
            if (dt <= 0f) return;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Vector2 p = particles[i];
                p.x += dt;
                if (p.x >= p.y) particles.RemoveAt(i);
                else particles[i] = p;
            }
            if (!playing) return;
            playTime += dt;
            emitDue += rateOverTime.Evaluate(duration > 0f ? (playTime % duration) / duration : 0f) * dt;
            int n = (int)(emitDue + 1e-4f);   // so that 50 frames of 0.2 make 10, float sums notwithstanding
            if (n > 0)
            {
                emitDue -= n;
                Emit(n);
            }
            if (!loop && playTime >= duration) playing = false;
        }

        /// <summary>Runs one frame of every particle system on an active GameObject (from the engine loop).</summary>
        internal static void SimulateAll(float dt)
        {
            foreach (ParticleSystem ps in Engine.Live<ParticleSystem>())
            {
                if (ps.gameObject.activeInHierarchy) ps.Simulate(dt);
            }
        }

        internal static void ResetRandom() { random = new System.Random(1); }

        /// <summary>A value that is a constant, a random pick between two constants, or a curve times a multiplier.</summary>
        public partial struct MinMaxCurve
        {
            readonly float min, max, multiplier;
            readonly AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                min = max = constant;
                multiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                this.min = min;
                this.max = max;
                multiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                min = max = 0f;
                this.multiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }

            /// <summary>The value at t (0..1 of the span); between two constants, their middle.</summary>
            public float Evaluate(float t)
            {
                return curve != null ? multiplier * curve.Evaluate(t) : (min + max) * 0.5f;
            }

            internal float Sample(System.Random rng)
            {
                return curve != null ? Evaluate((float)rng.NextDouble()) : min + (max - min) * (float)rng.NextDouble();
            }
        }

        public partial struct MinMaxGradient
        {
            readonly Color min, max;
            readonly Gradient gradient;

            public MinMaxGradient(Color color)
            {
                min = max = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this.min = min;
                this.max = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                min = max = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }

            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        /// <summary>Per-particle values that Emit takes instead of the start values.</summary>
        public partial struct EmitParams
        {
            public Vector3 position { get; set; }

            public Vector3 velocity { get; set; }

            public float startSize { get; set; }

            public Color32 startColor { get; set; }
        }

        public partial struct MainModule
        {
            readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            public bool playOnAwake { get { return ps.playOnAwake; } set { ps.playOnAwake = value; } }
            public bool loop { get { return ps.loop; } set { ps.loop = value; } }

            /// <summary>Like Unity, the duration can only change while the system is stopped.</summary>
            public float duration
            {
                get { return ps.duration; }
                set
                {
                    if (ps.playing) Debug.LogError("Setting the duration while the particle system is still playing is not supported.");
                    else ps.duration = value;
                }
            }

            public float simulationSpeed { get { return ps.simulationSpeed; } set { ps.simulationSpeed = value; } }
            public int maxParticles { get { return ps.maxParticles; } set { ps.maxParticles = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return ps.simulationSpace; } set { ps.simulationSpace = value; } }
            public MinMaxCurve startLifetime { get { return ps.startLifetime; } set { ps.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return ps.startSpeed; } set { ps.startSpeed = value; } }
            public MinMaxCurve startSize { get { return ps.startSize; } set { ps.startSize = value; } }
            public MinMaxGradient startColor { get { return ps.startColor; } set { ps.startColor = value; } }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public MinMaxCurve rateOverTime { get { return ps.rateOverTime; } set { ps.rateOverTime = value; } }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem ps;

            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.shapeEnabled; } set { ps.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return ps.shapeType; } set { ps.shapeType = value; } }
            public float radius { get { return ps.shapeRadius; } set { ps.shapeRadius = value; } }
            public float radiusThickness { get { return ps.shapeRadiusThickness; } set { ps.shapeRadiusThickness = value; } }
            public float angle { get { return ps.shapeAngle; } set { ps.shapeAngle = value; } }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;

            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.colorEnabled; } set { ps.colorEnabled = value; } }
            public MinMaxGradient color { get { return ps.colorOverLifetimeColor; } set { ps.colorOverLifetimeColor = value; } }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;

            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.sizeEnabled; } set { ps.sizeEnabled = value; } }
            public MinMaxCurve size { get { return ps.sizeOverLifetimeSize; } set { ps.sizeOverLifetimeSize = value; } }
        }
    }
}

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        /// <summary>Components Unity adds along with another: a ParticleSystem comes with its ParticleSystemRenderer.</summary>
        partial void ComponentAdded(Component c);

        partial void ComponentAdded(Component c)
        {
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponentInternal(typeof(ParticleSystemRenderer));
        }
    }
}
