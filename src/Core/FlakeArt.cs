/*
 * Builds a square atlas of soft-edged, frosted snowflake sprites as a flat RGBA float array. Atlas
 * lays out a tiles-by-tiles grid, and DrawFlake fills each cell from one shared Random. A given
 * seed therefore always gives the same atlas, while each cell's shape still differs.
 */
using System;

namespace LightGreen.Core
{
    /// <summary>
    /// Snowflake sprites drawn in code into an RGBA float atlas.
    /// </summary>
    internal static class FlakeArt
    {
        internal static float[] Atlas(int tile, int tiles, float softness, int seed)
        {
            // Example: tile 32 and tiles 4 give a 128-pixel square and 65,536 floats, four per
            // pixel in row-major order.
            int size = tile * tiles;
            var rgba = new float[size * size * 4];
            var random = new Random(seed);

            for (int row = 0; row < tiles; row++)
                for (int col = 0; col < tiles; col++)
                    DrawFlake(rgba, size, col * tile, row * tile, tile, softness, random);

            return rgba;
        }

        private static void DrawFlake(
            float[] rgba, int size, int x0, int y0, int tile, float softness, Random random)
        {
            var arms = new int[3];
            var depth = new float[3];
            var phase = new float[3];
            for (int k = 0; k < 3; k++)
            {
                // Arm counts come out as 2 or 3, 3 or 4, and 4 or 5, and depths fall between 0.015
                // and 0.04, so the edge wobbles by less than 12% of the rim.
                arms[k] = 2 + k + random.Next(0, 2);
                depth[k] = 0.015f + (float)random.NextDouble() * 0.025f;
                phase[k] = (float)(random.NextDouble() * Math.PI * 2.0);
            }

            const float rim = 0.62f;                     // fraction of the tile covered at rest
            float radius = tile * 0.5f;
            float feather = Math.Max(1.2f, softness * radius);

            for (int py = 0; py < tile; py++)
            for (int px = 0; px < tile; px++)
            {
                float x = (px + 0.5f - radius) / radius;
                float y = (py + 0.5f - radius) / radius;
                float d = (float)Math.Sqrt(x * x + y * y);
                float a = (float)Math.Atan2(y, x);

                float wiggle = 1.0f;
                for (int k = 0; k < 3; k++)
                    wiggle += depth[k] * (float)Math.Sin(arms[k] * a + phase[k]);

                float edge = rim * wiggle;
                // A pixel exactly on the edge gets 0.5. With tile 32 (radius 16) and softness 0.1,
                // feather is 1.6 pixels, so a pixel one pixel outside the edge gives 0.5 - 1 / 1.6
                // < 0 and is skipped.
                float t = Clamp01(0.5f - (d - edge) * radius / feather);
                t = t * t * (3f - 2f * t);               // smoothstep
                // Skipped pixels keep the array's zeros, so the space around each flake is fully
                // transparent.
                if (t <= 0.0f) continue;

                // Projects the point onto the unit direction (0.6, -0.8), scaled by the edge, so
                // the bluish frost, with red and green lowered, builds up across one side of each
                // flake.
                float along = (x * 0.6f - y * 0.8f) / Math.Max(edge, 1e-3f);
                float frost = Smooth(0.25f, 0.55f, along) * 0.55f
                            + Smooth(0.60f, 0.85f, along) * 0.45f;

                float r = Lerp(1.00f, 0.80f, frost);
                float g = Lerp(1.00f, 0.88f, frost);
                float b = 1.00f;

                int o = ((y0 + py) * size + (x0 + px)) * 4;
                rgba[o + 0] = r;
                rgba[o + 1] = g;
                rgba[o + 2] = b;
                rgba[o + 3] = t;
            }
        }

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Smooth(float from, float to, float v)
        {
            float t = Clamp01((v - from) / (to - from));
            return t * t * (3f - 2f * t);
        }
    }
}
