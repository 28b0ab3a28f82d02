/*
 * Rain as a FallingWeather: it supplies three ring-shaped particle layers, a wind drift, a tint
 * that darkens with the dark, and a splash pass after each fall. Splashes have their own particle
 * system, built lazily once ParticleLayer's shared material exists. Each frame a fractional budget
 * becomes downward raycasts around the eye, and each hit emits a few droplets. Restore clears the
 * droplets, and Destroy frees the system with its material copy.
 */
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    // Rain's weather object: streaks falling near the eye and further
    // out, and little splashes where drops hit ground - all from the
    // mechanism FallingWeather already had.
    internal sealed class Rain : FallingWeather
    {
        private const float DriftAtCalm = 0.3f;
        private const float DriftPerKmh = 0.12f;

        internal Rain(EnvironmentController environment)
            : base(environment, WeatherKind.Rain, "rain")
        {
        }

        public override string Name { get { return "Rain"; } }

        protected override ParticleLayer CreateLayer()
        {
            // The outer radii are 15, 45 and 120 m, with clearances of 2, 15 and 45 m. At a layer
            // density of 1, ParticleLayer's count gives about 1333 drops near (π(15²−2²)×16×0.12),
            // 905 mid (π(45²−15²)×40×0.004) and 544 far (π(120²−45²)×70×0.0002).
            return new ParticleLayer("LightGreen rain",
                new ParticleLayer.Spec
                {
                    Name = "near", Width = 30f, Height = 16f, Lift = 4f,
                    Density = 0.12f, Fall = 8f,
                    MinSize = 0.016f, MaxSize = 0.026f,
                    MaxScreenSize = 0.005f,
                    Alpha = 0.5f, Stretch = 0.06f,
                    Clearance = 2f,
                },
                new ParticleLayer.Spec
                {
                    Name = "mid", Width = 90f, Height = 40f, Lift = 10f,
                    Density = 0.004f, Fall = 9f,
                    Clearance = 15f,
                    MinSize = 0.03f, MaxSize = 0.045f,
                    MaxScreenSize = 0.004f,
                    Alpha = 0.35f, Stretch = 0.08f,
                },
                new ParticleLayer.Spec
                {
                    Name = "far", Width = 240f, Height = 70f, Lift = 25f,
                    Density = 0.0002f, Fall = 10f,
                    MinSize = 0.15f, MaxSize = 0.2f,
                    MaxScreenSize = 0.006f,
                    Alpha = 0.16f, Stretch = 0.1f,
                    Clearance = 45f,
                });
        }

        // Drift with the game's wind: a little even at calm, more per km/h.
        protected override Vector2 WindTarget()
        {
            // At 10 km/h the direction is scaled by 0.3 + 0.12 × 10 = 1.5; at calm it is still
            // scaled by 0.3.
            return GameWind.Direction *
                (DriftAtCalm + DriftPerKmh * GameWind.SpeedKmh);
        }

        // The falling colour: cooler than white, dimmed with the dark.
        private static readonly Color RainColor = new Color(0.72f, 0.78f, 0.88f);

        protected override Color ColorAt(float darkness)
        {
            // Lerp clamps darkness to 0..1: at 0 the colour stays RainColor, at 0.5 it is scaled
            // by 0.675, and at 1 by 0.35. Multiplying a Color scales alpha too, so darker rain is
            // also fainter.
            return RainColor * Mathf.Lerp(1f, 0.35f, darkness);
        }

        protected override void AfterFall(Camera camera, float strength, Color color)
        {
            Splash(camera, strength, color);
        }

        // Splashes where rays cast down around the eye hit ground.
        private const float SplashesPerSecond = 1200f;
        private const float SplashRadius = 15f;
        private ParticleSystem _splashes;
        private float _splashDebt;

        private const int DropletsPerSplash = 3;

        private void Splash(UnityEngine.Camera camera, float strength, Color color)
        {
            if (camera == null || !EnsureSplashes()) return;

            // The budget carries fractions between frames. At strength 0.5 and 1/144 s a frame it
            // grows by about 4.17, so 4 splashes go out and 0.17 waits for the next frame. At most
            // 60 are cast per frame, and because only the fraction is kept, any excess over 60 is
            // dropped rather than carried.
            _splashDebt += SplashesPerSecond * strength * Time.deltaTime;
            int due = Mathf.Min(Mathf.FloorToInt(_splashDebt), 60);
            _splashDebt -= Mathf.FloorToInt(_splashDebt);

            var eye = camera.transform.position;
            for (int i = 0; i < due; i++)
            {
                Vector2 flat = LocalRandom.InsideUnitCircle * SplashRadius;
                RaycastHit hit;
                // The ray starts 20 m above the eye and reaches 60 m, so it finds ground down to
                // 40 m below the eye and passes through trigger colliders. A miss simply gives no
                // splash.
                if (!Physics.Raycast(new Vector3(eye.x + flat.x, eye.y + 20f, eye.z + flat.y), Vector3.down,
                    out hit, 60f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    continue;

                for (int j = 0; j < DropletsPerSplash; j++)
                {
                    Vector2 outward = LocalRandom.InsideUnitCircle * 0.8f;
                    // Each droplet starts 2 cm out along the hit normal so it isn't inside the
                    // surface. It rises at 1.2–2.2 m/s under full gravity and spreads sideways at
                    // up to 0.8 m/s.
                    _splashes.Emit(new ParticleSystem.EmitParams
                    {
                        position = hit.point + hit.normal * 0.02f,
                        velocity = new Vector3(outward.x, LocalRandom.Range(1.2f, 2.2f), outward.y),
                        startSize = LocalRandom.Range(0.02f, 0.035f),
                        startLifetime = LocalRandom.Range(0.2f, 0.32f),
                        startColor = new Color(color.r, color.g, color.b, 0.6f),
                    }, 1);
                }
            }

            if (!_splashes.gameObject.activeSelf) _splashes.gameObject.SetActive(true);
        }

        // Little drops that jump out from the impact and die within a
        // third of a second.
        private bool EnsureSplashes()
        {
            if (_splashes != null) return true;
            // This uses the same lookup as the layers. It returns null until the game's material
            // or the URP shader is found, so the build is simply retried on a later frame.
            var material = ParticleLayer.SharedMaterial();
            if (material == null) return false;

            var go = new GameObject("LightGreen rain: splashes") { hideFlags = HideFlags.DontSave };
            Object.DontDestroyOnLoad(go);
            _splashes = go.AddComponent<ParticleSystem>();
            _splashes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _splashes.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 1f;
            main.maxParticles = DropletsPerSplash * 500;
            main.startSpeed = 0f;   // the velocity is set per emit

            var emission = _splashes.emission;
            emission.enabled = false;   // only the bursts emit

            var shape = _splashes.shape;
            shape.enabled = false;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.maxParticleSize = 0.004f;   // the veil's own cap (see ParticleLayer)
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // A copy of the layers' shared material.
            var mat = new Material(material) { name = "LightGreen rain: splashes", hideFlags = HideFlags.DontSave };
            renderer.sharedMaterial = mat;

            _splashes.Play();
            return true;
        }

        public override void Restore()
        {
            base.Restore();
            StopSplashes();
        }

        private void StopSplashes()
        {
            if (_splashes == null) return;
            _splashes.Clear();
            _splashDebt = 0f;
        }

        internal override void Destroy()
        {
            base.Destroy();
            if (_splashes != null)
            {
                // The renderer's material is the copy made in EnsureSplashes. Destroying the
                // GameObject would not free it, so it goes first, while the renderer can still be
                // reached.
                Object.Destroy(_splashes.GetComponent<ParticleSystemRenderer>().sharedMaterial);
                Object.Destroy(_splashes.gameObject);
            }
            _splashes = null;
        }

    }
}
