// Jobs 17 to 21: effect lights, lightning lights, city night, ball glow and footprints, through the plugin as the host
// joins it; and the light pool's ranking and the rules these rest on.
using System;
using System.Linq;
using HarmonyLib;
using LightGreen.Presets;
using LightGreen.Systems;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

/// <summary>
/// Drives the plugin's lights with HostRun commands and checks the Unity lights that result. Effect
/// kinds light in a set colour and go dark after their end command. Cart headlights trade places
/// with the cart's own lamps depending on the pipeline's additional-lights mode, and flashes dim
/// when the game's explosion flashes are off. Lightning, city night, ball glow and snow prints are
/// checked per scene and time of day. One test feeds the LightPool directly, reached by reflection,
/// to check its ranking. Pool lights are recognised by their name prefix through Lit.
/// </summary>
public class LightsTests
{
    /// <summary>
    /// Each case gives the command that starts the effect, the command or wait that ends it, and
    /// the expected RGB; Near allows 0.01 per channel.
    /// </summary>
    [Theory]
    [InlineData("effect FlameSmall", "wait 0.5", 1f, 0.58f, 0.28f)]
    [InlineData("effect fireball", "effect fireball end", 1f, 0.46f, 0.14f)]
    [InlineData("effect railgun start Blue", "effect railgun end", 0.5f, 0.82f, 1f)]
    [InlineData("effect switcheroo", "effect switcheroo end", 0.72f, 0.45f, 1f)]
    [InlineData("effect tether", "effect tether end", 0.72f, 0.45f, 1f)]
    [InlineData("effect cart on", "effect cart off", 1f, 0.96f, 0.86f)]
    [InlineData("effect mine", "wait 0.5", 1f, 0.15f, 0.1f)]
    [InlineData("effect thruster 0.5", "effect thruster 0", 1f, 0.36f, 0.08f)]
    [InlineData("effect geyser eruption", "effect geyser stop", 1f, 0.42f, 0.16f)]
    public void Each_effect_kind_lights_while_it_shows_and_goes_dark_after(string effect, string end, float r, float g, float b)
    {
        // Run returns the same HostRun, so the start commands chain straight into the using
        // declaration.
        using var run = new HostRun().Run(Forest, effect);
        Assert.Contains(Lit(), l => Near(l.color, new Color(r, g, b)));

        run.Run(end);
        Assert.Empty(Lit());
    }

    [Fact]
    public void Cart_headlights_stand_in_for_the_carts_own_lamps_only_while_the_pool_renders()
    {
        using var run = new HostRun().Run(Forest, "effect cart on");
        GameObject lamps = Object.FindAnyObjectByType<GolfCartVfx>().HeadlightsContainer;
        Assert.Equal(2, Lit().Count(l => l.type == LightType.Spot));
        // Passing true includes inactive children, so the lamp is found even while it is switched
        // off.
        Assert.False(lamps.GetComponentInChildren<Light>(true).enabled);

        ((UniversalRenderPipelineAsset)GraphicsSettings.defaultRenderPipeline).additionalLightsRenderingMode = LightRenderingMode.Disabled;
        run.Run("wait 0.1");
        Assert.Empty(Lit());
        Assert.True(lamps.GetComponentInChildren<Light>(true).enabled);
        Assert.True(lamps.GetComponentsInChildren<MeshRenderer>(true).All(cone => cone.enabled));
    }

    [Fact]
    public void With_the_games_flashes_off_effects_and_strikes_light_gentler()
    {
        // GameSettings.All is global, so it is saved here and restored in finally for the tests
        // that run after this one.
        GameSettings.AllSettings before = GameSettings.All;
        try
        {
            using var run = new HostRun().Run(Forest);
            float loudEffect = Flash(run, "effect BulletHit"), loudStrike = Flash(run, "lightning");

            // A fresh settings object goes in before the flag changes, because changing the flag
            // on the current object would also change the saved one.
            GameSettings.All = new GameSettings.AllSettings();
            GameSettings.All.General.ExplosionFlashes = false;
            // The lower bound of 0.01 checks that the flash still lights; the upper bound checks
            // that it is at most half as bright as before.
            Assert.InRange(Flash(run, "effect BulletHit"), 0.01f, loudEffect / 2f);
            Assert.InRange(Flash(run, "lightning"), 0.01f, loudStrike / 2f);
        }
        finally { GameSettings.All = before; }
    }

    [Fact]
    public void The_pool_lights_the_24_best_requests_and_shadows_only_the_first_two()
    {
        using var run = new HostRun().Run(Forest);
        // The pool is a private field of Plugin, read here through AccessTools.
        var pool = (LightPool)AccessTools.Field(typeof(Plugin), "_lightPool").GetValue(run.Host.Plugin);
        // Thirty requests stand at x = 0..29 with a priority equal to x, so the position shows
        // which request a light came from.
        for (int i = 0; i < 30; i++)
            pool.Request(new LightRequest { Position = new Vector3(i, 0f, 0f), Color = Color.white, Intensity = 5f, Range = 5f,
                Shadows = true, Priority = i });
        // This request has zero intensity and the highest priority, and it must not take a slot.
        pool.Request(new LightRequest { Color = Color.white, Intensity = 0f, Range = 5f, Priority = 99f });
        pool.Apply();

        Light[] lit = Lit();
        Assert.Equal(24, lit.Length);
        // Only 24 slots exist, so priorities 6 to 29 are lit and 0 to 5 drop out; the
        // zero-intensity request is not among them.
        Assert.Equal(Enumerable.Range(6, 24), lit.Select(l => (int)l.transform.position.x).OrderBy(x => x));
        // Every request asked for shadows, but only the two highest priorities, 28 and 29, get
        // them.
        Assert.Equal(new[] { 28, 29 }, lit.Where(l => l.shadows != LightShadows.None).Select(l => (int)l.transform.position.x).OrderBy(x => x));
    }

    [Fact]
    public void A_lightning_strike_flashes_at_the_ground_and_under_the_cloud()
    {
        using var run = new HostRun().Run(Forest, "lightning");
        Light[] lit = Lit();
        // Unity's Vector3 == compares approximately, so exact float positions are not required.
        Assert.Contains(lit, l => l.transform.position == new Vector3(10f, 1f, 30f) && l.shadows != LightShadows.None);
        Assert.Contains(lit, l => l.transform.position == new Vector3(10f, 38f, 30f) && l.range == 120f);

        // By 0.6 s both strike lights are gone.
        run.Run("wait 0.6");
        Assert.Empty(Lit());
    }

    [Fact]
    public void A_city_hole_at_night_lights_its_windows_and_lampposts()
    {
        using var run = new HostRun().Run(City, "wait 0.5");
        Material windows = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
            .First(r => r.name == "Building").sharedMaterial;
        // Before night, the window material has no emission and no pool light is on.
        Assert.False(windows.IsKeywordEnabled("_EMISSIVEENABLE_ON"));
        Assert.Empty(Lit());

        Settings.Time.Value = TimeOfDay.Night;
        // The wait gives the change to night time to take effect.
        run.Run("wait 5");
        Assert.Contains("City night: 1 materials glow (M_Buildings_Windows); 2 lampposts lit.", run.Output);
        Assert.True(windows.IsKeywordEnabled("_EMISSIVEENABLE_ON"));
        // A red above 1.4 means an HDR emission brighter than plain white.
        Assert.True(windows.GetColor("_EmissiveColor").r > 1.4f);
        Assert.Equal(2, Lit().Count(l => l.type == LightType.Spot && l.spotAngle == 117f));
    }

    [Fact]
    public void A_ball_made_at_night_glows()
    {
        using var run = new HostRun().Run(Forest);
        Settings.Time.Value = TimeOfDay.Night;
        // The ball is made after night is set.
        run.Run("wait 5", "ball");
        MeshRenderer ball = Object.FindAnyObjectByType<GolfBall>().GetComponent<MeshRenderer>();
        var block = new MaterialPropertyBlock();
        // The emission colour is read from the renderer's property block, while the keyword is on
        // the shared material.
        ball.GetPropertyBlock(block);
        Assert.True(ball.sharedMaterial.IsKeywordEnabled("_EMISSIVEENABLE_ON"));
        Assert.InRange(block.GetColor("_EmissiveColor").r, 0.7f, 0.76f);
    }

    [Fact]
    public void Steps_in_snow_leave_prints_that_last_and_a_step_off_snow_puts_them_back()
    {
        using var run = new HostRun().Run(HostRun.Snow, "step");
        // Inactive objects are included, since the print system may not be active when it is
        // looked up.
        ParticleSystem print = Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .First(p => p.name == "Print");
        Assert.Contains("Footprints: snow prints on this hole last 45 s (up to 300).", run.Output);
        Assert.Equal(45f, print.main.startLifetime.constant);
        Assert.True(print.colorOverLifetime.enabled);

        // Moving the local player onto grass makes the next step put the particle settings back:
        // lifetime 5 and colour fading off.
        GameManager.LocalPlayerInfo.Movement.GroundTerrainDominantGlobalLayer = TerrainLayer.Grass;
        run.Run("step");
        Assert.Equal(5f, print.main.startLifetime.constant);
        Assert.False(print.colorOverLifetime.enabled);
    }

    /// <summary>The brightest pool light in the first frame of an event, once earlier lights are gone.</summary>
    private static float Flash(HostRun run, string command)
    {
        // Max throws on an empty sequence, so a command that lights nothing fails the test.
        run.Run("wait 1", command);
        return Lit().Max(l => l.intensity);
    }

    /// <summary>The pool's lights that are on.</summary>
    private static Light[] Lit() => Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
        .Where(l => l.enabled && l.name.StartsWith("LightGreen light")).ToArray();

    /// <summary>
    /// Only RGB is compared; alpha is ignored.
    /// </summary>
    private static bool Near(Color a, Color b) =>
        Math.Abs(a.r - b.r) < 0.01f && Math.Abs(a.g - b.g) < 0.01f && Math.Abs(a.b - b.b) < 0.01f;
}
