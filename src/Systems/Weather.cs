/*
 * Keeps rain, cartoon rain and snow mutually exclusive in the settings. It listens to each entry's
 * SettingChanged and zeroes the others when one rises above the 0.01 threshold. It also remembers
 * each kind's last amount above that threshold, so Step can cycle rain, cartoon rain, snow and
 * clear and restore each at its previous strength. Start unhooks earlier handlers through Stop,
 * settles a settings file with several kinds on, then subscribes.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace LightGreen.Systems
{
    /// <summary>
    /// Only one of the three falling weathers shows at a time. Settings stores each one's amount, and which of
    /// the three is above zero decides what is shown.
    /// </summary>
    internal static class Weather
    {
        private static readonly WeatherKind[] Falling = { WeatherKind.Rain, WeatherKind.CartoonRain, WeatherKind.Snow };
        /// <summary>
        /// Values at or below 0.01 count as off everywhere in this class.
        /// </summary>
        private const float On = 0.01f;

        /// <summary>
        /// The last amount above On seen for each kind; each stays 1 until such an amount is seen.
        /// </summary>
        private static float _lastRain = 1f;
        private static float _lastCartoonRain = 1f;
        private static float _lastSnow = 1f;

        /// <summary>
        /// One slot per kind, in the order of Falling, holding the exact delegate Start subscribed
        /// so that Stop can remove it.
        /// </summary>
        private static readonly (ConfigEntry<float> Entry, EventHandler Handler)[] _handlers = new (ConfigEntry<float>, EventHandler)[Falling.Length];
        /// <summary>
        /// Set while a handler writes other entries, so the SettingChanged events those writes
        /// raise return at once instead of recursing.
        /// </summary>
        private static bool _syncing;

        internal static void Start(Action<string> changed)
        {
            Stop();

            // More than one can end up above zero through the settings file as it stood before this. The one on
            // wins, and settings stays the place it has always been.
            var keep = Current;
            // Current checks snow, then cartoon rain, then rain, so with rain and snow both on,
            // snow is the one kept.
            foreach (var kind in Falling)
            {
                if (kind != keep && Entry(kind).Value > On)
                {
                    Entry(kind).Value = 0f;
                    Plugin.Log.LogInfo(
                        $"Only one weather shows at a time: {Name(keep)} is kept, and Effects.{Entry(kind).Definition.Key} is now 0.");
                }
            }

            // Taken after the cleanup, so zeroed entries keep their starting memory of 1.
            Remember();

            for (var i = 0; i < Falling.Length; i++)
            {
                var kind = Falling[i];
                var entry = Entry(kind);
                // Declared inside the loop, so each handler captures its own kind and entry.
                EventHandler handler = (_, _) =>
                {
                    if (_syncing)
                    {
                        return;
                    }

                    _syncing = true;
                    try
                    {
                        // Raising one lowers the rest, through the same setter, so what a reader of the file finds
                        // can only ever be a state the control itself could have left it in.
                        if (entry.Value > On)
                        {
                            foreach (var other in Falling)
                            {
                                if (other != kind && Entry(other).Value > On)
                                {
                                    Entry(other).Value = 0f;
                                }
                            }
                        }

                        // Runs whether the entry was raised or lowered; lowering to zero keeps the
                        // previous amount.
                        Remember();
                    }
                    finally
                    {
                        _syncing = false;
                    }

                    // Called after _syncing is cleared. Nested changes return early, so one user
                    // change gives one notice.
                    changed?.Invoke(Notice());
                };
                entry.SettingChanged += handler;
                _handlers[i] = (entry, handler);
            }
        }

        internal static void Stop()
        {
            // Empty slots are skipped, so calling this before any Start does nothing; every slot
            // is cleared afterwards.
            for (var i = 0; i < _handlers.Length; i++)
            {
                if (_handlers[i].Entry != null && _handlers[i].Handler != null)
                {
                    _handlers[i].Entry.SettingChanged -= _handlers[i].Handler;
                }

                _handlers[i] = default;
            }
        }

        /// <summary>
        /// What one press of the hotkey does: to the next kind, with that kind's own last strength, and wraps around
        /// to none.
        /// </summary>
        internal static void Step()
        {
            var current = Current;
            // From clear, Next gives rain, set to _lastRain. Setting the next kind fires its
            // handler, which zeroes the current kind. From snow, Next is clear, and snow is set to
            // 0.
            var next = Next(current);

            if (next == WeatherKind.Clear)
            {
                Entry(current).Value = 0f;
                return;
            }

            Entry(next).Value = next switch
            {
                WeatherKind.Snow => _lastSnow,
                WeatherKind.CartoonRain => _lastCartoonRain,
                _ => _lastRain,
            };
        }

        private static void Remember()
        {
            if (Settings.Rain.Value > On)
            {
                _lastRain = Settings.Rain.Value;
            }

            if (Settings.CartoonRain.Value > On)
            {
                _lastCartoonRain = Settings.CartoonRain.Value;
            }

            if (Settings.Snow.Value > On)
            {
                _lastSnow = Settings.Snow.Value;
            }
        }

        internal static WeatherKind Current
        {
            get
            {
                if (Settings.Snow.Value > On)
                {
                    return WeatherKind.Snow;
                }

                if (Settings.CartoonRain.Value > On)
                {
                    return WeatherKind.CartoonRain;
                }

                // Snow outranks cartoon rain, which outranks rain, when more than one is on.
                return Settings.Rain.Value > On ? WeatherKind.Rain : WeatherKind.Clear;
            }
        }

        internal static ConfigEntry<float> Entry(WeatherKind kind)
        {
            switch (kind)
            {
                case WeatherKind.Snow:
                    return Settings.Snow;
                case WeatherKind.CartoonRain:
                    return Settings.CartoonRain;
                case WeatherKind.Rain:
                    return Settings.Rain;
                default:
                    // Clear has no entry; Strength and Step's callers must allow for null.
                    return null;
            }
        }

        internal static float Strength
        {
            get
            {
                var entry = Entry(Current);
                // A negative setting reads as 0.
                return entry != null ? Mathf.Max(0f, entry.Value) : 0f;
            }
        }

        internal static WeatherKind Next(WeatherKind kind) => kind switch
        {
            WeatherKind.Rain => WeatherKind.CartoonRain,
            WeatherKind.CartoonRain => WeatherKind.Snow,
            WeatherKind.Snow => WeatherKind.Clear,
            _ => WeatherKind.Rain,
        };

        internal static string Name(WeatherKind kind) => kind switch
        {
            WeatherKind.Rain => "rain",
            WeatherKind.CartoonRain => "cartoon rain",
            WeatherKind.Snow => "snow",
            _ => "clear",
        };

        /// <summary>Shown for everything that calls it, rather than each formatting its own line.</summary>
        internal static string Notice()
        {
            var kind = Current;
            // Example: rain at 0.5 gives "Weather: rain (0.5)", shown to at most two decimals.
            return kind == WeatherKind.Clear ? "Weather: clear" : $"Weather: {Name(kind)} ({Strength:0.##})";
        }
    }
}
