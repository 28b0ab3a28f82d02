/*
 * The constructor builds two flake textures and hands FallingWeather a ParticleLayer of four specs
 * running from near to far. Each layer is wider and taller than the one before, with more lift and
 * a faster fall. The overrides supply a drift target from the game wind and a flake colour for a
 * given darkness. Destroy lets the base clean up first, then releases both textures, which this
 * instance owns.
 */
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems;

// Snowflakes from two flake atlases, a soft one for the nearest layer and a crisp one for
// the rest. Four depth layers. Flakes glow by day and dim with a cool tint at night, and
// drift with the game's wind.
internal sealed class Snow : FallingWeather
{
    private static readonly Color NightTint = new Color(0.80f, 0.88f, 1.00f);
    private const float DriftAtCalm = 0.25f;
    private const float DriftPerKmh = 0.09f;
    private const float DayGlow = 1.15f;
    private const float NightDim = 0.35f;

    private readonly Texture2D _crisp;
    private readonly Texture2D _soft;

    internal Snow(EnvironmentController environment) : base(environment, WeatherKind.Snow, "snow")
    {
        // The crisp atlas is made at softness 0.03, the soft one at 0.35.
        _crisp = Atlas("LightGreen snowflakes", 0.03f, 17);
        _soft = Atlas("LightGreen snowflakes (soft)", 0.35f, 29);
        // Only the near layer uses the soft atlas, and the far layer is the only one with no sway
        // or spin set.
        Layer = new ParticleLayer("LightGreen snow", new[]
        {
            new ParticleLayer.Spec
            {
                Name = "near", Width = 14f, Height = 8f, Lift = 1.5f, Density = 0.024f,
                Fall = 0.9f, MinSize = 0.06f, MaxSize = 0.11f, MaxScreenSize = 0.04f,
                Alpha = 0.85f, Texture = _soft, Tiles = 2, Sway = 0.35f, Spin = 0.6f,
            },
            new ParticleLayer.Spec
            {
                Name = "close", Width = 20f, Height = 10f, Lift = 2f, Density = 0.11f,
                Fall = 1.0f, MinSize = 0.08f, MaxSize = 0.13f, MaxScreenSize = 0.025f,
                Alpha = 1f, Texture = _crisp, Tiles = 2, Sway = 0.3f, Spin = 0.7f,
            },
            new ParticleLayer.Spec
            {
                Name = "main", Width = 50f, Height = 24f, Lift = 6f, Density = 0.06f,
                Fall = 1.1f, MinSize = 0.07f, MaxSize = 0.12f, MaxScreenSize = 0.02f,
                Alpha = 1f, Texture = _crisp, Tiles = 2, Sway = 0.3f, Spin = 0.8f,
            },
            new ParticleLayer.Spec
            {
                Name = "far", Width = 160f, Height = 50f, Lift = 18f, Density = 0.0006f,
                Fall = 1.4f, MinSize = 0.35f, MaxSize = 0.55f, MaxScreenSize = 0.004f,
                Alpha = 0.8f, Texture = _crisp, Tiles = 2
            }
        });
    }

    public override string Name => "Snow";

    protected override Vector2 WindTarget()
    {
        // For example, a 10 km/h wind gives a drift of 0.25 + 0.9 = 1.15 along the wind direction,
        // and calm air still drifts by 0.25.
        return GameWind.Direction * (DriftAtCalm + DriftPerKmh * GameWind.SpeedKmh);
    }

    protected override Color ColorAt(float darkness)
    {
        // By day the flakes are brighter than white, at 1.15. For example, darkness 0.5 gives a
        // scale of 0.75 and a tint of (0.9, 0.94, 1), which makes the colour (0.675, 0.705, 0.75).
        float scale = Mathf.Lerp(DayGlow, NightDim, darkness);
        Color tint = Color.Lerp(Color.white, NightTint, darkness);
        return new Color(tint.r * scale, tint.g * scale, tint.b * scale, 1f);
    }

    internal override void Destroy()
    {
        base.Destroy();
        if (_crisp != null) Object.Destroy(_crisp);
        if (_soft != null) Object.Destroy(_soft);
    }

    private static Texture2D Atlas(string name, float softness, int seed)
    {
        float[] values = FlakeArt.Atlas(64, 2, softness, seed);
        return TextureArt.Make(name, values, 128);
    }
}
