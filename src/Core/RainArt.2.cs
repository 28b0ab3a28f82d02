namespace LightGreen.Core
{
    using System;

    /// <summary>
    /// The rain mote texture: a soft white disc.
    /// </summary>
    internal static class RainArt
    {
        /// <summary>
        /// Straight-alpha RGBA of a mote -- a circle, fully opaque through most of its radius and
        /// feathered out at the edge so no sprite border shows -- every colour channel 1.
        /// </summary>
        internal static float[] Disc(int size)
        {
            // The disc has size² texels of 4 floats, row by row from y 0.
            float[] rgba = new float[size * size * 4];
            float half = size * 0.5f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Distances are taken from texel centres; for size 32 the middle texel (15,15)
                // lies about 0.71 from the centre.
                float r = Distance(x, y, half);

                // Full strength through the core, feathered over 1.5 texels around 85% of the
                // radius so the sprite's square edges never show.
                Set(rgba, size, x, y, 1f, Cover(r, half * 0.85f, 1.5f));
            }
            return rgba;
        }

        /// <summary>Distance from the texel's centre to the disc's centre.</summary>
        private static float Distance(int x, int y, float half)
        {
            float dx = x + 0.5f - half;
            float dy = y + 0.5f - half;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Cover at <paramref name="r"/>: full inside
        /// <paramref name="radius"/>, fading to none over <paramref name="edge"/>.</summary>
        private static float Cover(float r, float radius, float edge)
        {
            // At r = radius the alpha is 0.5; it is 1 by radius - 0.75 and 0 by radius + 0.75. For
            // size 32, full cover ends near 12.85 and none remains past 14.35.
            return Smooth(Clamp01(0.5f - (r - radius) / edge));
        }

        /// <summary>Write one white texel: <paramref name="white"/> with <paramref name="alpha"/>.</summary>
        private static void Set(float[] rgba, int size, int x, int y, float white, float alpha)
        {
            int i = (y * size + x) * 4;
            rgba[i] = rgba[i + 1] = rgba[i + 2] = white;
            rgba[i + 3] = alpha;
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }

        /// <summary>Cubic smoothstep on [0,1].</summary>
        private static float Smooth(float t)
        {
            return t * t * (3f - 2f * t);
        }
    }
}
