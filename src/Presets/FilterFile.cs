/*
 * Defines the serialized filter library, a version plus a list of presets that each hold a set of
 * colour adjustments, and the setting value list that offers names from it. FilterChoices reads
 * FilterStore's revision on every query and rebuilds its name array only when that revision has
 * moved. While the revision is 0 or less, it offers the stock filters' names instead. Invalidate
 * forces the next query to rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LightGreen.Presets
{
    /// <summary>
    /// The filter names a setting accepts: "None", then the library's filters,
    /// or the stock ones while the library has not been read.
    /// </summary>
    internal sealed class FilterChoices : AcceptableValueList<string>
    {
        private static int _cachedRevision = -1;
        private static string[] _cachedValues;

        /// <summary>
        /// The base list is a snapshot taken at construction; the AcceptableValues override below
        /// replaces it with the live list.
        /// </summary>
        internal FilterChoices() : base(Current()) { }

        public override string[] AcceptableValues => Current();

        /// <summary>
        /// Any string passes, including names not in the list; only null and non-strings are
        /// rejected.
        /// </summary>
        public override bool IsValid(object value) => value is string;

        public override object Clamp(object value)
        {
            string name = value as string;
            // Null, empty or whitespace-only becomes "None"; any other name is returned as given,
            // not trimmed and not checked against the list.
            return name == null || name.Trim().Length == 0 ? "None" : name;
        }

        public override string ToDescriptionString()
        {
            // Names that sanitize to nothing are dropped, so the description never shows an empty
            // entry between commas.
            string[] names = Current()
                .Select(FilterStore.SanitizeName)
                .Where(n => n.Length > 0)
                .ToArray();
            return "# Acceptable values: " + string.Join(", ", names);
        }

        /// <summary>The settings file changed: the next list is read afresh.</summary>
        internal static void Invalidate()
        {
            _cachedRevision = -1;
            _cachedValues = null;
        }

        internal static string[] Current()
        {
            int revision = FilterStore.Revision;
            // The returned array is shared by every caller until the revision changes, so it must
            // not be modified.
            if (_cachedValues != null && _cachedRevision == revision) return _cachedValues;
            List<string> names = new List<string> { "None" };
            // At revision 0 or below, Create builds a whole stock file just to take its names,
            // once per rebuild.
            if (revision > 0)
            {
                names.AddRange(FilterStore.Names);
            }
            else
            {
                names.AddRange(DefaultFilters.Create().filters.Select(f => f.name));
            }
            _cachedValues = names.ToArray();
            _cachedRevision = revision;
            return _cachedValues;
        }
    }

    [Serializable]
    public class FilterFile
    {
        [Tooltip("Raised when LightGreen's built-in filters change; an older file is backed up and replaced.")]
        public int version;
        /// <summary>
        /// Empty rather than null, so code walking a newly constructed file's filters never meets
        /// null.
        /// </summary>
        public PhotoFilterPreset[] filters = Array.Empty<PhotoFilterPreset>();
    }

    [Serializable]
    public class PhotoFilterPreset
    {
        public string name = "";

        [Tooltip("A .cube file in BepInEx/config/LightGreen.filters to apply first (empty = none).")]
        public string lut = "";

        [Tooltip("Nine values: the new red, green and blue, each from (red, green, blue). Empty = none.")]
        public float[] channelMixer = Array.Empty<float>();

        [Tooltip("Tone curves as x, y pairs from 0 to 1, e.g. [0, 0.08, 1, 0.95]. Empty = none. curve is for all three.")]
        public float[] curve = Array.Empty<float>();
        public float[] curveRed = Array.Empty<float>();
        public float[] curveGreen = Array.Empty<float>();
        public float[] curveBlue = Array.Empty<float>();

        [Tooltip("Split toning: shadows lean toward splitShadows and highlights toward splitHighlights (mid grey = no change).")]
        public Color splitShadows = new Color(0.5f, 0.5f, 0.5f);
        public Color splitHighlights = new Color(0.5f, 0.5f, 0.5f);

        [Tooltip("Gradient map: brightness picks a colour along these, dark to light (two for a duotone).")]
        public Color[] gradient = Array.Empty<Color>();

        [Tooltip("-1 to 1: cooler to warmer.")]
        public float warmth;

        [Tooltip("-1 to 1: greener to more magenta.")]
        public float tint;

        [Tooltip("-1 to 1.")]
        public float brightness;

        [Tooltip("-1 to 1.")]
        public float contrast;

        [Tooltip("-1 (grey) to 1.")]
        public float saturation;

        [Tooltip("-1 to 1: more of the picture counts as shadow, or as highlight.")]
        public float splitBalance;

        [Tooltip("0 to 1. 0 = no split toning.")]
        public float splitStrength;

        [Tooltip("0 to 1. 0 = no gradient map.")]
        public float gradientStrength;

        [Tooltip("0 to 1: blacks rise to this, for a faded print.")]
        public float fade;

        [Tooltip("Colour steps per channel, 2 or more. 0 = off.")]
        public int posterize;

        [Tooltip("0 to 1: darker (or vignetteColor) corners. Off in VR.")]
        public float vignette;
        public Color vignetteColor = Color.black;

        [Tooltip("0 to 1: how gradual the vignette's edge is.")]
        public float vignetteSmoothness = 0.4f;

        [Tooltip("-1 to 1: barrel (above 0) or pincushion lens distortion. Off in VR.")]
        public float distortion;

        [Tooltip("0 to 1: colour fringes at the edges. Off in VR.")]
        public float aberration;

        [Tooltip("0 to 1: extra glow around bright parts, added to the scene's own.")]
        public float bloom;

        [Tooltip("How bright a part has to be to glow, for this filter's bloom.")]
        public float bloomThreshold = 0.6f;
    }
}
