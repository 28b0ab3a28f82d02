/*
 * Disc returns a size-by-size RGBA float image, 4 floats per pixel, that is white everywhere. Its
 * alpha is a soft-edged disc whose radius is 0.85 of half the size. With size 64, half is 32 and
 * the radius is 27.2.
 */
namespace LightGreen.Core;

using System;

internal static class RainArt
{
    private static float Distance(int x, int y, float half)
    {
        // Distance is measured from the pixel centre, so a pixel at x is treated as sitting at x +
        // 0.5.
        float dx = x + 0.5f - half, dy = y + 0.5f - half;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    internal static float[] Disc(int size)
    {
        var rgba = new float[size * size * 4];
        float half = size * 0.5f;
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
            float r = Distance(x, y, half);
            Set(rgba, size, x, y, 1f, Cover(r, half * 0.85f, 1.5f));
        }
        return rgba;
    }

    /// <summary>
    /// The alpha falls from 1 to 0 over 1.5 pixels, centred on the radius. At r = radius it is 0.5,
    /// at radius - 0.75 it is 1, and at radius + 0.75 it is 0.
    /// </summary>
    private static float Cover(float r, float radius, float edge) => Smooth(Clamp01(0.5f - (r - radius) / edge));
    private static void Set(float[] rgba, int size, int x, int y, float white, float alpha)
    {
        int i = (y * size + x) * 4;
        rgba[i] = white; rgba[i + 1] = white; rgba[i + 2] = white; rgba[i + 3] = alpha;
    }

    private static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    private static float Smooth(float t) => t * t * (3f - 2f * t);
}
