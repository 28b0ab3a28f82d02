// Job 5: the time of day, through the plugin as the host joins it.
using System.Reflection;
using LightGreen.Host;
using LightGreen.Presets;
using LightGreen.Systems;
using UnityEngine;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

public class TimeOfDayTests
{
    [Fact]
    public void TimeKey_blends_the_sun_to_each_time_and_off_puts_the_holes_sun_back()
    {
        using var run = new HostRun().Run(Forest);
        Light sun = RenderSettings.sun;
        Color stockSky = RenderSettings.skybox.GetColor("_SkyColor");
        var environment = (EnvironmentController)typeof(Plugin)
            .GetField("_environment", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(run.Host.Plugin);

        run.Run("F9", "wait 1.5");
        Assert.Contains("Time of day: Dawn", run.Output);
        // Halfway through the 3 s transition the sun has turned about halfway from the hole's 50° toward Dawn's 3°.
        Assert.InRange(-sun.transform.forward.y, Mathf.Sin(20f * Mathf.Deg2Rad), Mathf.Sin(35f * Mathf.Deg2Rad));
        Assert.InRange(sun.color.b, PresetStore.ForTime(TimeOfDay.Dawn).sunColor.b + 0.01f, HoleScene.SunColor.b - 0.01f);

        run.Run("F9", "F9", "F9", "F9", "F9", "F9", "wait 3.1");
        TimePreset night = PresetStore.ForTime(TimeOfDay.Night);
        Assert.Contains("Time of day: Night", run.Output);
        // The moon, 40° up on the hole's bearing, in its colour and at its share of the hole's sun.
        Assert.Equal(night.moonColor, sun.color);
        Assert.Equal(HoleScene.SunIntensity * night.moonIntensity, sun.intensity, 4);
        Assert.Equal(-Mathf.Sin(night.moonElevation * Mathf.Deg2Rad), sun.transform.forward.y, 4);
        Assert.Equal(1f, environment.Darkness);
        Assert.True(RenderSettings.skybox.GetColor("_SkyColor").grayscale < stockSky.grayscale / 2f);

        run.Run("F8", "F8");
        Assert.Contains("] off", run.Output);
        Assert.Equal(HoleScene.SunRotation, sun.transform.rotation);
        Assert.Equal(HoleScene.SunColor, sun.color);
        Assert.Equal(HoleScene.SunIntensity, sun.intensity);
        Assert.Equal(stockSky, RenderSettings.skybox.GetColor("_SkyColor"));
    }
}
