namespace LightGreen.Core
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using BepInEx.Logging;
    using HarmonyLib;

    internal sealed class PatchModule
    {
        internal PatchModule(Type type, string label)
        {
            Type = type;
            Label = label;
        }

        internal readonly Type Type;
        internal readonly string Label;

        /// <summary>
        /// Apply the patch class and say whether it took.  A game method renamed by an update resolves
        /// to no original; without this message the missing patch would be silent.
        /// </summary>
        internal bool TryApply(Harmony harmony, ManualLogSource log)
        {
            try
            {
                // Patch returns the game methods actually patched. An empty list means no target
                // resolved, and that counts as failure even though nothing threw.
                List<MethodInfo> patched = harmony.CreateClassProcessor(Type).Patch();
                if (patched == null || patched.Count == 0)
                {
                    log.LogError("[FAILED] " + Label + ": no game method to patch");
                    return false;
                }
                log.LogInfo("[ok] " + Label);
                return true;
            }
            catch (Exception e)
            {
                // Any patch may fail here: a game update can rename the members it targets.
                log.LogError("[FAILED] " + Label + ": " + e);
                // Failure is returned, never rethrown.
                return false;
            }
        }
    }
}
