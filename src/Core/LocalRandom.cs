/*
 * The plugin's own random numbers, drawn from a System.Random of its own, so the effects never
 * advance UnityEngine.Random and the game's own random sequence is left as it would be.
 */
using UnityEngine;

namespace LightGreen.Core
{
    /// <summary>
    /// Random numbers for the plugin's effects, kept apart from the game's.
    /// </summary>
    internal static class LocalRandom
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>A number from 0 up to 1.</summary>
        internal static float Value => (float)Source.NextDouble();

        /// <summary>A number from min up to max.</summary>
        internal static float Range(float min, float max) => min + (max - min) * Value;

        /// <summary>
        /// A point inside a circle of radius 1. The radius is the square root of a uniform draw, so
        /// points fall evenly over the area rather than bunching at the centre.
        /// </summary>
        internal static Vector2 InsideUnitCircle
        {
            get
            {
                float angle = Value * 2f * Mathf.PI;
                return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Mathf.Sqrt(Value);
            }
        }
    }
}
