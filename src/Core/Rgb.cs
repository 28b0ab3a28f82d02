/*
 * A colour as three floats, red, green and blue, with no alpha. The channels are not clamped as
 * they are set: the filter's stages may push them below 0 or above 1, and Clamped brings them back.
 * Luminance weighs the channels by the Rec. 709 coefficients, as the rest of LightGreen does.
 */
namespace LightGreen.Core;

/// <summary>
/// One colour of the photo filter's pipeline. A struct with plain fields, so a table of them is a
/// single array and a channel can be set in place.
/// </summary>
internal struct Rgb
{
    internal float R;
    internal float G;
    internal float B;

    internal Rgb(float r, float g, float b)
    {
        R = r;
        G = g;
        B = b;
    }

    /// <summary>
    /// 0.2126 R + 0.7152 G + 0.0722 B: white gives 1, pure green 0.7152.
    /// </summary>
    internal float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    /// <summary>Each channel brought into 0 to 1 by <see cref="Clamp01"/>.</summary>
    internal Rgb Clamped => new Rgb(Clamp01(R), Clamp01(G), Clamp01(B));

    /// <summary>
    /// a at t = 0, b at t = 1, channel by channel. t is not clamped: the callers clamp what needs
    /// it.
    /// </summary>
    internal static Rgb Lerp(Rgb a, Rgb b, float t) =>
        new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    /// <summary>
    /// The value within 0 and 1. The comparisons are written so that NaN fails the first one and
    /// gives 0.
    /// </summary>
    internal static float Clamp01(float v) => v > 0f ? (v < 1f ? v : 1f) : 0f;
}
