using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    /// <summary>
    /// Cartoon rain: pale streaks in three layers, near to far, leaning with the game's wind and dimming as the
    /// scene darkens.
    /// </summary>
    internal sealed class CartoonRain : FallingWeather
    {
        internal CartoonRain(EnvironmentController environment)
            : base(environment, WeatherKind.CartoonRain, "cartoonrain")
        {
            // A round drop, stretched into a narrow streak as it falls; each layer further out is wider, sparser,
            // larger and fainter.
            _disc = TextureArt.Make("LightGreen cartoon rain: streak", RainArt.Disc(32), 32);
            Layer = new ParticleLayer("LightGreen cartoon rain", new[]
            {
                new ParticleLayer.Spec
                {
                    Name = "near", Width = 30f, Height = 16f, Lift = 4f, Density = 0.08f, Fall = 10f,
                    MinSize = 0.025f, MaxSize = 0.035f, MaxScreenSize = 0.006f, Alpha = 0.85f,
                    Stretch = 0.06f, Texture = _disc, Clearance = 3f,
                },
                new ParticleLayer.Spec
                {
                    Name = "mid", Width = 90f, Height = 40f, Lift = 10f, Density = 0.003f, Fall = 11f,
                    MinSize = 0.06f, MaxSize = 0.08f, MaxScreenSize = 0.006f, Alpha = 0.7f,
                    Stretch = 0.10f, Texture = _disc, Clearance = 15f,
                },
                new ParticleLayer.Spec
                {
                    Name = "far", Width = 240f, Height = 70f, Lift = 25f, Density = 0.00015f, Fall = 12f,
                    MinSize = 0.22f, MaxSize = 0.28f, MaxScreenSize = 0.008f, Alpha = 0.35f,
                    Stretch = 0.12f, Texture = _disc, Clearance = 45f,
                },
            });
        }

        public override string Name => "Cartoon rain";

        protected override Vector2 WindTarget() =>
            (GameWind.Direction.sqrMagnitude > 0.0001f ? GameWind.Direction.normalized : CalmLean)
                * Mathf.Max(LeastLean, DriftAtCalm + DriftPerKmh * GameWind.SpeedKmh);

        /// <summary>
        /// Full brightness at darkness 0, 40% at 1 and 70% at 0.5. Lerp clamps, so darkness past 1
        /// stays at 40%.
        /// </summary>
        protected override Color ColorAt(float darkness) => StreakColor * Mathf.Lerp(1f, 0.4f, darkness);

        // Pale blue-white: cool, as rain -- a warm white streak would read as snow.
        private static readonly Color StreakColor = new(0.92f, 0.96f, 1f);
        /// <summary>
        /// Unit length (0.36 + 0.64 = 1), so with no wind the lean's size comes from the magnitude
        /// factor alone.
        /// </summary>
        private static readonly Vector2 CalmLean = new(0.6f, 0.8f);

        /// <summary>The drift with no wind and what each km/h of wind adds; the lean never falls under <see cref="LeastLean"/>.</summary>
        private const float DriftAtCalm = 0.3f;
        private const float DriftPerKmh = 0.12f;
        private const float LeastLean = 2.5f;
        private readonly Texture2D _disc;

        internal override void Destroy()
        {
            base.Destroy();
            // The texture was made by this class, so it is destroyed here after the base has torn
            // down the layers.
            if (_disc != null) Object.Destroy(_disc);
        }
    }
}
