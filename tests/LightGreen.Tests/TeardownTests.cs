// Job 25: OnDestroy saves what is pending, puts every change back and removes the hooks.
using System.IO;
using System.Linq;
using HarmonyLib;
using LightGreen.Host;
using UnityEngine;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

public class TeardownTests
{
    [Fact]
    public void Destroying_the_plugin_saves_restores_and_unpatches()
    {
        using var run = new HostRun().Run(Forest);
        Light sun = RenderSettings.sun;

        // The time key's save is still pending half a second later when the input ends.
        run.Run("F9", "wait 0.2");
        Assert.NotEqual(HoleScene.SunIntensity, sun.intensity);
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));

        // As the host does when its input ends.
        Object.Destroy(run.Host.Plugin.gameObject);
        Assert.Contains("Time = Dawn", File.ReadAllText(run.ConfigFile));
        Assert.Equal((HoleScene.SunRotation, HoleScene.SunColor, HoleScene.SunIntensity), (sun.transform.rotation, sun.color, sun.intensity));
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        Assert.DoesNotContain(Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None), o => o.name.StartsWith("LightGreen"));
    }
}
