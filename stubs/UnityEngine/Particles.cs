// Stand-in for UnityEngine's ParticleSystem, its modules, MinMaxCurve/MinMaxGradient and ParticleSystemRenderer:
// plain state only. Modules are views onto the system's settings, as in Unity; emitted particles are held in a
// list; nothing is simulated or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }

    public class ParticleSystem : Component
    {
        // ---- values ----

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // A value to start a particle with: the constant, or a random one between the two constants; the
            // multiplier for curves (no curve is evaluated here).
            internal float Pick(Random random)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants:
                        return constantMin + (float)random.NextDouble() * (constantMax - constantMin);
                    case ParticleSystemCurveMode.Curve:
                    case ParticleSystemCurveMode.TwoCurves:
                        return curveMultiplier;
                    default:
                        return constantMax;
                }
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct EmitParams
        {
            private Vector3? _position, _velocity;
            private float? _startSize, _startLifetime;
            private Color32? _startColor;

            public Vector3 position { get => _position ?? default; set => _position = value; }
            public Vector3 velocity { get => _velocity ?? default; set => _velocity = value; }
            public float startSize { get => _startSize ?? 0f; set => _startSize = value; }
            public float startLifetime { get => _startLifetime ?? 0f; set => _startLifetime = value; }
            public Color32 startColor { get => _startColor ?? default; set => _startColor = value; }

            internal Particle Apply(Particle p)
            {
                if (_position.HasValue) p.position = _position.Value;
                if (_velocity.HasValue) p.velocity = _velocity.Value;
                if (_startSize.HasValue) p.startSize = _startSize.Value;
                if (_startLifetime.HasValue) p.startLifetime = p.remainingLifetime = _startLifetime.Value;
                if (_startColor.HasValue) p.startColor = _startColor.Value;
                return p;
            }
        }

        // ---- settings behind the modules ----

        internal sealed class MainState
        {
            internal bool playOnAwake = true, loop = true;
            internal float duration = 5f;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            internal MinMaxCurve startSpeed = 5f, gravityModifier = 0f, startLifetime = 5f, startSize = 1f, startRotation = 0f;
            internal MinMaxGradient startColor = new Color(1f, 1f, 1f, 1f);
            internal int maxParticles = 1000;
        }

        internal sealed class EmissionState
        {
            internal bool enabled = true;
            internal MinMaxCurve rateOverTime = 10f;
        }

        internal sealed class ShapeState
        {
            internal bool enabled = true;
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal float angle = 25f, radius = 1f, radiusThickness = 1f, length = 5f;
            internal Vector3 rotation, position, scale = new Vector3(1f, 1f, 1f);
        }

        internal sealed class VelocityState
        {
            internal bool enabled;
            internal ParticleSystemSimulationSpace space;
            internal MinMaxCurve x = 0f, y = 0f, z = 0f;
        }

        internal sealed class NoiseState
        {
            internal bool enabled, separateAxes, damping = true;
            internal MinMaxCurve strength = 1f, scrollSpeed = 0f;
            internal float frequency = 0.5f;
            internal int octaveCount = 1;
            internal ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }

        internal sealed class RotationState
        {
            internal bool enabled;
            internal MinMaxCurve z = 0.7853982f;
        }

        internal sealed class SheetState
        {
            internal bool enabled;
            internal ParticleSystemAnimationMode mode;
            internal int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            internal ParticleSystemAnimationType animation;
            internal MinMaxCurve frameOverTime = 1f, startFrame = 0f;
        }

        internal sealed class ColorState
        {
            internal bool enabled;
            internal MinMaxGradient color = new Color(1f, 1f, 1f, 1f);
        }

        private readonly MainState _main = new MainState();
        private readonly EmissionState _emission = new EmissionState();
        private readonly ShapeState _shape = new ShapeState();
        private readonly VelocityState _velocity = new VelocityState();
        private readonly NoiseState _noise = new NoiseState();
        private readonly RotationState _rotation = new RotationState();
        private readonly SheetState _sheet = new SheetState();
        private readonly ColorState _color = new ColorState();

        // ---- modules ----

        public struct MainModule
        {
            private readonly MainState _s;
            internal MainModule(MainState s) { _s = s; }

            public bool playOnAwake { get => _s.playOnAwake; set => _s.playOnAwake = value; }
            public bool loop { get => _s.loop; set => _s.loop = value; }
            public float duration { get => _s.duration; set => _s.duration = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.simulationSpace; set => _s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => _s.scalingMode; set => _s.scalingMode = value; }
            public MinMaxCurve startSpeed { get => _s.startSpeed; set => _s.startSpeed = value; }
            public MinMaxCurve gravityModifier { get => _s.gravityModifier; set => _s.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => _s.startLifetime; set => _s.startLifetime = value; }
            public MinMaxCurve startSize { get => _s.startSize; set => _s.startSize = value; }
            public MinMaxCurve startRotation { get => _s.startRotation; set => _s.startRotation = value; }
            public MinMaxGradient startColor { get => _s.startColor; set => _s.startColor = value; }
            public int maxParticles { get => _s.maxParticles; set => _s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly EmissionState _s;
            internal EmissionModule(EmissionState s) { _s = s; }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public MinMaxCurve rateOverTime { get => _s.rateOverTime; set => _s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ShapeState _s;
            internal ShapeModule(ShapeState s) { _s = s; }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public ParticleSystemShapeType shapeType { get => _s.shapeType; set => _s.shapeType = value; }
            public float angle { get => _s.angle; set => _s.angle = value; }
            public float radius { get => _s.radius; set => _s.radius = value; }
            public float radiusThickness { get => _s.radiusThickness; set => _s.radiusThickness = value; }
            public float length { get => _s.length; set => _s.length = value; }
            public Vector3 rotation { get => _s.rotation; set => _s.rotation = value; }
            public Vector3 position { get => _s.position; set => _s.position = value; }
            public Vector3 scale { get => _s.scale; set => _s.scale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly VelocityState _s;
            internal VelocityOverLifetimeModule(VelocityState s) { _s = s; }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public ParticleSystemSimulationSpace space { get => _s.space; set => _s.space = value; }
            public MinMaxCurve x { get => _s.x; set => _s.x = value; }
            public MinMaxCurve y { get => _s.y; set => _s.y = value; }
            public MinMaxCurve z { get => _s.z; set => _s.z = value; }
        }

        public struct NoiseModule
        {
            private readonly NoiseState _s;
            internal NoiseModule(NoiseState s) { _s = s; }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public bool separateAxes { get => _s.separateAxes; set => _s.separateAxes = value; }
            public MinMaxCurve strength { get => _s.strength; set => _s.strength = value; }
            public float frequency { get => _s.frequency; set => _s.frequency = value; }
            public MinMaxCurve scrollSpeed { get => _s.scrollSpeed; set => _s.scrollSpeed = value; }
            public bool damping { get => _s.damping; set => _s.damping = value; }
            public int octaveCount { get => _s.octaveCount; set => _s.octaveCount = value; }
            public ParticleSystemNoiseQuality quality { get => _s.quality; set => _s.quality = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly RotationState _s;
            internal RotationOverLifetimeModule(RotationState s) { _s = s; }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public MinMaxCurve z { get => _s.z; set => _s.z = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly SheetState _s;
            internal TextureSheetAnimationModule(SheetState s) { _s = s; }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public ParticleSystemAnimationMode mode { get => _s.mode; set => _s.mode = value; }
            public int numTilesX { get => _s.numTilesX; set => _s.numTilesX = value; }
            public int numTilesY { get => _s.numTilesY; set => _s.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => _s.animation; set => _s.animation = value; }
            public MinMaxCurve frameOverTime { get => _s.frameOverTime; set => _s.frameOverTime = value; }
            public MinMaxCurve startFrame { get => _s.startFrame; set => _s.startFrame = value; }
            public int cycleCount { get => _s.cycleCount; set => _s.cycleCount = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ColorState _s;
            internal ColorOverLifetimeModule(ColorState s) { _s = s; }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public MinMaxGradient color { get => _s.color; set => _s.color = value; }
        }

        public MainModule main => new MainModule(_main);
        public EmissionModule emission => new EmissionModule(_emission);
        public ShapeModule shape => new ShapeModule(_shape);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_velocity);
        public NoiseModule noise => new NoiseModule(_noise);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(_rotation);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(_sheet);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_color);

        // ---- playing and particles ----

        private static readonly Random Random = new Random(1);
        private readonly List<Particle> _particles = new List<Particle>();

        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying && _emission.enabled;
        public int particleCount => _particles.Count;

        // Playing, or still holding particles; with withChildren, any system below it too.
        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
                if (ps.isPlaying || ps._particles.Count > 0) return true;
            return false;
        }

        public bool IsAlive() => IsAlive(true);

        // This system, and with withChildren those below it.
        private IEnumerable<ParticleSystem> Systems(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.isPlaying = true;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._particles.Clear();
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps._particles.Clear();
        }

        // Emits count particles with the main module's start values, at the system's place.
        public void Emit(int count)
        {
            for (int i = 0; i < count && _particles.Count < _main.maxParticles; i++)
                _particles.Add(NewParticle());
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && _particles.Count < _main.maxParticles; i++)
                _particles.Add(emitParams.Apply(NewParticle()));
        }

        private Particle NewParticle()
        {
            float life = _main.startLifetime.Pick(Random);
            Color c = _main.startColor.colorMax;
            return new Particle
            {
                position = transform.position,
                startLifetime = life,
                remainingLifetime = life,
                startSize = _main.startSize.Pick(Random),
                rotation = _main.startRotation.Pick(Random),
                startColor = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), (byte)(c.a * 255f)),
            };
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, -1);

        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(_particles.Count, particles.Length);
            if (size >= 0) n = Math.Min(n, size);
            for (int i = 0; i < n; i++) particles[i] = _particles[i];
            return n;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        public void SetParticles(Particle[] particles, int size)
        {
            _particles.Clear();
            for (int i = 0; i < size && i < particles.Length && i < _main.maxParticles; i++) _particles.Add(particles[i]);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
