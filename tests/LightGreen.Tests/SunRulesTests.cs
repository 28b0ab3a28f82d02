// The sun's rules: a time of day moves and colours the hole's sun on its own bearing and fades it at
// the horizon, the weather dims it, the brightness settings scale it, and the day cycle runs through
// the times. Driven through EnvironmentController.Update on a sun of the stand-in engine, with no host.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using LightGreen.Presets;
using LightGreen.Systems;
using UnityEngine;
using Xunit;

namespace LightGreen.Tests;

[Collection("Settings")]
public class SunRulesTests : IDisposable
{
    private static readonly Quaternion StockRotation = Quaternion.Euler(50f, -30f, 0f);
    private static readonly Color StockColor = new Color(1f, 0.95f, 0.9f);
    private const float StockIntensity = 1.2f;

    private readonly string _config = Path.Combine(Path.GetTempPath(), "LightGreen.sun." + Guid.NewGuid() + ".cfg");
    private readonly EnvironmentController _env = new EnvironmentController();
    private readonly Light _sun;

    public SunRulesTests()
    {
        Plugin.Log = new ManualLogSource("LightGreen");
        Settings.Bind(new ConfigFile(_config));
        Settings.TransitionSeconds.Value = 0f;
        _sun = new GameObject("Sun").AddComponent<Light>();
        _sun.type = LightType.Directional;
        _sun.transform.rotation = StockRotation;
        _sun.color = StockColor;
        _sun.intensity = StockIntensity;
        RenderSettings.sun = _sun;
    }

    public void Dispose()
    {
        _env.Restore();
        UnityEngine.Object.DestroyImmediate(_sun.gameObject);
        File.Delete(_config);
    }

    private void At(TimeOfDay time)
    {
        Settings.Time.Value = time;
        _env.Update();
    }

    private Vector3 TowardLight => -(_sun.transform.rotation * Vector3.forward);

    // ---- time of day ----

    [Fact]
    public void HoleDefault_keeps_the_holes_sun()
    {
        At(TimeOfDay.HoleDefault);
        Assert.Equal(StockColor, _sun.color);
        Assert.Equal(StockIntensity, _sun.intensity, 4);
        Assert.Equal(50f, _env.SunElevation, 3);
        Assert.Equal(0f, _env.Darkness, 4);
    }

    [Fact]
    public void A_preset_sets_the_suns_height_on_the_holes_bearing()
    {
        At(TimeOfDay.Noon);
        Vector3 stock = -(StockRotation * Vector3.forward);
        Assert.Equal(62f, _env.SunElevation, 3);
        Assert.Equal(Mathf.Sin(62f * Mathf.Deg2Rad), TowardLight.y, 4);
        Assert.Equal(Mathf.Atan2(stock.x, stock.z), Mathf.Atan2(TowardLight.x, TowardLight.z), 4);
        Assert.True(_env.SunDirection == TowardLight && _env.PresetSunDirection == TowardLight);
        Assert.Equal(StockIntensity * 1.05f, _sun.intensity, 4);
    }

    [Fact]
    public void The_sun_fades_over_its_last_degrees_above_the_horizon()
    {
        // Sunset sits at 2.5°, five sixths of the way up the 3° fade.
        At(TimeOfDay.Sunset);
        Assert.Equal(StockIntensity * 0.9f * 2.5f / 3f, _sun.intensity, 4);
    }

    // ---- weather and brightness ----

    [Fact]
    public void Weather_dims_the_sun_and_snow_cools_it_but_not_the_darkness()
    {
        At(TimeOfDay.Noon);
        float clear = _sun.intensity, darkness = _env.Darkness;
        Color colour = _sun.color;
        _env.SetWeatherSky(1f, 0f, 0f);
        _env.Update();
        Assert.Equal(clear * 0.45f, _sun.intensity, 4);
        Assert.Equal(darkness, _env.Darkness, 4);
        Assert.Equal(darkness, _env.SceneDarkness, 4);
        _env.SetWeatherSky(1f, 1f, 0f);
        _env.Update();
        Assert.Equal(clear * 0.85f, _sun.intensity, 4);
        Assert.Equal(colour.r * 0.9f, _sun.color.r, 4);
        Assert.Equal(colour.b, _sun.color.b, 4);
    }

    [Fact]
    public void Brightness_settings_scale_the_sun_by_darkness()
    {
        Settings.DayBrightness.Value = 1.5f;
        Settings.NightBrightness.Value = 0.5f;
        At(TimeOfDay.Noon);
        Assert.Equal(1.5f, _env.LightScale, 4);
        Assert.Equal(StockIntensity * 1.05f * 1.5f, _sun.intensity, 4);
        At(TimeOfDay.Night);
        Assert.Equal(0.5f, _env.LightScale, 4);
        Assert.Equal(StockIntensity * 0.85f * 0.5f, _sun.intensity, 4);
        // Both settings' ranges stay within the lights' 1.5 cap, so nothing goes to exposure.
        Assert.Equal(0f, _env.ExposureBoost);
    }

    [Fact]
    public void Progression_runs_the_day_cycle_one_seventh_per_time()
    {
        // Seven minutes a day: 90 s in, the cycle is halfway from Morning (20°) to Noon (62°).
        Settings.ProgressionMinutes.Value = 7f;
        Time.Advance(90f);
        _env.Update();
        Assert.Equal(41f, _env.SunElevation, 3);
        Assert.Equal(Mathf.Sin(41f * Mathf.Deg2Rad), TowardLight.y, 4);
    }
}
