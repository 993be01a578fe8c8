// Stand-in for the Unity engine: particle systems, their modules, curves and gradients.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Mesh, Circle }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone(); Array.Sort(this.colorKeys, (a, b) => a.time.CompareTo(b.time));
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone(); Array.Sort(this.alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        public float[] times = new float[0], values = new float[0];
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve { times = new[] { timeStart, timeEnd }, values = new[] { valueStart, valueEnd } };
        /// <summary>
        /// Values between keys are joined by straight lines, unlike Unity, which shapes each
        /// segment with the keys' tangents. So only two-key linear curves give the same values as
        /// Unity.
        /// </summary>
        public float Evaluate(float time)
        {
            if (times.Length == 0) return 0f;
            if (time <= times[0]) return values[0];
            for (int i = 1; i < times.Length; i++)
                if (time <= times[i]) return Mathf.Lerp(values[i - 1], values[i], (time - times[i - 1]) / Mathf.Max(1e-6f, times[i] - times[i - 1]));
            return values[values.Length - 1];
        }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Sample(float t) => curve != null ? curveMultiplier * curve.Evaluate(t) : Mathf.Lerp(constantMin, constantMax, Random.Range(0f, 1f));
        }

        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient, color = Color.white };
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) => this.s = s;
            public bool loop { get => s.looping; set => s.looping = value; }
            public bool playOnAwake { get => s.autoPlay; set => s.autoPlay = value; }
            public int maxParticles { get => s.limit; set => s.limit = Mathf.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public MinMaxCurve startLifetime { get => s.lifetime; set => s.lifetime = value; }
            public MinMaxCurve startSize { get => s.size; set => s.size = value; }
            public MinMaxCurve startSpeed { get => s.speed; set => s.speed = value; }
            public MinMaxCurve startRotation { get => s.rotation; set => s.rotation = value; }
            public MinMaxGradient startColor { get => s.tint; set => s.tint = value; }
        }

        /// <summary>
        /// Only the enabled flag is exposed, unlike Unity, which also offers rate over time and
        /// bursts. Emission here always uses the serialized rate of 10 particles per second.
        /// </summary>
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
        }

        /// <summary>
        /// These shape settings are only stored; Spawn never reads them. Particles here have no
        /// emission position, unlike Unity, where the shape decides where particles are born.
        /// </summary>
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeKind; set => s.shapeKind = value; }
            public Mesh mesh { get => s.shapeMesh; set => s.shapeMesh = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => s.meshShape; set => s.meshShape = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s; internal CollisionModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.collisionOn; set => s.collisionOn = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s; internal TextureSheetAnimationModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.sheetOn; set => s.sheetOn = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.velocityOn; set => s.velocityOn = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.vx; set => s.vx = value; }
            public MinMaxCurve y { get => s.vy; set => s.vy = value; }
            public MinMaxCurve z { get => s.vz; set => s.vz = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.sizeOn; set => s.sizeOn = value; }
            public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.colorCurve; set => s.colorCurve = value; }
        }

        [SerializeField] float length = 5f;
        [SerializeField] bool looping = true, autoPlay = true, emissionOn = true, shapeOn = true, collisionOn, sheetOn, velocityOn, sizeOn, colorOn;
        [SerializeField] int limit = 1000;
        [SerializeField] ParticleSystemSimulationSpace space, velocitySpace;
        [SerializeField] MinMaxCurve lifetime = 5f, size = 1f, speed = 5f, rotation = 0f, rate = 10f, vx = 0f, vy = 0f, vz = 0f, sizeCurve = 1f;
        [SerializeField] MinMaxGradient tint = Color.white, colorCurve = Color.white;
        [SerializeField] ParticleSystemShapeType shapeKind = ParticleSystemShapeType.Cone;
        [SerializeField] Mesh shapeMesh;
        [SerializeField] ParticleSystemMeshShapeType meshShape;
        [SerializeField] Vector3 shapeScale = Vector3.one;

        /// <summary>
        /// Each live particle is only a death time; there is no position, velocity, size or colour,
        /// unlike Unity. The collision, texture sheet, velocity, size and colour modules therefore
        /// have no effect on particleCount or isPlaying.
        /// </summary>
        readonly List<float> deaths = new List<float>();
        bool playing, emitting, awake;
        float started, last, credit, born = Time.time;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public bool isPlaying { get { Advance(); return playing; } }
        public int particleCount { get { Advance(); return deaths.Count; } }

        /// <summary>
        /// The simulation advances lazily, only when isPlaying, particleCount, Play, Stop or Emit
        /// is called, unlike Unity, which steps systems every frame.
        /// </summary>
        void Advance()
        {
            float now = Time.time;
            if (!awake && awoken) { awake = true; if (autoPlay && !playing) { Begin(); started = last = born; } }
            if (emitting && gameObject.activeInHierarchy)
            {
                float until = looping ? now : Mathf.Min(now, started + length);
                if (emissionOn && until > last) { credit += rate.Sample((until - started) % length / length) * (until - last); Spawn((int)credit, last, until); credit -= (int)credit; }
                if (!looping && now >= started + length) emitting = false;
            }
            deaths.RemoveAll(d => d <= now);
            if (playing && !emitting && deaths.Count == 0) playing = false;
            last = now;
        }

        void Spawn(int count, float from, float to)
        {
            deaths.RemoveAll(d => d <= from);
            for (int i = 0; i < count && deaths.Count < limit; i++) deaths.Add(Mathf.Lerp(from, to, (i + 1f) / count) + Mathf.Max(0f, lifetime.Sample(0f)));
        }

        void Begin() { playing = emitting = true; started = last = Time.time; credit = 0f; }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) { s.Advance(); s.awake = true; if (!s.emitting) s.Begin(); } }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s.Advance(); s.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.deaths.Clear();
                if (s.deaths.Count == 0) s.playing = false;
            }
        }

        public void Emit(int count) { Advance(); Spawn(count, Time.time, Time.time); }
        /// <summary>
        /// The emit parameters are ignored, so position and applyShapeToPosition have no effect,
        /// unlike Unity, which applies them to the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public ParticleSystemRenderSpace alignment { get; set; }
    }
}
