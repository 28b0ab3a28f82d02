/*
 * Turns the game's WindManager wind into a flat X/Z direction and a speed, and both fall back to
 * no wind once a read fails. The two properties share one broken flag, so a failure in either
 * silences both.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LightGreen.Core
{
    /// <summary>
    /// The game's wind, read from its WindManager.
    /// </summary>
    internal static class GameWind
    {
        private static bool _broken;

        /// <summary>Horizontal unit vector in world X/Z the game's wind blows toward.</summary>
        internal static Vector2 Direction
        {
            get
            {
                if (_broken) return Vector2.zero;
                try
                {
                    Vector2 flat = ReadFlatDirection();
                    // Vectors shorter than 0.001 count as no wind. Example: wind (3, 0, 4) gives
                    // (0.6, 0.8), while wind (0, 5, 0) has no flat part and gives zero.
                    return flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector2.zero;
                }
                catch (System.Exception e)
                {
                    _broken = true;
                    CoreLog.FailedOnce("game:wind",
                        "Couldn't read the game's wind; weather will fall straight down",
                        e);
                    return Vector2.zero;
                }
            }
        }

        /// <summary>The game's wind speed: WindManager.CurrentWindSpeed, in km/h.</summary>
        internal static float SpeedKmh
        {
            get
            {
                if (_broken) return 0f;
                try
                {
                    // Speed is reported only when there is a flat direction, so a straight-up wind
                    // gives 0 speed to match its zero Direction; negative speeds clamp to 0.
                    return ReadFlatDirection().sqrMagnitude <= 1e-6f
                        ? 0f
                        : Mathf.Max(0f, ReadSpeed());
                }
                catch (System.Exception e)
                {
                    _broken = true;
                    CoreLog.FailedOnce("game:wind",
                        "Couldn't read the game's wind; weather will fall straight down",
                        e);
                    return 0f;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Vector2 ReadFlatDirection()
        {
            // The Y component is dropped, so only the horizontal part of the wind counts.
            Vector3 wind = WindManager.CurrentWindDirection;
            return new Vector2(wind.x, wind.z);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float ReadSpeed()
            => WindManager.CurrentWindSpeed;
    }
}
