/*
 * Pure helpers for placing and scaling interface elements. They turn percentages into scales,
 * anchors into screen edges, pull values toward a fixed point and compare layout values with a
 * relative tolerance. For example, Scale maps 50 to 0.5, anything at or above 100 to 1 and
 * anything at or below 0 to Hidden. Same allows a gap of 0.0001 up to magnitude 1, and beyond that
 * 0.0001 of the larger magnitude, so 1000 and 1000.05 match.
 */
using System;

namespace LightGreen.Core
{
    /// <summary>
    /// Layout arithmetic for moving and scaling on-screen elements.
    /// </summary>
    internal static class HudMath
    {
        /// <summary>Far below anything a screen could be scaled by.</summary>
        internal const float Hidden = 0.0001f;

        /// <summary>The scale a 0 to 100 percentage stands for.</summary>
        internal static float Scale(int percent)
            => percent >= 100 ? 1f
             : percent <= 0 ? Hidden
             : percent / 100f;

        /// <summary>
        /// Where an element's own anchor puts it, as a screen edge.
        /// </summary>
        internal static float Edge(float anchorMin, float anchorMax)
        {
            // Anchors (0, 0.2) center at 0.1 and give 0; (0.4, 0.6) give 0.5; (0.8, 1) center at
            // 0.9 and give 1.
            float center = (anchorMin + anchorMax) * 0.5f;
            if (center < 0.34f) return 0f;
            if (center > 0.66f) return 1f;
            return 0.5f;
        }

        /// <summary>
        /// Whether the element stretches with its parent: its anchors span
        /// more than 0.9 of it.
        /// </summary>
        internal static bool Stretched(float anchorMin, float anchorMax)
            => anchorMax - anchorMin > 0.9f;

        /// <summary>
        /// Moves a value toward a still point by the factor k.
        /// </summary>
        internal static float Toward(float value, float still, float k)
            => still + (value - still) * k;

        /// <summary>
        /// Whether two offsets or sizes are the same within rounding.
        /// </summary>
        internal static bool Same(float a, float b)
            => Math.Abs(a - b) <= Hidden * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }
}
