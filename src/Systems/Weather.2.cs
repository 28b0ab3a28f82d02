using BepInEx.Configuration;
using UnityEngine;

namespace LightGreen.Systems;

/// <summary>
/// Weather settings management, including interlock logic for exclusive weather types
/// </summary>
internal static class Weather
{
    /// <summary>
    /// Strengths at or below this count as off.
    /// </summary>
    private const float On = 0.01f;

    private static readonly WeatherKind[] Falling = { WeatherKind.Rain, WeatherKind.CartoonRain, WeatherKind.Snow };
    /// <summary>
    /// Starts at full, so the first Step into a kind uses strength 1.
    /// </summary>
    private static float _lastRain = 1f;
    private static float _lastCartoonRain = 1f;
    private static float _lastSnow = 1f;

    /// <summary>
    /// Wires up weather interlock and remembers intensities on changes, one time at startup.
    /// </summary>
    internal static void Start(System.Action<string> changed)
    {
        // If several weathers are on at startup, the one Current ranks highest is kept and the
        // others are zeroed.
        var shown = Current;
        foreach (var kind in Falling)
        {
            if (kind == shown || Entry(kind).Value <= On) continue;
            Entry(kind).Value = 0f;
            Plugin.Log.LogInfo($"Only one weather shows at a time: {Name(shown)} is kept, and Effects.{Entry(kind).Definition.Key} is now 0.");
        }
        // Runs after the zeroing, so only the kept strength is remembered.
        Remember();
        foreach (var kind in Falling)
        {
            var entry = Entry(kind);
            // Zeroing another entry raises that entry's own SettingChanged. Its value is then not
            // above On, so the cascade stops there, though changed may be invoked more than once.
            entry.SettingChanged += (_, _) =>
            {
                if (entry.Value > On)
                    foreach (var other in Falling)
                        if (other != kind && Entry(other).Value > On) Entry(other).Value = 0f;
                Remember();
                changed?.Invoke(Notice());
            };
        }
    }

    /// <summary>
    /// Cycles to the next weather type, at its last used strength.
    /// </summary>
    internal static void Step()
    {
        var current = Current;
        var next = Next(current);
        // Only Snow leads to Clear, so here current is always Snow and Entry never returns null.
        if (next == WeatherKind.Clear) { Entry(current).Value = 0f; return; }
        Entry(next).Value = next == WeatherKind.Snow ? _lastSnow : next == WeatherKind.Rain ? _lastRain : _lastCartoonRain;
    }

    /// <summary>
    /// Remembers non-zero intensities so weather cycling can restore the last used values.
    /// </summary>
    private static void Remember()
    {
        if (Settings.Rain.Value > On) _lastRain = Settings.Rain.Value;
        if (Settings.CartoonRain.Value > On) _lastCartoonRain = Settings.CartoonRain.Value;
        if (Settings.Snow.Value > On) _lastSnow = Settings.Snow.Value;
    }

    /// <summary>
    /// Gets the current weather type based on settings (snow > cartoon rain > real rain > clear).
    /// </summary>
    internal static WeatherKind Current =>
        Settings.Snow.Value > On ? WeatherKind.Snow
        : Settings.CartoonRain.Value > On ? WeatherKind.CartoonRain
        : Settings.Rain.Value > On ? WeatherKind.Rain
        : WeatherKind.Clear;

    /// <summary>
    /// Returns the config entry for the specified weather kind.
    /// </summary>
    internal static ConfigEntry<float> Entry(WeatherKind kind) => kind switch
    {
        WeatherKind.Snow => Settings.Snow,
        WeatherKind.CartoonRain => Settings.CartoonRain,
        WeatherKind.Rain => Settings.Rain,
        _ => null,
    };

    /// <summary>
    /// Gets the strength multiplier for the current weather type (0 if clear).
    /// </summary>
    internal static float Strength => Entry(Current)?.Value is { } v ? Mathf.Max(0f, v) : 0f;

    /// <summary>
    /// Gets the weather that comes after the given kind in rotation order.
    /// </summary>
    internal static WeatherKind Next(WeatherKind kind) => kind switch
    {
        WeatherKind.CartoonRain => WeatherKind.Snow,
        WeatherKind.Rain => WeatherKind.CartoonRain,
        WeatherKind.Clear => WeatherKind.Rain,
        _ => WeatherKind.Clear,
    };

    /// <summary>
    /// Converts a weather kind to a display name.
    /// </summary>
    internal static string Name(WeatherKind kind) => kind switch
    {
        WeatherKind.Snow => "snow",
        WeatherKind.CartoonRain => "cartoon rain",
        WeatherKind.Rain => "rain",
        _ => "clear",
    };

    /// <summary>
    /// Builds a notice string describing the current weather state.
    /// </summary>
    internal static string Notice()
    {
        var kind = Current;
        // The strength is shown with up to two decimals: 0.5 as "0.5", 1 as "1".
        return kind == WeatherKind.Clear ? "Weather: clear" : $"Weather: {Name(kind)} ({Strength:0.##})";
    }
}
