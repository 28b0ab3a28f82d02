/*
 * The settings the colour pipeline reads, one field per stage, as FilterStore.ToSpec fills them in
 * from a filter's preset: already clamped to their ranges, with null for a stage that is absent.
 * A FilterSpec left at its defaults is neutral, so LutBuilder changes a colour with it only
 * through its clamps.
 */
namespace LightGreen.Core;

/// <summary>
/// What a photo filter does to a colour, in the terms <see cref="LutBuilder"/> applies.
/// </summary>
internal sealed class FilterSpec
{
    /// <summary>The .cube table applied first; null for none.</summary>
    internal CubeLut Cube;

    /// <summary>Nine weights, row by row: m[0..2] make the new red from red, green and blue. Null for none.</summary>
    internal float[] ChannelMixer;

    /// <summary>-1 to 1: cooler to warmer.</summary>
    internal float Warmth;

    /// <summary>-1 to 1: greener to more magenta.</summary>
    internal float Tint;

    /// <summary>-1 to 1; 0 leaves the colour as it is.</summary>
    internal float Brightness;

    /// <summary>-1 to 1, pivoting on 0.5.</summary>
    internal float Contrast;

    /// <summary>-1 (grey) to 1.</summary>
    internal float Saturation;

    /// <summary>The tone curve for all three channels; null for none.</summary>
    internal Curve Master;

    /// <summary>The red channel's curve, read after <see cref="Master"/>; null for none.</summary>
    internal Curve Red;

    /// <summary>The green channel's curve, read after <see cref="Master"/>; null for none.</summary>
    internal Curve Green;

    /// <summary>The blue channel's curve, read after <see cref="Master"/>; null for none.</summary>
    internal Curve Blue;

    /// <summary>The colour the dark parts lean toward in split toning; mid grey changes nothing.</summary>
    internal Rgb SplitShadows;

    /// <summary>The colour the bright parts lean toward in split toning; mid grey changes nothing.</summary>
    internal Rgb SplitHighlights;

    /// <summary>-1 to 1: more of the picture counts as shadow, or as highlight.</summary>
    internal float SplitBalance;

    /// <summary>0 to 1; 0 is no split toning.</summary>
    internal float SplitStrength;

    /// <summary>Two or more colours, dark to light, that luminance picks along; null for none.</summary>
    internal Rgb[] Gradient;

    /// <summary>0 to 1; 0 is no gradient map.</summary>
    internal float GradientStrength;

    /// <summary>0 to 1: the level black rises to, white staying white.</summary>
    internal float Fade;

    /// <summary>Levels per channel, 2 to 64; below 2 is off.</summary>
    internal int Posterize;
}
