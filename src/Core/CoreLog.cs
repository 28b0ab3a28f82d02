using System.Collections.Generic;
using BepInEx.Logging;

namespace LightGreen.Core
{
    /// <summary>
    /// One note per failure: some of these paths run every frame.
    /// </summary>
    internal static class CoreLog
    {
        internal static ManualLogSource Source = null;
        private static readonly HashSet<string> Said = new HashSet<string>();

        internal static void FailedOnce(string key, string what, System.Exception e)
        {
            // Keyed by the caller's key, not by the message, so one failure logs once whatever it
            // throws. If Source is still null, the note is dropped but the key still counts as
            // said.
            if (!Said.Add(key)) return;
            Source?.LogWarning($"{what} ({e.GetType().Name}: {e.Message}). Said once; LightGreen carries on without it.\n{e}");
        }
    }
}
