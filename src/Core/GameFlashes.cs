/*
 * Reads the game's Explosion and Camera flashes settings. Any failed read counts as flashes on,
 * and after a failure that setting is never read again.
 */
using System.Runtime.CompilerServices;

namespace LightGreen.Core
{
    /// <summary>
    /// The game's own switches for screen flashes.
    /// </summary>
    internal static class GameFlashes
    {
        private static bool _explosionBroken;
        private static bool _cameraBroken;

        /// <summary>Whether the game's Explosion flashes setting is off.</summary>
        internal static bool ExplosionFlashesOff
        {
            get
            {
                // After one failure this setting always reads as on, without touching the game
                // again.
                if (_explosionBroken) return false;
                try { return ReadExplosionFlashesOff(); }
                catch (System.Exception e)
                {
                    _explosionBroken = true;
                    CoreLog.FailedOnce("game:flashes",
                        "Couldn't read the game's Explosion flashes setting",
                        e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Whether the game's Camera flashes setting is off.
        /// Defaults to the game's own: on.
        /// </summary>
        internal static bool CameraFlashesOff
        {
            get
            {
                if (_cameraBroken) return false;
                try { return ReadCameraFlashesOff(); }
                catch (System.Exception e)
                {
                    _cameraBroken = true;
                    CoreLog.FailedOnce("game:cameraflashes",
                        "Couldn't read the game's Camera flashes setting",
                        e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Keeping the game access in its own non-inlined method means a missing type or member
        /// throws when this method is called, inside the caller's try. The property pattern is
        /// false when All or General is null, so missing settings count as flashes on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadExplosionFlashesOff()
            => GameSettings.All?.General is { ExplosionFlashes: false };

        /// <summary>
        /// Same pattern as above: a null All or General counts as camera flashes on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadCameraFlashesOff()
            => GameSettings.All?.General is { CameraFlashes: false };
    }
}
