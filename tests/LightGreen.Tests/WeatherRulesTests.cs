// Weather's one-at-a-time rule: raising one falling weather lowers the others, Start settles a file
// with several on, and Step walks clear, rain, cartoon rain, snow and clear again, each kind at its
// last strength. Driven through the Effects settings on a config file of its own, with no host.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using LightGreen.Systems;
using Xunit;

namespace LightGreen.Tests;

[Collection("Settings")]
public class WeatherRulesTests : IDisposable
{
    private readonly string _config = Path.Combine(Path.GetTempPath(), "LightGreen.weather." + Guid.NewGuid() + ".cfg");
    private readonly List<string> _notices = new List<string>();

    public WeatherRulesTests()
    {
        Plugin.Log = new ManualLogSource("LightGreen");
        Settings.Bind(new ConfigFile(_config));
        Weather.Start(_notices.Add);
    }

    public void Dispose()
    {
        Weather.Stop();
        File.Delete(_config);
    }

    [Fact]
    public void Raising_one_weather_lowers_the_others()
    {
        Settings.Rain.Value = 0.5f;
        Settings.Snow.Value = 2f;
        Assert.Equal(0f, Settings.Rain.Value);
        Assert.Equal(WeatherKind.Snow, Weather.Current);
        // One notice per change made, none for the lowering it caused.
        Assert.Equal(new[] { "Weather: rain (0.5)", "Weather: snow (2)" }, _notices);
    }

    [Fact]
    public void Start_keeps_one_of_several_weathers_on()
    {
        Weather.Stop();
        Settings.Rain.Value = 0.5f;
        Settings.Snow.Value = 0.7f;
        Weather.Start(null);
        Assert.Equal(0f, Settings.Rain.Value);
        Assert.Equal(0.7f, Settings.Snow.Value);
        Assert.Equal(WeatherKind.Snow, Weather.Current);
    }

    [Fact]
    public void Step_walks_the_weathers_each_at_its_last_strength()
    {
        Settings.Rain.Value = 0.4f;
        Settings.CartoonRain.Value = 0.6f;
        Settings.Snow.Value = 0.8f;
        Settings.Snow.Value = 0f;
        var seen = new List<(WeatherKind, float)>();
        for (int i = 0; i < 4; i++)
        {
            Weather.Step();
            seen.Add((Weather.Current, Weather.Strength));
        }
        Assert.Equal(new[] { (WeatherKind.Rain, 0.4f), (WeatherKind.CartoonRain, 0.6f), (WeatherKind.Snow, 0.8f), (WeatherKind.Clear, 0f) }, seen);
    }
}
