using System;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    internal static class HudPatches
    {
        /// <summary>
        /// Null when the field can't be read; MarkerPart then returns null and every marker keeps
        /// its size.
        /// </summary>
        private static readonly AccessTools.FieldRef<WorldspaceIconUi, WorldspaceIconUiSettings> IconSettings = FindIconSettings();

        private static readonly PatchGuard MarkerGuard = new PatchGuard("HUD markers");
        private static readonly PatchGuard NameTagGuard = new PatchGuard("HUD name tags");
        private static readonly PatchGuard PopupGuard = new PatchGuard("HUD pop-up words");

        private static HarmonyLib.AccessTools.FieldRef<WorldspaceIconUi, WorldspaceIconUiSettings> FindIconSettings()
        {
            // 'settings' isn't public, so it's read through a field ref. If a game update
            // removes or renames it, markers keep the game's size.
            System.Reflection.FieldInfo field = AccessTools.Field(typeof(WorldspaceIconUi), "settings");
            // The type check keeps the field ref from being built for a field of some other type.
            if (field != null && typeof(WorldspaceIconUiSettings).IsAssignableFrom(field.FieldType))
                return AccessTools.FieldRefAccess<WorldspaceIconUi, WorldspaceIconUiSettings>(field);

            CoreLog.Source?.LogWarning("HUD: WorldspaceIconUi.settings isn't in this game version; markers keep the game's size.");
            return null;
        }

        // The world-space markers: the hole, the ball, teammates and the rest, each
        // scaled by its own HUD setting.
        [HarmonyPatch(typeof(WorldspaceIconUi), "OnPostPostLateBUpdate")]
        internal static class MarkerPatch
        {
            private static void Postfix(WorldspaceIconUi __instance)
            {
                if (MarkerGuard.Broken)
                    return;
                try
                {
                    // Icons made with any other settings are left untouched.
                    HudPart? part = MarkerPart(__instance);
                    if (!part.HasValue)
                        return;
                    // Markers get the scale set outright, while name tags and pop-up text multiply
                    // the scale they already have.
                    float wanted = HudScaler.Scale(part.Value);
                    Transform t = __instance.transform;
                    // Only written when it differs, so an unchanged scale isn't set again.
                    if (t.localScale.x != wanted || t.localScale.y != wanted)
                        t.localScale = new Vector3(wanted, wanted, wanted);
                }
                catch (Exception e) { MarkerGuard.Fail(e); }
            }
        }

        // Which HUD part a marker belongs to, told by which of the icon manager's
        // settings it was made with.
        private static HudPart? MarkerPart(WorldspaceIconUi icon)
        {
            // Without the icon manager the settings can't be compared, so the marker is left
            // alone.
            if (!SingletonBehaviour<WorldspaceIconManager>.HasInstance || IconSettings == null)
                return null;

            WorldspaceIconUiSettings settings = IconSettings(icon);
            if (settings == null)
                return null;

            // Compared by reference, so only icons made with these exact settings objects match.
            if (settings == WorldspaceIconManager.HoleIconSettings)
                return HudPart.HoleMarker;
            if (settings == WorldspaceIconManager.BallIconSettings)
                return HudPart.BallMarker;
            if (settings == WorldspaceIconManager.TeammateIconSettings)
                return HudPart.TeammateMarkers;
            // Objectives, ball dispensers and the homing warning share one setting.
            return settings == WorldspaceIconManager.ObjectiveIconSettings
                || settings == WorldspaceIconManager.BallDispenserIconSettings
                || settings == WorldspaceIconManager.HomingWarningIconSettings
                 ? HudPart.OtherMarkers
                 : (HudPart?)null;
        }

        // The name tag's size update is a local function inside NameTagUi's
        // OnPostPostLateBUpdate, so it's found by its compiler-generated name. Its result
        // is scaled by the name tag setting.
        [HarmonyPatch]
        internal static class NameTagPatch
        {
            /// <summary>
            /// Matched by prefix, since the characters after '|' aren't fixed.
            /// </summary>
            private const string LocalFunction = "<OnPostPostLateBUpdate>g__UpdateSize|";

            internal static System.Reflection.MethodBase Target()
            {
                // Only an instance method is taken, because the postfix needs __instance.
                foreach (System.Reflection.MethodInfo method in AccessTools.GetDeclaredMethods(typeof(NameTagUi)))
                    if (!method.IsStatic && method.Name.StartsWith(LocalFunction, StringComparison.Ordinal))
                        return method;
                return null;
            }

            /// <summary>
            /// When the method isn't found, the patch is skipped instead of being given a null
            /// target.
            /// </summary>
            private static bool Prepare()
            {
                return Target() != null;
            }

            private static System.Reflection.MethodBase TargetMethod()
            {
                return Target();
            }

            private static void Postfix(NameTagUi __instance)
            {
                if (NameTagGuard.Broken)
                    return;
                try
                {
                    float factor = HudScaler.Scale(HudPart.NameTags);
                    // At a factor of 1 the scale isn't touched; otherwise the scale left by the
                    // game's update is multiplied.
                    if (factor != 1f)
                        __instance.transform.localScale *= factor;
                }
                catch (Exception e) { NameTagGuard.Fail(e); }
            }
        }

        // Scales the pop-up text after the game's own size update.
        [HarmonyPatch(typeof(TextPopupUi), "UpdateSize")]
        internal static class PopupPatch
        {
            private static void Postfix(TextPopupUi __instance)
            {
                if (PopupGuard.Broken)
                    return;
                try
                {
                    float factor = HudScaler.Scale(HudPart.PopupText);
                    if (factor != 1f)
                        __instance.transform.localScale *= factor;
                }
                catch (Exception e) { PopupGuard.Fail(e); }
            }
        }
    }
}
