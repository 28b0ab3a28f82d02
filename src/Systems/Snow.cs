/*
 * Falling snow as a FallingWeather of the Snow kind. CreateLayer builds two flake atlases and
 * hands four layer specs to a single ParticleLayer. WindTarget and ColorAt supply the drift and
 * the colour the base class asks for. Destroy frees both atlases after the base's own Destroy has
 * run.
 */
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    // Snow over the course, drawn in four layers:
    //   - a low near layer, soft-edged and slow in the foreground
    //   - a close layer in front of the player
    //   - the main layer over a wider box
    //   - a far layer of sparse, larger flakes over the widest box
    // Brightness and tint follow the darkness of the night.
    internal sealed class Snow : FallingWeather
    {
        /// <summary>
        /// Sharp-edged atlas shared by the close, main and far layers.
        /// </summary>
        private Texture2D _crisp;
        /// <summary>
        /// Soft-edged atlas used only by the near layer.
        /// </summary>
        private Texture2D _soft;

        // How far the flakes drift with the game's wind - see FallingWeather.
        private const float DriftAtCalm = 0.25f;
        /// <summary>
        /// At 20 km/h the drift is 0.25 + 0.09 × 20 = 2.05 along the wind's direction.
        /// </summary>
        private const float DriftPerKmh = 0.09f;

        // Flakes are a little brighter than white by day and dimmed and
        // tinted blue at night.
        private const float DayGlow = 1.15f;
        private const float NightDim = 0.35f;

        /// <summary>
        /// At full darkness the flakes come out as (0.80, 0.88, 1) × 0.35, about (0.28, 0.31,
        /// 0.35).
        /// </summary>
        private static readonly Color NightTint = new Color(0.80f, 0.88f, 1f);

        internal Snow(EnvironmentController environment)
            : base(environment, WeatherKind.Snow, "snow") { }

        /// <summary>
        /// Makes new atlases each time it runs, and Destroy is what frees them.
        /// </summary>
        protected override ParticleLayer CreateLayer()
        {
            // The second argument sets edge softness: 0.03 for the crisp atlas and 0.35 for the
            // soft one, each with its own seed.
            _crisp = Atlas("LightGreen snowflakes", 0.03f, 17);
            _soft = Atlas("LightGreen snowflakes (soft)", 0.35f, 29);

            // Far flakes are larger but capped to a much smaller share of the screen, and the far
            // layer leaves Sway and Spin unset.
            return new ParticleLayer("LightGreen snow", new[]
            {
                // Low near layer - soft and slow, so there is a foreground
                new ParticleLayer.Spec { Name = "near", Width = 14, Height = 8, Lift = 1.5f,
                    Density = 0.024f, Fall = 0.9f, MinSize = 0.06f, MaxSize = 0.11f,
                    MaxScreenSize = 0.04f,
                    Alpha = 0.85f, Texture = _soft, Tiles = 2, Sway = 0.35f, Spin = 0.6f },
                // Close layer - in front of the player
                new ParticleLayer.Spec { Name = "close", Width = 20, Height = 10, Lift = 2f,
                    Density = 0.11f, Fall = 1.0f, MinSize = 0.08f, MaxSize = 0.13f,
                    MaxScreenSize = 0.025f,
                    Alpha = 1.0f, Texture = _crisp, Tiles = 2, Sway = 0.3f, Spin = 0.7f },
                // Main layer
                new ParticleLayer.Spec { Name = "main", Width = 50, Height = 24, Lift = 6f,
                    Density = 0.06f, Fall = 1.1f, MinSize = 0.07f, MaxSize = 0.12f,
                    MaxScreenSize = 0.02f, Alpha = 1.0f, Texture = _crisp, Tiles = 2, Sway = 0.3f, Spin = 0.8f },
                // Far layer - sparse, larger flakes over the widest box
                new ParticleLayer.Spec { Name = "far", Width = 160, Height = 50, Lift = 18f,
                    Density = 0.0006f, Fall = 1.4f, MinSize = 0.35f, MaxSize = 0.55f,
                    MaxScreenSize = 0.004f, Alpha = 0.8f, Texture = _crisp, Tiles = 2 }
            });
        }

        public override string Name => "Snow";

        protected override Vector2 WindTarget()
            => GameWind.Direction * (DriftAtCalm + DriftPerKmh * GameWind.SpeedKmh);

        protected override Color ColorAt(float darkness)
        {
            // Darkness 0 gives white at 1.15, and both the dimming and the blue tint follow
            // darkness linearly.
            float glow = Mathf.Lerp(DayGlow, NightDim, darkness);
            Color night = Color.Lerp(Color.white, NightTint, darkness);
            return new Color(night.r * glow, night.g * glow, night.b * glow);
        }

        internal override void Destroy()
        {
            // The null checks let this run when CreateLayer never ran, and clearing the fields
            // afterwards lets it run twice.
            base.Destroy();
            if (_crisp != null)
            {
                Object.Destroy(_crisp);
            }
            if (_soft != null)
            {
                Object.Destroy(_soft);
            }

            _crisp = _soft = null;
        }

        // A texture atlas of flakes with the given edge softness and seed.
        private static Texture2D Atlas(string name, float softness, int seed)
            => TextureArt.Make(name, FlakeArt.Atlas(64, 2, softness, seed), 128);
    }
}
