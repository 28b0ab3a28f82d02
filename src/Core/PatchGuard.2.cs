namespace LightGreen.Core
{
    using System;
    using BepInEx.Logging;

    internal sealed class PatchGuard
    {
        internal PatchGuard(string label)
        {
            Label = label;
        }

        internal readonly string Label;
        internal bool Broken { get; private set; }

        /// <summary>
        /// Mark the patch broken and say so, once.  A broken patch lets the game run as if there
        /// were no patch: the game's own answer is always safer than a mod's half-finished one.
        /// </summary>
        internal void Fail(Exception e)
        {
            // Only the first failure is logged; later ones return here.
            if (Broken) return;
            Broken = true;
            var log = CoreLog.Source;
            // Without a log source the patch is still marked broken, but nothing is logged.
            if (log == null) return;
            log.LogError("[FAILED] " + Label + ": " + e + "\n" + Label + " is off until the game restarts; the game's own behaviour is left as it is.");
        }
    }
}
