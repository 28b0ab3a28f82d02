using LightGreen.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LightGreen.Systems;

/// <summary>
/// Drives the map weather into the game's own sky: the overcast, snow and mist amounts are eased
/// toward the chosen weather and handed to the environment.
/// </summary>
internal sealed class WeatherSky : IFeature, IMapAware
{
    /// <summary>
    /// The step is a fraction of a full change per second. Easing from 0.4 down to 0 takes 4 s.
    /// </summary>
    private const float OvercastSeconds = 10f;   // how long a full change of weather takes to ease in

    private readonly EnvironmentController _environment;
    private bool _touched, _fresh = true;

    internal WeatherSky(EnvironmentController environment) => _environment = environment;

    public string Name => "Weather sky";

    public void Apply()
    {
        // Not in a hole: the stock sky comes back.
        if (!GameEvents.InHole)
        {
            Restore();
            return;
        }

        var kind = Weather.Current;
        bool live = kind != WeatherKind.Clear;
        // Clear, with nothing applied: the sky is left alone. Clearing _fresh makes a weather
        // switched on later in this hole ease in.
        if (!live && !_touched)
        {
            _fresh = false;
            return;
        }

        // Fresh in a hole, a running weather is set at full at once; otherwise the sky eases toward
        // it over OvercastSeconds.
        float target = live ? Mathf.Clamp01(Weather.Strength) : 0f;
        // When clear, snow and mist hold their current values, so only the overcast fades and the
        // tint lasts while it does.
        float snow = live ? kind == WeatherKind.Snow ? 1f : 0f : _environment.Snowy;
        float mist = live ? kind == WeatherKind.CartoonRain ? 1f : 0f : _environment.Misty;
        if (!(_fresh && live))
        {
            // Scaled time, so the easing stops while the time scale is 0.
            float step = Time.deltaTime / OvercastSeconds;
            target = Mathf.MoveTowards(_environment.Overcast, target, step);
            snow = Mathf.MoveTowards(_environment.Snowy, snow, step);
            mist = Mathf.MoveTowards(_environment.Misty, mist, step);
        }
        _environment.SetWeatherSky(target, snow, mist);
        // Stays true until the overcast reaches 0, after which a clear sky stops being written.
        _touched = target > 0;
        _fresh = false;
    }

    public void Restore()
    {
        if (_touched)
        {
            // Only reset when this feature has set the sky.
            _environment.SetWeatherSky(0f, 0f, 0f);
            _touched = false;
        }
        _fresh = true;
    }

    // A new biome or hole sets a running weather at once rather than easing into it.
    public void OnBiomeChanged() => _fresh = true;
    public void OnHoleChanged() => _fresh = true;
}
