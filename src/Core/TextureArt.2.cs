namespace LightGreen.Core
{
    using UnityEngine;

    /// <summary>
    /// The texture half of the renderer's private art.
    /// </summary>
    internal static class TextureArt
    {
        /// <summary>One colour channel as a byte: 0 and below is 0, 1 and above is 255.</summary>
        internal static byte ToByte(float v)
        {
            // A channel of 0.2 becomes 51.
            return v <= 0f ? (byte)0 : v >= 1f ? (byte)255 : (byte)Mathf.RoundToInt(v * 255f);
        }

        /// <summary>The art's own texels, for <see cref="Make"/> and for filling an existing texture.</summary>
        internal static Color32[] ToPixels(float[] rgba)
        {
            // Trailing floats that do not make a whole texel are ignored.
            Color32[] pixels = new Color32[rgba.Length / 4];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(ToByte(rgba[i * 4]), ToByte(rgba[i * 4 + 1]),
                    ToByte(rgba[i * 4 + 2]), ToByte(rgba[i * 4 + 3]));
            return pixels;
        }

        /// <summary>
        /// Straight RGBA art as a sampleable texture, with its mip chain built and no longer readable
        /// once uploaded.
        /// </summary>
        internal static Texture2D Make(string name, float[] rgba, int size)
        {
            // SetPixels32 below needs exactly size² pixels, which Disc(size) supplies.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true);
            t.name = name;
            // The texture is neither saved nor unloaded with scenes, so it must be destroyed
            // explicitly.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;           // mote sprites are not repeated art
            t.filterMode = FilterMode.Trilinear;
            t.SetPixels32(ToPixels(rgba));
            // After this, CPU-side reads and writes of the pixels throw.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }
    }
}
