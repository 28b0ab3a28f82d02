using System.Collections.Generic;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LightGreen.Systems
{
    // A particle layer drawn with the game's own particle shader (URP
    // "Particles/Unlit" alpha-blended, with a texture from the game's own
    // assets) where the effect supplies one. A layer is a set of particle
    // systems rather than one.
    internal sealed class ParticleLayer
    {
        // ---- material ---------------------------------------------------

        private const string ShaderName = "Universal Render Pipeline/Particles/Unlit";
        private const string GameMaterialName = "ParticlesUnlit";

        // ---- specification ------------------------------------------------

        internal struct Spec
        {
            internal string Name;
            internal float Width;
            internal float Height;
            internal float Lift;          // up from the eye
            internal float Density;       // particles per cubic metre
            internal float Fall;          // the straight fall (m/s)
            internal float MinSize;
            internal float MaxSize;
            internal float MaxScreenSize; // cap on the on-screen size
            internal float Alpha;         // of the tint
            internal float Stretch;       // along its fall, proportional to speed
            internal Texture2D Texture;   // alpha drop (game assets), null = soft circle
            internal int Tiles;           // >1: Texture is a sheet of Tiles x Tiles frames, one random per particle
            internal float Sway;          // the wind's turbulence (noise)
            internal float Spin;          // rotation speed

            // A ring: the horizontal volume is an ANNULUS - Width is the
            // OUTER diameter, Clearance the radius no particle starts
            // within. 0 = a box, for mist and dust.
            internal float Clearance;     // metres
        }

        /// <summary>
        /// Each spec becomes one particle system, in order, so index i in _specs, _systems,
        /// _materials and _counts always refers to the same layer.
        /// </summary>
        internal ParticleLayer(string rootName, params Spec[] specs)
        {
            _rootName = rootName;
            _specs = specs;
        }

        internal bool Running { get; private set; }

        // ---- per frame ----------------------------------------------------

        // A camera that moves further than this in one frame gets the
        // layer refilled around it.
        private const float CutDistance = 25f;

        /// <summary>
        /// density scales every spec's own Density. Zero or less, or no camera, stops the layer
        /// instead of thinning it. Until a material can be found nothing is built and each call
        /// just returns.
        /// </summary>
        internal void Update(Camera camera, float density, Color color, Vector2 wind)
        {
            if (camera == null || density <= 0f) { Stop(); return; }
            if (!EnsureBuilt()) return;

            var eye = camera.transform.position;
            // The first frame after a stop also counts as a move, so the layer starts out full.
            // The distance is compared in squares: 25 m, or 625.
            bool moved = !Running || (eye - _lastCamera).sqrMagnitude > CutDistance * CutDistance;
            // A change of 0.01 or less leaves counts and rates alone. Because _density is only
            // stored when a change is taken, a slow drift still builds up until it passes the
            // threshold.
            bool densityChanged = Mathf.Abs(density - _density) > 0.01f;

            _lastCamera = eye;
            if (!_root.activeSelf) _root.SetActive(true);

            for (int i = 0; i < _systems.Count; i++)
            {
                var spec = _specs[i];
                var ps = _systems[i];

                // Rings lean into the wind along the slant of the fall.
                if (spec.Clearance > 0f)
                {
                    // The emitter is set upwind by Lift * wind / Fall so that slanting drops
                    // arrive around the eye. For example, wind (3, 0), Fall 8 and Lift 4 give dir
                    // (-0.375, 1, 0) and an offset of (-1.5, 4, 0).
                    var dir = new Vector3(-wind.x, spec.Fall, -wind.y) / Mathf.Max(0.1f, spec.Fall);
                    ps.transform.SetPositionAndRotation(
                        eye + dir * spec.Lift, Quaternion.FromToRotation(Vector3.up, dir.normalized));
                }
                else
                {
                    ps.transform.position = eye + Vector3.up * spec.Lift;
                }

                // This must run before Fill below. On the first frame _density is -1, so the
                // counts are set here and then used to fill.
                if (densityChanged) _counts[i] = SetDensity(ps, spec, density);

                // Velocity: the wind across, the fall down, each varied
                // per particle.
                var velocity = ps.velocityOverLifetime;
                velocity.x = new ParticleSystem.MinMaxCurve(wind.x * 0.8f, wind.x * 1.2f);
                // The fall ranges from 0.75 to 1.25 of Fall. The mean stays at Fall, so Lifetime
                // still matches the layer's height.
                velocity.y = new ParticleSystem.MinMaxCurve(-spec.Fall * 1.25f, -spec.Fall * 0.75f);
                velocity.z = new ParticleSystem.MinMaxCurve(wind.y * 0.8f, wind.y * 1.2f);

                var baked = color;
                // Only alpha is scaled by the spec. The tint is set on each layer's own material,
                // once per frame.
                baked.a *= spec.Alpha;
                _materials[i].SetColor(BaseColor, baked);

                // A run that starts, or a camera that jumped, gets the
                // layer rebuilt - cleared, then filled to age - and
                // started.
                if (moved)
                {
                    // Fill clears the system first, so it is only done on a move. Ordinary frames
                    // keep their particles.
                    Fill(ps, _counts[i]);
                    ps.Play(true);
                }
                else if (!ps.isPlaying) ps.Play(true);
            }

            if (densityChanged) _density = density;
            Running = true;
        }

        // A particle lives as long as it takes to fall the layer's height.
        private static float Lifetime(Spec spec) => spec.Height / Mathf.Max(0.1f, spec.Fall);

        // Filled to its age from the first moment, not emitted into: the
        // weather is under way already, and an emitter starts empty - so
        // without this a sheet pops into existence and slides down the
        // sky to meet the rain that's already there.
        private ParticleSystem.Particle[] _fill = new ParticleSystem.Particle[0];

        /// <summary>
        /// Clears the system, emits count particles through the shape, then gives each one a random
        /// part of its lifetime.
        /// </summary>
        private void Fill(ParticleSystem ps, int count)
        {
            ps.Clear(true);
            if (count <= 0) return;

            ps.Emit(count);
            if (_fill.Length < count) _fill = new ParticleSystem.Particle[count];
            // read can be below count when maxParticles is lower than count.
            int read = ps.GetParticles(_fill, count);
            for (int i = 0; i < read; i++)
                _fill[i].remainingLifetime = _fill[i].startLifetime *
                    (0.02f + 0.98f * LocalRandom.Value);
            ps.SetParticles(_fill, read);
        }

        private static int SetDensity(ParticleSystem ps, Spec spec, float density)
        {
            float life = Lifetime(spec);
            float outer = spec.Width * 0.5f;
            // The clearance never takes more than nine tenths of the
            // outer radius.
            float clearance = Mathf.Min(spec.Clearance, outer * 0.9f);
            // For example, near rain: outer 15, clearance 2, area = π(225 - 4) ≈ 694 m². Times
            // height 16 and Density 0.12 at density 1, that gives about 1333 particles.
            float area = spec.Clearance > 0f
                ? (Mathf.PI * (outer * outer - clearance * clearance))
                : spec.Width * spec.Width;
            float count = area * spec.Height * spec.Density * density;
            var main = ps.main;
            // 30% headroom plus 16, so random emission peaks are not cut off.
            main.maxParticles = Mathf.CeilToInt(count * 1.3f) + 16;
            // Rate from the count.
            var emission = ps.emission;
            // Lifetimes run from half to the whole fall, a mean of 0.75 * life. Emitting count per
            // mean lifetime keeps about count alive. Near rain: 1333 / 1.5 s ≈ 889 per second.
            emission.rateOverTime = count / (life * 0.75f);
            return Mathf.RoundToInt(count);
        }

        // ---- build ----------------------------------------------------------

        private bool EnsureBuilt()
        {
            // Built once. With no material it returns false, and the next Update tries again.
            if (_root != null) return true;
            var material = FindMaterial();
            if (material == null) return false;

            _root = new GameObject(_rootName) { hideFlags = HideFlags.DontSave };
            Object.DontDestroyOnLoad(_root);
            // Kept inactive until the first Update positions and fills it.
            _root.SetActive(false);

            for (int i = 0; i < _specs.Length; i++)
            {
                _systems.Add(Build(_specs[i], material));
                _counts.Add(0);
            }
            // -1 makes the first Update see a density change and set the counts.
            _density = -1f;
            return true;
        }

        private ParticleSystem Build(Spec spec, Material source)
        {
            var go = new GameObject(_rootName + ": " + spec.Name) { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(_root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared so nothing is emitted until Update fills it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            float life = Lifetime(spec);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 10f;
            // In world space, particles already falling stay where they are when the emitter
            // follows the camera. Only new ones start at the new place.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            // Varied ages: lifetimes between half and the whole fall.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.5f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(spec.MinSize, spec.MaxSize);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = Color.white;

            var shape = ps.shape;
            shape.enabled = true;
            if (spec.Clearance > 0f)
            {
                // A ring: a cone volume with the clearance cut out of its
                // middle.
                float outer = spec.Width * 0.5f;
                shape.shapeType = ParticleSystemShapeType.ConeVolume;
                // An angle of 0 turns the cone into a straight cylinder.
                shape.angle = 0f;
                shape.radius = outer;
                // radiusThickness is the outer share of the radius that particles start in. Near
                // rain: 1 - 2/15 ≈ 0.87. Capping the clearance at 0.9 of the outer radius keeps at
                // least 0.1.
                shape.radiusThickness = 1f - Mathf.Min(spec.Clearance, outer * 0.9f) / outer;
                shape.length = spec.Height;
                // The rotation points the cone's axis up. The offset of half the height centres
                // the cylinder on the transform.
                shape.rotation = new Vector3(-90f, 0f, 0f);
                shape.position = new Vector3(0f, -spec.Height * 0.5f, 0f);
                shape.scale = Vector3.one;
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Box;
                // A box centred on the transform: Width by Height by Width.
                shape.scale = new Vector3(spec.Width, spec.Height, spec.Width);
            }

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            // The velocity is in world space, so a ring's tilt does not tilt its fall.
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(-spec.Fall, -spec.Fall);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            if (spec.Sway > 0f)
            {
                var noise = ps.noise;
                noise.enabled = true;
                noise.separateAxes = false;
                noise.strength = spec.Sway;
                noise.frequency = 0.35f;
                noise.scrollSpeed = 0.15f;
                noise.damping = true;
                noise.octaveCount = 1;
                noise.quality = ParticleSystemNoiseQuality.Low;
            }

            if (spec.Spin > 0f)
            {
                var spin = ps.rotationOverLifetime;
                spin.enabled = true;
                spin.z = new ParticleSystem.MinMaxCurve(-spec.Spin, spec.Spin);
            }

            if (spec.Texture != null && spec.Tiles > 1)
            {
                var sheet = ps.textureSheetAnimation;
                sheet.enabled = true;
                sheet.mode = ParticleSystemAnimationMode.Grid;
                sheet.numTilesX = spec.Tiles;
                sheet.numTilesY = spec.Tiles;
                sheet.animation = ParticleSystemAnimationType.WholeSheet;
                // A zero frame rate holds each particle on its start frame.
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                // Just under Tiles², so the frame index never reaches one past the last tile.
                sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, spec.Tiles * spec.Tiles - 0.001f);
                sheet.cycleCount = 1;
            }

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            if (spec.Stretch > 0f)
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = spec.Stretch;
                renderer.lengthScale = 1f;
                // Only the particle's own velocity stretches it; camera motion does not.
                renderer.cameraVelocityScale = 0f;
            }
            else
            {
                // Plain billboards facing the view.
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.alignment = ParticleSystemRenderSpace.View;
            }
            renderer.sortMode = ParticleSystemSortMode.None;
            // Unity takes this as a fraction of the viewport size.
            renderer.maxParticleSize = spec.MaxScreenSize;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // A copy of the source material per system, with its own
            // texture where it has one, tinted once per frame (the same
            // colour for every one of its particles).
            var mat = new Material(source) { name = _rootName + ": " + spec.Name, hideFlags = HideFlags.DontSave };
            if (spec.Texture != null) mat.SetTexture(BaseMap, spec.Texture);
            renderer.sharedMaterial = mat;
            _materials.Add(mat);

            return ps;
        }

        // ---- disabling -------------------------------------------------

        internal void Stop()
        {
            // Already stopped is a no-op; Destroy calls this regardless.
            if (!Running) return;
            foreach (var ps in _systems)
                if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_root != null) _root.SetActive(false);
            Running = false;
        }

        internal void Destroy()
        {
            Stop();
            // The root takes its child systems with it. The per-system materials were created with
            // new and are destroyed separately.
            if (_root != null) Object.Destroy(_root);
            foreach (var m in _materials) if (m != null) Object.Destroy(m);
            _root = null;
            _systems.Clear();
            _materials.Clear();
            _counts.Clear();
            // Everything is reset so a later Update builds again from scratch.
            _fill = new ParticleSystem.Particle[0];
            _density = -1f;
        }

        // ---- material ---------------------------------------------------

        internal static Material SharedMaterial() => FindMaterial();

        private const string BaseMap = "_BaseMap";
        private const string BaseColor = "_BaseColor";

        private static Material _source;
        private static Texture2D _softDot;
        private static bool _loggedSource;

        /// <summary>Destroys the shared material and soft dot; the next layer makes them anew.</summary>
        internal static void DestroyShared()
        {
            if (_source != null) Object.Destroy(_source);
            if (_softDot != null) Object.Destroy(_softDot);
            _source = null;
            _softDot = null;
        }

        // The game's own, found in the live resources - a scene's
        // materials load with the scene, so this is checked on first
        // use, and again after a little while if it wasn't there yet.
        private static Material FindMaterial()
        {
            if (_source != null) return _source;
            // Searches are throttled to one every 2 seconds of unscaled time, so they still happen
            // while the game is paused.
            if (Time.unscaledTime < _nextLook)
                return null;
            _nextLook = Time.unscaledTime + 2f;

            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.name != GameMaterialName ||
                    m.shader == null || m.shader.name != ShaderName)
                    continue;
                // A copy, so nothing done to it touches the game's own material.
                _source = new Material(m) { name = "LightGreen particles", hideFlags = HideFlags.HideAndDontSave };
                Log("the game's own particle material");
                return _source;
            }

            // Not found: the bare shader, transparent and alpha-blended,
            // with a soft dot of our own.
            var shader = Shader.Find(ShaderName);
            // With no shader, EnsureBuilt fails and the search is repeated after the throttle.
            if (shader == null) return null;
            _source = new Material(shader) { name = "LightGreen particles", hideFlags = HideFlags.HideAndDontSave };
            _source.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _source.SetFloat("_Surface", 1f);
            _source.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            _source.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            _source.SetFloat("_ZWrite", 0f);
            // 3000 is Unity's transparent queue, drawn after opaque geometry.
            _source.renderQueue = 3000;
            _source.SetTexture(BaseMap, _softDot = SoftDot());
            Log("URP's particle shader with a soft dot (the game's particle material wasn't found)");
            return _source;
        }

        private static float _nextLook;
        private const int DotSize = 64;

        private static void Log(string what)
        {
            // Logged only for the first source found.
            if (_loggedSource) return;
            _loggedSource = true;
            Plugin.Log.LogInfo("Weather particles: drawn with " + what + ".");
        }

        private static UnityEngine.Texture2D SoftDot()
        {
            var pixels = new float[DotSize * DotSize * 4];
            for (int y = 0; y < DotSize; y++)
                for (int x = 0; x < DotSize; x++)
                {
                    // Pixel centres mapped to -1..1, so the dot is symmetric across the texture.
                    float dx = (x + 0.5f) / DotSize * 2f - 1f;
                    float dy = (y + 0.5f) / DotSize * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // A smoothstep of the distance from the edge. The centre is near 1, a point
                    // halfway out is 0.5, and the rim and corners are 0.
                    float a = r * r * (3f - 2f * r);
                    int i = (y * DotSize + x) * 4;
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = 1f;
                    pixels[i + 3] = a;
                }
            return TextureArt.Make("LightGreen soft dot", pixels, DotSize);
        }

        // ---- state ------------------------------------------------------

        private readonly Spec[] _specs;
        private readonly string _rootName;
        private readonly List<ParticleSystem> _systems = new List<ParticleSystem>();
        private readonly List<Material> _materials = new List<Material>();
        private readonly List<int> _counts = new List<int>();
        private GameObject _root;
        private float _density = -1f;
        private Vector3 _lastCamera;
    }
}
