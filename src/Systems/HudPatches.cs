/*
 * Runs postfixes after the game's own size updates for markers, name tags and pop-up words,
 * scaling each transform by HudScaler's factor for that part. Marker scale is set absolutely, and
 * scaled markers are tracked so they can be reset to one when scaling turns off or the factor
 * returns to 1. Name tags and pop-ups multiply the scale the game has just set. Each patch has its
 * own PatchGuard; once that guard reports Broken the patch does nothing, and a caught exception is
 * handed to the guard.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    /// <summary>
    /// Scales the world-space markers, name tags and pop-up words by the HUD scale settings.
    /// </summary>
    static class HudPatches
    {
        static readonly PatchGuard MarkerGuard = new PatchGuard("HUD markers");
        static readonly PatchGuard NameTagGuard = new PatchGuard("HUD name tags");
        static readonly PatchGuard PopupGuard = new PatchGuard("HUD pop-up words");

        /// <summary>
        /// Only transforms in this set are reset to one, so markers never scaled keep the game's
        /// size.
        /// </summary>
        static readonly HashSet<Transform> ScaledMarkers = new HashSet<Transform>();

        /// <summary>
        /// Null when the field is missing; MarkerPart then returns null for every icon and markers
        /// stay unscaled.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<WorldspaceIconUi, WorldspaceIconUiSettings>? IconSettings = FindIconSettings();

        [HarmonyPatch(typeof(WorldspaceIconUi), nameof(WorldspaceIconUi.OnPostPostLateBUpdate))]
        internal static class MarkerPatch
        {
            static void Postfix(WorldspaceIconUi __instance)
            {
                if (MarkerGuard.Broken) { return; }
                try
                {
                    Transform t = __instance.transform;
                    // Remove returns true only for tracked markers, so untouched markers are never
                    // reset.
                    if (!HudScaler.Active) { if (ScaledMarkers.Remove(t)) { t.localScale = Vector3.one; } return; }

                    HudPart? part = MarkerPart(__instance);
                    if (part == null) { return; }
                    float factor = HudScaler.Scale(part.Value);
                    // A factor of exactly 1 counts as unscaled, and the marker is reset and
                    // dropped from the set.
                    if (factor == 1f) { if (ScaledMarkers.Remove(t)) { t.localScale = Vector3.one; } return; }

                    ScaledMarkers.Add(t);
                    // The scale is written only when it differs. For example, a factor of 1.5
                    // gives (1.5, 1.5, 1.5) once, and later frames skip the write.
                    if (t.localScale.x != factor || t.localScale.y != factor) { t.localScale = new Vector3(factor, factor, factor); }
                    // Destroyed transforms are swept once the set passes 256 entries.
                    if (ScaledMarkers.Count > 256) { ScaledMarkers.RemoveWhere(s => s == null); }
                }
                catch (Exception ex) { MarkerGuard.Fail(ex); try { RestoreMarkers(); } catch { } }
            }
        }

        [HarmonyPatch]
        internal static class NameTagPatch
        {
            /// <summary>
            /// Matched as a name prefix against NameTagUi's declared instance methods; the first
            /// match is patched.
            /// </summary>
            const string LocalFunction = "<OnPostPostLateBUpdate>g__UpdateSize|";

            internal static MethodBase? Target()
            {
                List<MethodInfo> methods = AccessTools.GetDeclaredMethods(typeof(NameTagUi));
                for (int i = 0; i < methods.Count; i++)
                {
                    if (!methods[i].IsStatic && methods[i].Name.StartsWith(LocalFunction, StringComparison.Ordinal)) { return methods[i]; }
                }
                return null;
            }

            /// <summary>
            /// Harmony skips the patch when Prepare returns false, so a missing method only leaves
            /// name tags unscaled.
            /// </summary>
            static bool Prepare() => Target() != null;

            static MethodBase? TargetMethod() => Target();
            static void Postfix(NameTagUi __instance)
            {
                if (NameTagGuard.Broken) { return; }
                // The factor multiplies the scale the game's size update just set. A game scale of
                // 0.8 with a factor of 1.25 gives 1.0.
                try { float factor = HudScaler.Scale(HudPart.NameTags); if (factor != 1f) { __instance.transform.localScale *= factor; } }
                catch (Exception ex) { NameTagGuard.Fail(ex); }
            }
        }

        [HarmonyPatch(typeof(TextPopupUi), nameof(TextPopupUi.UpdateSize))]
        internal static class PopupPatch
        {
            static void Postfix(TextPopupUi __instance)
            {
                if (PopupGuard.Broken) { return; }
                try { float factor = HudScaler.Scale(HudPart.PopupText); if (factor != 1f) { __instance.transform.localScale *= factor; } }
                catch (Exception ex) { PopupGuard.Fail(ex); }
            }
        }

        static HudPart? MarkerPart(WorldspaceIconUi icon)
        {
            if (!SingletonBehaviour<WorldspaceIconManager>.HasInstance || IconSettings == null) { return null; }
            WorldspaceIconUiSettings? settings = IconSettings(icon);
            if (settings == null) { return null; }

            // Compared by reference against the manager's shared settings objects to pick the HUD
            // part.
            if (settings == WorldspaceIconManager.HoleIconSettings) { return HudPart.HoleMarker; }
            if (settings == WorldspaceIconManager.BallIconSettings) { return HudPart.BallMarker; }
            if (settings == WorldspaceIconManager.TeammateIconSettings) { return HudPart.TeammateMarkers; }
            if (settings == WorldspaceIconManager.ObjectiveIconSettings
                || settings == WorldspaceIconManager.BallDispenserIconSettings
                || settings == WorldspaceIconManager.HomingWarningIconSettings
                || settings == WorldspaceIconManager.BallDeflectionIconSettings
                || settings == WorldspaceIconManager.CustomizationMenuIconSettings) { return HudPart.OtherMarkers; }
            // Icons with any other settings are left at the game's size.
            return null;
        }

        private static HarmonyLib.AccessTools.FieldRef<WorldspaceIconUi, WorldspaceIconUiSettings>? FindIconSettings()
        {
            FieldInfo? field = AccessTools.Field(typeof(WorldspaceIconUi), "settings");
            // The field is used only if its type can be read as WorldspaceIconUiSettings.
            if (field != null && typeof(WorldspaceIconUiSettings).IsAssignableFrom(field.FieldType))
            {
                return AccessTools.FieldRefAccess<WorldspaceIconUi, WorldspaceIconUiSettings>(field);
            }
            CoreLog.Source?.LogWarning("HUD: WorldspaceIconUi.settings isn't in this game version; markers keep the game's size.");
            return null;
        }

        internal static bool HasScaledMarkers => ScaledMarkers.Count > 0;

        /// <summary>
        /// Resets every tracked marker that still exists to unit scale and clears the set.
        /// </summary>
        internal static void RestoreMarkers()
        {
            foreach (Transform t in ScaledMarkers)
            {
                if (t != null) { t.localScale = Vector3.one; }
            }
            ScaledMarkers.Clear();
        }
    }
}
