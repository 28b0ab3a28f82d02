/*
 * Fill samples the filter over an evenly spaced red-green-blue lattice and stores each result in
 * strip order. Apply is the whole filter for one colour, and its stages always run in the same
 * fixed order: cube lookup, channel mixer, warmth and tint, brightness, contrast, saturation,
 * curves, split toning, gradient map, fade, then posterize. A stage is skipped when its setting is
 * neutral, so a default FilterSpec changes a colour only through the clamps. The colour is clamped
 * before the curves read it and again after the blends.
 */
namespace LightGreen.Core;

using System;

// The colour pipeline: it builds the 3D-LUT that carries a FilterSpec.
internal static class LutBuilder
{
    // Writes the size^3 points of a LUT in strip layout (one row per green step, blue blocks of red runs) straight
    // into the caller's strip, so no second array is allocated and no pixel buffer is copied. The strip's length
    // has to be size^3.
    internal static void Fill(FilterSpec spec, int size, Rgb[] strip)
    {
        if (size < 2) throw new ArgumentOutOfRangeException(nameof(size));
        if (strip == null || strip.Length != size * size * size) throw new ArgumentException("wrong table length", nameof(strip));
        // With size 32, step is 1/31, so index 0 gives exactly 0 and index 31 gives exactly 1.
        float step = 1f / (size - 1);
        int plane = size * size;
        // The point (r, g, b) goes to g*size² + b*size + r. With size 4, the point r=1, g=2, b=3
        // lands at 2*16 + 3*4 + 1 = 45.
        for (int b = 0; b < size; b++)
            for (int g = 0; g < size; g++)
                for (int r = 0; r < size; r++)
                    strip[g * plane + b * size + r] = Apply(spec, new Rgb(r * step, g * step, b * step));
    }

    internal static Rgb Apply(FilterSpec f, Rgb c)
    {
        if (f.Cube != null) c = f.Cube.Sample(c);
        // A mixer array whose length is not 9 is ignored. The nine values are read row by row, so
        // m[0..2] produce the output red.
        if (f.ChannelMixer != null && f.ChannelMixer.Length == 9)
        {
            float[] m = f.ChannelMixer;
            c = new Rgb(m[0] * c.R + m[1] * c.G + m[2] * c.B,
                        m[3] * c.R + m[4] * c.G + m[5] * c.B,
                        m[6] * c.R + m[7] * c.G + m[8] * c.B);
        }
        // Warmth of 1 scales red by 1.15 and blue by 0.85. Tint acts on green only, so a tint of 1
        // scales green by 0.88.
        if (f.Warmth != 0f || f.Tint != 0f)
            c = new Rgb(c.R * (1f + 0.15f * f.Warmth), c.G * (1f - 0.12f * f.Tint), c.B * (1f - 0.15f * f.Warmth));
        if (f.Brightness != 0f)
        {
            float g = 1f + f.Brightness;
            c = new Rgb(c.R * g, c.G * g, c.B * g);
        }
        if (f.Contrast != 0f)
        {
            float k = 1f + f.Contrast;
            // Contrast pivots on 0.5. A contrast of 1 doubles each channel's distance from 0.5, so
            // 0.7 becomes 0.9.
            c = new Rgb((c.R - 0.5f) * k + 0.5f, (c.G - 0.5f) * k + 0.5f, (c.B - 0.5f) * k + 0.5f);
        }
        if (f.Saturation != 0f)
        {
            float luma = c.Luminance;
            float k = 1f + f.Saturation;
            // Each channel moves away from the luminance, or toward it. A saturation of -1 gives k
            // = 0, which sets every channel to the luminance and leaves a grey.
            c = new Rgb(luma + (c.R - luma) * k, luma + (c.G - luma) * k, luma + (c.B - luma) * k);
        }
        c = c.Clamped;
        if (f.Master != null)
            c = new Rgb(f.Master.Evaluate(c.R), f.Master.Evaluate(c.G), f.Master.Evaluate(c.B));
        // The per-channel curves read the output of the master curve, not the raw colour.
        if (f.Red != null) c.R = f.Red.Evaluate(c.R);
        if (f.Green != null) c.G = f.Green.Evaluate(c.G);
        if (f.Blue != null) c.B = f.Blue.Evaluate(c.B);
        c = c.Clamped;
        // Shadows get one colour and highlights another, blended by luminance.
        if (f.SplitStrength > 0f)
        {
            // SplitBalance shifts the luminance by 0.35 for each unit. Below 0.15 the shadow
            // colour is used alone, above 0.85 the highlight colour alone, and between them the
            // two blend smoothly.
            float split = SmoothStep(0.15f, 0.85f, c.Luminance + f.SplitBalance * 0.35f);
            Rgb tint = Rgb.Lerp(f.SplitShadows, f.SplitHighlights, split);
            // The strength is clamped, so a value above 1 cannot push the colour past the
            // soft-light result.
            c = Rgb.Lerp(c, SoftLight(c, tint), Rgb.Clamp01(f.SplitStrength));
        }
        if (f.Gradient != null && f.Gradient.Length >= 2 && f.GradientStrength > 0f)
            c = Rgb.Lerp(c, SampleGradient(f.Gradient, c.Luminance), Rgb.Clamp01(f.GradientStrength));
        if (f.Fade > 0f)
        {
            // Fade raises black toward the lift value and keeps white fixed. With a fade of 0.2, a
            // channel at 0 becomes 0.2 and a channel at 1 stays 1.
            float lift = Rgb.Clamp01(f.Fade);
            c = new Rgb(lift + c.R * (1f - lift), lift + c.G * (1f - lift), lift + c.B * (1f - lift));
        }
        c = c.Clamped;
        if (f.Posterize >= 2)
        {
            // Posterize 4 gives 3 intervals. A channel at 0.4 becomes round(1.2)/3, which is
            // 0.333.
            float steps = f.Posterize - 1;
            c = new Rgb((float)Math.Round(c.R * steps) / steps, (float)Math.Round(c.G * steps) / steps, (float)Math.Round(c.B * steps) / steps);
        }
        return c;
    }

    private static Rgb SoftLight(Rgb a, Rgb b) => new Rgb(SoftLight(a.R, b.R), SoftLight(a.G, b.G), SoftLight(a.B, b.B));

    /// <summary>
    /// When b is 0.5 the result is a itself. When b is 0 it is a², which darkens. When b is 1 it is
    /// 2a - a², which brightens.
    /// </summary>
    private static float SoftLight(float a, float b) => (1f - 2f * b) * a * a + 2f * b * a;

    private static float SmoothStep(float edge0, float edge1, float x)
    {
        float t = Rgb.Clamp01((x - edge0) / (edge1 - edge0));
        // Hermite easing: t = 0.5 gives 0.5, and the slope is flat at both edges.
        return t * t * (3f - 2f * t);
    }

    private static Rgb SampleGradient(Rgb[] stops, float v)
    {
        // With three stops and v = 0.75, at is 1.5, so the result lies halfway between stops[1]
        // and stops[2]. With v = 1, i is capped at 1 and the fraction is 1, which returns the last
        // stop exactly.
        float at = Rgb.Clamp01(v) * (stops.Length - 1);
        int i = Math.Min((int)at, stops.Length - 2);
        return Rgb.Lerp(stops[i], stops[i + 1], at - i);
    }
}
