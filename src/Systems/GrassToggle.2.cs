/*
 * Apply sets a hidden flag on the last-built instance, and a Harmony prefix on the grass
 * renderer's per-batch Render reads it through a static reference to skip drawing; Restore clears
 * the flag until Apply runs again.
 */
using System;
using HarmonyLib;
using LightGreen.Core;

namespace LightGreen.Systems
{
    // Stops the grass from being drawn while Shading.Grass is off, and only while a hole
    // is being played.
    internal sealed class GrassToggle : IFeature
    {
        /// <summary>
        /// The static prefix reaches the hidden flag only through this.
        /// </summary>
        private static GrassToggle _instance;
        internal static bool Hooked;

        private bool _hidden, _settingLogged;

        internal GrassToggle()
        {
            _instance = this;
        }

        public string Name => "Grass";

        public void Apply()
        {
            bool wanted = !Settings.Grass.Value;
            // Logs only when the wanted state changes, and only once the hook is in place.
            if (Hooked && wanted != _settingLogged)
            {
                _settingLogged = wanted;
                Plugin.Log.LogInfo(wanted ? "Grass: hidden (Shading.Grass = false)." : "Grass: drawn again (Shading.Grass = true).");
            }
            // InHole is read only here, so hiding follows it only as often as Apply runs.
            _hidden = Hooked && wanted && GameEvents.InHole;
        }

        public void Restore()
        {
            _hidden = false;
        }

        // Skips the grass renderer's per-batch draw while the grass is hidden.
        [HarmonyLib.HarmonyPatch]
        internal static class DrawPatch
        {
            private static System.Reflection.MethodBase TargetMethod()
            {
                Type type = AccessTools.TypeByName("TerrainGrassRenderer");
                Type data = type == null ? null : AccessTools.Inner(type, "LodBatchJobData");
                // Null when either type is missing.
                return data == null ? null : AccessTools.Method(data, "Render");
            }

            private static bool Prefix()
            {
                // Returning false skips the original Render; with no instance yet, the grass is
                // drawn.
                return _instance == null || !_instance._hidden;
            }
        }
    }
}
