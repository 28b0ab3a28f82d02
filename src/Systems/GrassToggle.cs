/*
 * Hides the terrain grass by vetoing the grass batch draw. Apply recomputes _hidden from the Grass
 * setting, the hook state and whether the player is in a hole, and DrawPatch's prefix reads that
 * flag through the static _instance.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    // Hides the terrain grass while in a hole when the Grass setting is off,
    // by skipping the grass renderer's batch draw.
    internal sealed class GrassToggle : IFeature
    {
        bool _hidden;
        private static GrassToggle? _instance;
        internal static bool Hooked;
        bool _settingLogged;
        internal bool Hidden => _hidden;

        internal GrassToggle()
        {
            _instance = this;
        }

        public string Name => "Grass";

        public void Apply()
        {
            bool hide = !Settings.Grass.Value;
            // Logs only when the wanted state flips. Since _settingLogged starts false, nothing is
            // logged until grass is first hidden.
            if (Hooked && hide != _settingLogged)
            {
                _settingLogged = hide;
                Plugin.Log.LogInfo(hide ? "Grass: hidden (Shading.Grass = false)." : "Grass: drawn again (Shading.Grass = true).");
            }
            // Recomputed on every Apply, so leaving the hole draws the grass again even while the
            // setting stays off.
            _hidden = Hooked && hide && GameEvents.InHole;
        }

        public void Restore()
        {
            _hidden = false;
        }

        [HarmonyPatch]
        internal static class DrawPatch
        {
            static MethodBase? TargetMethod()
            {
                System.Type? grass = AccessTools.TypeByName("TerrainGrassRenderer");
                System.Type? lod = grass == null ? null : AccessTools.Inner(grass, "LodBatchJobData");
                return lod == null ? null : AccessTools.Method(lod, "Render");
            }

            /// <summary>
            /// Returning false skips the batch's Render. Without an instance the grass is always
            /// drawn.
            /// </summary>
            static bool Prefix() => _instance == null || !_instance._hidden;
        }
    }
}
