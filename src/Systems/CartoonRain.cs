/*
 * Supplies FallingWeather with cartoon rain: three particle layers that share one generated disc
 * texture, a drift that follows the game's wind, and a streak colour that dims with darkness.
 */
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems;

internal sealed class CartoonRain : FallingWeather
{
    Texture2D _disc;

    internal CartoonRain(EnvironmentController environment)
        : base(environment, WeatherKind.CartoonRain, "cartoonrain")
    {
    }

    protected override ParticleLayer CreateLayer()
    {
        // The texture is made here and owned by this instance; Destroy frees it.
        _disc = TextureArt.Make("LightGreen cartoon rain: streak", RainArt.Disc(32), 32);

        // Going outward, each layer covers a larger, taller area with far lower density, larger
        // and fainter particles, and more stretch.
        return new ParticleLayer("LightGreen cartoon rain", new[]
        {
            new ParticleLayer.Spec
            {
                Name = "near", Width = 30f, Height = 16f, Lift = 4f, Density = 0.08f, Fall = 10f,
                MinSize = 0.025f, MaxSize = 0.035f, MaxScreenSize = 0.006f, Alpha = 0.85f, Stretch = 0.06f, Texture = _disc,
                Clearance = 3f },
            new ParticleLayer.Spec
            {
                Name = "mid", Width = 90f, Height = 40f, Lift = 10f, Density = 0.003f, Fall = 11f,
                MinSize = 0.06f, MaxSize = 0.08f, MaxScreenSize = 0.006f, Alpha = 0.7f, Stretch = 0.1f, Texture = _disc,
                Clearance = 15f },
            new ParticleLayer.Spec
            {
                Name = "far", Width = 240f, Height = 70f, Lift = 25f, Density = 0.00015f, Fall = 12f,
                MinSize = 0.22f, MaxSize = 0.28f, MaxScreenSize = 0.008f, Alpha = 0.35f, Stretch = 0.12f, Texture = _disc,
                Clearance = 45f },
        });
    }

    static readonly Color StreakColor = new(0.92f, 0.96f, 1f);
    static readonly Vector2 CalmLean = new(0.6f, 0.8f);
    const float DriftAtCalm = 0.3f;
    const float DriftPerKmh = 0.12f;
    const float LeastLean = 2.5f;

    public override string Name => "Cartoon rain";

    /// <summary>
    /// Worked drift: in calm air the lean is (0.6, 0.8), a unit vector, times max(2.5, 0.3), giving
    /// (1.5, 2.0). At 30 km/h the length is 0.3 + 3.6 = 3.9. LeastLean wins up to about 18.3 km/h.
    /// </summary>
    protected override Vector2 WindTarget() =>
        (GameWind.Direction.sqrMagnitude > 1e-4f ? GameWind.Direction.normalized : CalmLean) 
        * Mathf.Max(LeastLean, DriftAtCalm + DriftPerKmh * GameWind.SpeedKmh);

    /// <summary>
    /// Lerp clamps darkness to 0..1, and the multiply scales alpha too: at darkness 0.5 the factor
    /// is 0.7, giving (0.644, 0.672, 0.7, 0.7).
    /// </summary>
    protected override Color ColorAt(float darkness) => StreakColor * Mathf.Lerp(1f, 0.4f, darkness);

    internal override void Destroy()
    {
        base.Destroy();
        if (_disc != null)
        {
            // Nulled afterwards, so a second Destroy frees nothing twice.
            UnityEngine.Object.Destroy(_disc);
        }

        _disc = null;
    }
}
