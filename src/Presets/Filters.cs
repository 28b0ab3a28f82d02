/*
 * Serializable data shapes for the photo-filter file: a FilterFile carries a version and an array
 * of PhotoFilterPreset, and each preset holds one filter's settings as public fields. The
 * [Serializable] attribute and public fields let Unity's serializer read and write them, and each
 * default below is what a newly constructed preset holds until a value is set.
 */
using System;
using UnityEngine;

namespace LightGreen.Presets;

/// <summary>
/// The file that holds LightGreen's photo filters: a version and the list of filters.
/// </summary>
[Serializable]
public class FilterFile
{
    [Tooltip("Raised when LightGreen's built-in filters change; an older file is backed up and replaced.")]
    public int version;
    /// <summary>
    /// Empty rather than null, so a new FilterFile lists no filters and can be enumerated straight
    /// away.
    /// </summary>
    public PhotoFilterPreset[] filters = Array.Empty<PhotoFilterPreset>();
}

/// <summary>
/// One photo filter: colour adjustments, split toning, a gradient map, a LUT, tone curves and
/// lens effects. Every modifier defaults to off.
/// </summary>
[Serializable]
public class PhotoFilterPreset
{
    /// <summary>
    /// This is the name Filters.Filter holds; FilterChoices lists the built-in presets' names when
    /// FilterStore has none.
    /// </summary>
    public string name = "";

    /// <summary>
    /// The float adjustments from here to gradientStrength default to 0, the middle or the off end
    /// of each tooltip's range.
    /// </summary>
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

    [Tooltip("A .cube file in BepInEx/config/LightGreen.filters to apply first (empty = none).")]
    public string lut = "";
    /// <summary>
    /// The empty default is the off state; a working mixer needs all nine values.
    /// </summary>
    [Tooltip("Nine values: the new red, green and blue, each from (red, green, blue). Empty = none.")]
    public float[] channelMixer = Array.Empty<float>();
    [Tooltip("0 to 1: blacks rise to this, for a faded print.")]
    public float fade;
    [Tooltip("Colour steps per channel, 2 or more. 0 = off.")]
    public int posterize;
    [Tooltip("0 to 1: darker (or vignetteColor) corners. Off in VR.")]
    public float vignette;
    /// <summary>
    /// Example: [0, 0.08, 1, 0.95] is the points (0, 0.08) and (1, 0.95), lifting black to 0.08 and
    /// pulling white down to 0.95.
    /// </summary>
    [Tooltip("Tone curves as x, y pairs from 0 to 1, e.g. [0, 0.08, 1, 0.95]. Empty = none. curve is for all three.")]
    public float[] curve = Array.Empty<float>();
    public float[] curveRed = Array.Empty<float>();
    public float[] curveGreen = Array.Empty<float>();
    public float[] curveBlue = Array.Empty<float>();
    [Tooltip("-1 to 1: barrel (above 0) or pincushion lens distortion. Off in VR.")]
    public float distortion;
    [Tooltip("Split toning: shadows lean toward splitShadows and highlights toward splitHighlights (mid grey = no change).")]
    public Color splitShadows = new(0.5f, 0.5f, 0.5f);
    public Color splitHighlights = new(0.5f, 0.5f, 0.5f);
    [Tooltip("Gradient map: brightness picks a colour along these, dark to light (two for a duotone).")]
    public Color[] gradient = Array.Empty<Color>();
    public Color vignetteColor = Color.black;
    [Tooltip("0 to 1: how gradual the vignette's edge is.")]
    public float vignetteSmoothness = 0.4f;
    [Tooltip("0 to 1: colour fringes at the edges. Off in VR.")]
    public float aberration;
    [Tooltip("0 to 1: extra glow around bright parts, added to the scene's own.")]
    public float bloom;
    [Tooltip("How bright a part has to be to glow, for this filter's bloom.")]
    public float bloomThreshold = 0.6f;
}
