// Job 6: the weather, through the plugin as the host joins it.
using System.Linq;
using LightGreen.Systems;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

/// <summary>
/// The weathers are stepped with F10 through HostRun, and each test checks the particle systems
/// found by their root object names.
/// </summary>
public class WeatherTests
{
    /// <summary>
    /// These root names also serve as prefixes in the final check, which covers children such as
    /// "LightGreen rain: splashes".
    /// </summary>
    private static readonly string[] Layers = { "LightGreen rain", "LightGreen cartoon rain", "LightGreen snow" };

    [Fact]
    public void RainKey_steps_the_weathers_each_falling_around_the_camera_with_the_wind()
    {
        // The camera is moved to (100, 5, 40) so the test can check that the rain follows it.
        using var run = new HostRun().Run(Forest, "F10", "camera 100 5 40", "wait 2");
        Assert.Matches(@"Weather: rain \([\d.]+\) \(RainKey\)\.", run.Output);
        AssertFalling("LightGreen rain");
        ParticleSystem near = Systems("LightGreen rain")[0];
        // The first rain system sits within 2 units of (100, 9, 40), which is 4 above the camera.
        Assert.InRange((near.transform.position - new Vector3(100f, 9f, 40f)).magnitude, 0f, 2f);
        // The drift leans along the game's wind, (0.8, 0, 0.6).
        var drift = near.velocityOverLifetime;
        Assert.True(drift.x.constantMax > 0f);
        // The x:z ratio of the drift must match the wind's, 0.8 / 0.6 ≈ 1.333.
        Assert.Equal(0.8f / 0.6f, drift.x.constantMax / drift.z.constantMax, 3);
        Assert.True(Systems("LightGreen rain: splashes")[0].particleCount > 0);
        // Under rain the skybox's _Cutoff drops below 0.6.
        Assert.True(RenderSettings.skybox.GetFloat("_Cutoff") < 0.6f);

        run.Run("F10", "wait 0.5");
        Assert.Matches(@"Weather: cartoon rain \([\d.]+\) \(RainKey\)\.", run.Output);
        AssertFalling("LightGreen cartoon rain");
        run.Run("F10", "wait 0.5");
        Assert.Matches(@"Weather: snow \([\d.]+\) \(RainKey\)\.", run.Output);
        AssertFalling("LightGreen snow");
        // From snow, two presses give clear and then rain. Setting Snow to 1 then lowers Rain to
        // 0, so snow ends up falling.
        run.Run("F10", "F10", "wait 1", "edit Effects.Snow = 1", "wait 1.5");
        Assert.Contains("Weather: clear (RainKey).", run.Output);
        AssertFalling("LightGreen snow");
        Assert.Equal(0f, Settings.Rain.Value);

        // The input ends: the layers, their materials and the shared material and soft dot go with the plugin.
        Object.Destroy(run.Host.Plugin.gameObject);
        // FindObjectsOfTypeAll also finds inactive objects and materials, so nothing named for the
        // layers may survive the plugin. The null check skips unnamed objects.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Object>(),
            o => o.name != null && (Layers.Any(o.name.StartsWith) || o.name == "LightGreen particles" || o.name == "LightGreen soft dot"));
    }

    /// <summary>
    /// Includes inactive objects, and Single fails unless exactly one root has this name.
    /// </summary>
    private static ParticleSystem[] Systems(string root) =>
        Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Single(go => go.name == root).GetComponentsInChildren<ParticleSystem>(true);

    // This weather's particles fall and emit; the others' are stopped and empty.
    private static void AssertFalling(string layer)
    {
        // A layer other than the falling one is checked only if its root exists, since a weather
        // never shown may have no object.
        foreach (string root in Layers)
        {
            if (root == layer)
                Assert.All(Systems(root), ps => Assert.True(ps.isEmitting && ps.particleCount > 0 && ps.emission.rateOverTime.constant > 0f));
            else if (Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None).Any(go => go.name == root))
                Assert.All(Systems(root), ps => Assert.True(!ps.isPlaying && ps.particleCount == 0));
        }
    }
}
