namespace LightGreen.Core
{
    using System;

    /// <summary>
    /// Bakes a <see cref="FilterSpec"/> into a cube LUT.  <see cref="Apply"/> is the whole colour transform
    /// in one place, and <see cref="Fill"/> runs it over every cell of a table.
    /// </summary>
    internal static class LutBuilder
    {
        /// <summary>Fill <paramref name="strip"/> with <paramref name="spec"/> evaluated at every lattice point.</summary>
        internal static void Fill(FilterSpec spec, int size, Rgb[] strip)
        {
            // Below two cells the step 1 / (size - 1) would divide by zero.
            if (size < 2) throw new ArgumentOutOfRangeException("size");
            // The table holds size³ cells; size 33 needs 35937.
            if (strip == null || strip.Length != size * size * size) throw new ArgumentException("wrong table length", "strip");
            // The last index maps to exactly 1; size 33 gives step 1/32, and index 32 gives 1.
            float step = 1f / (size - 1);
            int slice = size * size;

            // Green varies slowest, then blue, then red; for size 2, (r 1, g 0, b 1) lands at 0*4
            // + 1*2 + 1 = 3.
            for (int b = 0; b < size; b++)
            for (int g = 0; g < size; g++)
            for (int r = 0; r < size; r++)
                strip[g * slice + b * size + r] = Apply(spec, new Rgb(r * step, g * step, b * step));
        }

        /// <summary>
        /// Map one colour through the whole filter.
        /// </summary>
        internal static Rgb Apply(FilterSpec f, Rgb c)
        {
            // 0. A loaded LUT is a complete grade of its own; everything below is a control the
            //    player tunes on top of it.
            if (f.Cube != null) c = f.Cube.Sample(c);

            // 1. Channel mixer: a 3x3 matrix applied before every white-balance control.
            if (f.ChannelMixer != null && f.ChannelMixer.Length == 9)
            {
                // Row-major: row i gives output channel i, so 1,0,0, 0,1,0, 0,0,1 leaves colours
                // unchanged. Any other length skips the mixer.
                float[] m = f.ChannelMixer;
                c = new Rgb(
                    m[0] * c.R + m[1] * c.G + m[2] * c.B,
                    m[3] * c.R + m[4] * c.G + m[5] * c.B,
                    m[6] * c.R + m[7] * c.G + m[8] * c.B);
            }

            // 2. White balance.
            if (f.Warmth != 0f || f.Tint != 0f)
                c = new Rgb(
                    c.R * (1f + 0.15f * f.Warmth),
                    c.G * (1f - 0.12f * f.Tint),
                    c.B * (1f - 0.15f * f.Warmth));
            // Warmth 1 scales red by 1.15 and blue by 0.85; Tint 1 scales green by 0.88. Values
            // are not clamped until the saturation step has run.
            if (f.Brightness != 0f)
            {
                float g = 1f + f.Brightness;
                c = new Rgb(c.R * g, c.G * g, c.B * g);
            }
            if (f.Contrast != 0f)
            {
                float k = 1f + f.Contrast;
                // Contrast pivots on 0.5; Contrast -1 flattens every channel to 0.5.
                c = new Rgb((c.R - .5f) * k + .5f, (c.G - .5f) * k + .5f, (c.B - .5f) * k + .5f);
            }
            if (f.Saturation != 0f)
            {
                float luma = c.Luminance;
                float k = 1f + f.Saturation;
                // Saturation -1 gives the grey of the colour's luminance.
                c = new Rgb(luma + (c.R - luma) * k, luma + (c.G - luma) * k, luma + (c.B - luma) * k);
            }
            // Curves are evaluated only on values in [0,1].
            c = c.Clamped;

            // 3. Tone curves.  Master first (shared shape), then each channel on top.
            if (f.Master != null) c = new Rgb(f.Master.Evaluate(c.R), f.Master.Evaluate(c.G), f.Master.Evaluate(c.B));
            // Channel curves act on the master curve's output, not on the input colour.
            if (f.Red != null) c.R = f.Red.Evaluate(c.R);
            if (f.Green != null) c.G = f.Green.Evaluate(c.G);
            if (f.Blue != null) c.B = f.Blue.Evaluate(c.B);
            c = c.Clamped;

            // 4. Split toning.  The balance slider slides the midtone point between the shadow and
            //    highlight tints; SoftLight keeps the grade dark in black and bright in white, so it
            //    does not lift blacks the way a plain colour blend would.
            if (f.SplitStrength > 0f)
            {
                // Luminance under 0.15 takes the pure shadow tint and luminance over 0.85 the pure
                // highlight tint; balance 1 adds 0.35 first. For luminance 0.5 and balance 0, the
                // pivot is 0.5.
                float pivot      = SmoothStep(0.15f, 0.85f, c.Luminance + f.SplitBalance * 0.35f);
                Rgb tone         = Rgb.Lerp(f.SplitShadows, f.SplitHighlights, pivot);
                c                = Rgb.Lerp(c, SoftLight(c, tone), Rgb.Clamp01(f.SplitStrength));
            }

            // 5. Gradient map: luminance is replaced by its colour along the ramp, blended over how
            //    strongly the player asked for it.
            if (f.Gradient != null && f.Gradient.Length >= 2 && f.GradientStrength > 0f)
                c = Rgb.Lerp(c, SampleGradient(f.Gradient, c.Luminance), Rgb.Clamp01(f.GradientStrength));

            // 6. Matte fade: black is raised to the fade value and every other value is compressed
            //    above it, uniformly; white stays white.
            if (f.Fade > 0f)
            {
                float a = Rgb.Clamp01(f.Fade);
                // Fade 0.2 maps 0 to 0.2, 0.5 to 0.6 and 1 to 1.
                c = new Rgb(a + c.R * (1f - a), a + c.G * (1f - a), a + c.B * (1f - a));
            }
            c = c.Clamped;

            // 7. Posterize is the destructive high-frequency control, so it sits last.
            if (f.Posterize >= 2)
            {
                // n + 1 levels per channel; Posterize 4 gives 0, 1/3, 2/3, 1, and 0.4 becomes 1/3.
                float n = f.Posterize - 1;
                c = new Rgb(
                    (float)Math.Round(c.R * n) / n,
                    (float)Math.Round(c.G * n) / n,
                    (float)Math.Round(c.B * n) / n);
            }
            return c;
        }

        private static Rgb SoftLight(Rgb a, Rgb b)
        {
            return new Rgb(SoftLight(a.R, b.R), SoftLight(a.G, b.G), SoftLight(a.B, b.B));
        }

        private static float SoftLight(float a, float b)
        {
            // A base of 0 or 1 is kept for any tone, and tone 0.5 leaves the base unchanged.
            return (1f - 2f * b) * a * a + 2f * b * a;
        }

        private static float SmoothStep(float edge0, float edge1, float x)
        {
            float t = Rgb.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        private static Rgb SampleGradient(Rgb[] stops, float v)
        {
            float p = Rgb.Clamp01(v) * (stops.Length - 1);
            // With 3 stops, v 0.75 gives p 1.5, i 1, t 0.5; v 1 gives i 1, t 1, the last stop.
            int  i = Math.Min((int)p, stops.Length - 2);
            return Rgb.Lerp(stops[i], stops[i + 1], p - i);
        }
    }
}
