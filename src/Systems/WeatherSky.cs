/*
 * Eases the sky's overcast, snow and mist values toward the current weather on each Apply call and
 * writes them through the shared EnvironmentController. Restore clears whatever it set once play
 * is outside a hole, and a hole or biome change marks the next Apply as fresh, so that call jumps
 * straight to its targets instead of easing. _touched records that the sky still carries weather,
 * so a clear sky stops being written once its clouds have drained.
 */
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    /// <summary>
    /// Drives the weather's sky look: clouds and tint while it rains or snows.
    /// </summary>
    internal sealed class WeatherSky : IFeature, IMapAware
    {
        // Short enough to disappear against the weather's own fade, for roughly how both start.
        private const float OvercastSeconds = 10f;

        private readonly EnvironmentController _environment;
        private bool _touched;
        private bool _fresh = true;

        internal WeatherSky(EnvironmentController environment)
        {
            _environment = environment;
        }

        public string Name => "Weather sky";

        public void Apply()
        {
            if (!GameEvents.InHole)
            {
                Restore();
                return;
            }
            WeatherKind weather = Weather.Current;
            // Every kind except Clear counts here, snow and cartoon rain included.
            bool raining = weather != WeatherKind.Clear;

            if (raining || _touched)
            {
                float overcast = raining ? Mathf.Clamp01(Weather.Strength) : 0f;
                // What snow and mist need come off together with the clouds they ride on,
                // so a spell of nothing doesn't leave a frosted bright sky behind.
                float snowy = raining ? weather == WeatherKind.Snow ? 1f : 0f : _environment.Snowy;
                float misty = raining ? weather == WeatherKind.CartoonRain ? 1f : 0f : _environment.Misty;
                if (_fresh)
                {
                    // Joining a round or changing map mid-weather starts the clouds where they
                    // already are; only the change after that is eased.
                    if (!raining)
                    {
                        snowy = 0f;
                        misty = 0f;
                    }
                }
                else
                {
                    // Step per frame, so a full 0-to-1 change takes OvercastSeconds: at 60 frames
                    // a second, deltaTime is about 0.0167 and the step about 0.00167.
                    float rate = Time.deltaTime / OvercastSeconds;
                    // Weather arriving on a bare sky: snow and mist take the new weather's values
                    // outright while only the overcast eases up from zero.
                    bool arrivingOnBareSky = raining && _environment.Overcast <= 0f;
                    overcast = Mathf.MoveTowards(_environment.Overcast, overcast, rate);
                    if (!arrivingOnBareSky)
                    {
                        // Heavy clouds take the snow they were falling with: melting, not a pop.
                        snowy = Mathf.MoveTowards(_environment.Snowy, snowy, rate);
                        misty = Mathf.MoveTowards(_environment.Misty, misty, rate);
                    }
                    if (!raining && overcast <= 0f)
                    {
                        snowy = 0f;
                        misty = 0f;
                    }
                }
                _environment.SetWeatherSky(overcast, snowy, misty);
                // Goes false once the overcast has drained to zero, after which clear weather
                // skips the whole block.
                _touched = overcast > 0f;
            }
            // Cleared even when nothing was written, so only the first Apply after a reset jumps.
            _fresh = false;
        }

        public void Restore()
        {
            if (_touched)
            {
                _environment.SetWeatherSky(0f, 0f, 0f);
                _touched = false;
            }
            _fresh = true;
        }

        public void OnBiomeChanged() => _fresh = true;
        public void OnHoleChanged() => _fresh = true;
    }
}
