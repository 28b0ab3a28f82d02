/*
 * PatchGuard records whether a patch has thrown. On the first exception Fail sets Broken and logs
 * once, and later calls do nothing. PatchModule applies one patch class through Harmony's class
 * processor and logs either ok or failed. TryApply returns true only when at least one method was
 * patched, so callers can count the modules that bound.
 */
namespace LightGreen.Core;

using System;
using BepInEx.Logging;
using HarmonyLib;

// An exception out of a patched game method would land on the game's own thread mid-tick: it can tear a frame
// or unwind past game code. The guard logs it once and marks that patch as broken, so the patch can leave the
// game's own behaviour alone from then on.
internal sealed class PatchGuard
{
    internal readonly string Label;
    internal PatchGuard(string label) { Label = label; }

    internal bool Broken { get; private set; }

    internal void Fail(Exception e)
    {
        // Every later frame would say the same thing again: once is the warning.
        if (Broken) return;
        Broken = true;
        // If CoreLog.Source is null, nothing is logged, but Broken is still set.
        CoreLog.Source?.LogError($"[FAILED] {Label}: {e}\n{Label} is off until the game restarts; the game's own behaviour is left as it is.");
    }
}

// A patch class and the name it is reported under.
internal sealed class PatchModule
{
    internal readonly Type Type;
    internal readonly string Label;
    internal PatchModule(Type type, string label) { Type = type; Label = label; }

    // One patch that fails to reflect must not keep the rest off, and the total the log reports has to be the
    // number of patches that bound rather than the number that were handed blindly to PatchAll.
    internal bool TryApply(Harmony harmony, ManualLogSource log)
    {
        try
        {
            // The processor returns the methods it patched, and an empty or null result counts as
            // a failure.
            var done = harmony.CreateClassProcessor(Type).Patch();
            // A class that patched nothing would otherwise leave the mod reporting healthy while doing nothing.
            if (done == null || done.Count == 0) { log.LogError($"[FAILED] {Label}: no game method to patch"); return false; }
            log.LogInfo($"[ok] {Label}");
            return true;
        }
        catch (Exception e) { log.LogError($"[FAILED] {Label}: {e}"); return false; }
    }
}
