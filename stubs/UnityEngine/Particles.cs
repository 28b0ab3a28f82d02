// Stand-in for UnityEngine's ParticleSystem, its modules, MinMaxCurve/MinMaxGradient and ParticleSystemRenderer:
// plain state only. Each module is an object holding its settings, so a module read from the system and then set
// changes the system, as Unity's struct views do; emitted particles are held in a list; nothing is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { World }
    public enum ParticleSystemScalingMode { Hierarchy }
    public enum ParticleSystemShapeType { Box, ConeVolume }
    public enum ParticleSystemNoiseQuality { Low }
    public enum ParticleSystemAnimationMode { Grid }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemRenderSpace { View }
    public enum ParticleSystemSortMode { None }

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
            public float constant => constantMax;
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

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
            public Color color => colorMax;
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // A particle keeps what its readers look at: where it is and its lifetimes.
        public struct Particle
        {
            public Vector3 position { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        // ---- modules ----
        // Only settings that something reads back start at a value of their own: the start lifetime and colour, which
        // the plugin copies and puts back, and emission, on unless turned off.

        public sealed class MainModule
        {
            public bool playOnAwake { get; set; }
            public bool loop { get; set; }
            public float duration { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; }
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            /// <summary>
            /// Left at 0, so both Emit overloads and SetParticles keep no particles until it is
            /// set; a new Unity system starts at 1000. Loop, duration, play on awake, start speed
            /// and start size likewise start at false or 0 here, not at Unity's defaults.
            /// </summary>
            public int maxParticles { get; set; }
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; }
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public float angle { get; set; }
            public float radius { get; set; }
            public float radiusThickness { get; set; }
            public float length { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 position { get; set; }
            public Vector3 scale { get; set; }
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve strength { get; set; }
            public float frequency { get; set; }
            public MinMaxCurve scrollSpeed { get; set; }
            public bool damping { get; set; }
            public int octaveCount { get; set; }
            public ParticleSystemNoiseQuality quality { get; set; }
        }

        public sealed class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
            public ParticleSystemAnimationMode mode { get; set; }
            public int numTilesX { get; set; }
            public int numTilesY { get; set; }
            public ParticleSystemAnimationType animation { get; set; }
            public MinMaxCurve frameOverTime { get; set; }
            public MinMaxCurve startFrame { get; set; }
            public int cycleCount { get; set; }
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();

        // ---- playing and particles ----

        private static readonly Random Random = new Random(1);
        private readonly List<Particle> _particles = new List<Particle>();

        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying && emission.enabled;
        public int particleCount => _particles.Count;

        // Playing, or still holding particles; with withChildren, any system below it too.
        public bool IsAlive(bool withChildren)
        {
            // Particles here never age or die, so after Stop with StopEmitting a system stays
            // alive until it is cleared; in Unity it stops being alive once its last particles run
            // out.
            foreach (ParticleSystem ps in Systems(withChildren))
                if (ps.isPlaying || ps._particles.Count > 0) return true;
            return false;
        }

        // This system, and with withChildren those below it.
        private IEnumerable<ParticleSystem> Systems(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.isPlaying = true;
        }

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

        // Emits count particles with the main module's start lifetime, at the system's place.
        public void Emit(int count)
        {
            // Every particle is put at the transform's position with only a lifetime. The shape,
            // start speed, size and colour are ignored, whereas Unity places particles by the
            // shape module and gives each one all its start values.
            for (int i = 0; i < count && _particles.Count < main.maxParticles; i++)
            {
                // Lifetimes come from one Random shared by all systems and seeded with 1, so every
                // run gives the same sequence, unlike Unity's per-system random seeds.
                float life = main.startLifetime.Pick(Random);
                _particles.Add(new Particle { position = transform.position, startLifetime = life, remainingLifetime = life });
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && _particles.Count < main.maxParticles; i++)
            {
                // Position and lifetime are used as they stand even if never set, so an unset
                // lifetime gives particles of lifetime 0 at the origin; in Unity a field left
                // unset in EmitParams falls back to the system's own value. Velocity, size and
                // colour are dropped.
                float life = emitParams.startLifetime;
                _particles.Add(new Particle { position = emitParams.position, startLifetime = life, remainingLifetime = life });
            }
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, -1);

        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(_particles.Count, particles.Length);
            if (size >= 0) n = Math.Min(n, size);
            for (int i = 0; i < n; i++) particles[i] = _particles[i];
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            _particles.Clear();
            // Every particle is kept, even one whose remaining lifetime is 0 or less, so it still
            // counts in particleCount and IsAlive; Unity removes such particles.
            for (int i = 0; i < size && i < particles.Length && i < main.maxParticles; i++) _particles.Add(particles[i]);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float maxParticleSize { get; set; }
    }
}
