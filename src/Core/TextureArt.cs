/*
 * Turns a flat array of float RGBA values into a square texture. ToByte clamps and rounds each
 * channel, ToPixels groups every four floats into one pixel, and Make uploads those pixels and
 * builds the mip chain.
 */
namespace LightGreen.Core;

using Color32 = UnityEngine.Color32;
using HideFlags = UnityEngine.HideFlags;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using Texture2D = UnityEngine.Texture2D;
using TextureFormat = UnityEngine.TextureFormat;
using TextureWrapMode = UnityEngine.TextureWrapMode;

/// Helpers for building procedural textures: turning float colours into pixels
/// and producing a ready, mip mapped texture that is hidden and not saved.
internal static class TextureArt {
    /// <summary>
    /// Clamps to 0..1 before scaling, and the negated comparisons also send NaN to 0; for example
    /// 0.2 becomes RoundToInt(51.0) = 51.
    /// </summary>
    internal static byte ToByte(float v) => !(v > 0f) ? (byte)0 : !(v < 1f) ? (byte)255 : (byte)Mathf.RoundToInt(v * 255f);

    internal static Color32[] ToPixels(float[] rgba) {
        var pixels = new Color32[rgba.Length / 4];
        // Floats past the last multiple of four are dropped, so 10 floats make 2 pixels.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(ToByte(rgba[i * 4]), ToByte(rgba[i * 4 + 1]), ToByte(rgba[i * 4 + 2]), ToByte(rgba[i * 4 + 3]));
        return pixels;
    }

    /// <summary>
    /// rgba must hold size*size*4 values, so that the pixel count matches the texture that
    /// SetPixels32 fills.
    /// </summary>
    internal static Texture2D Make(string name, float[] rgba, int size) {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name, hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Trilinear };
        tex.SetPixels32(ToPixels(rgba));
        // Builds the mip levels from level 0 and then drops the CPU copy, so the texture's pixels
        // cannot be read or set after this.
        tex.Apply(true, true);
        return tex;
    }
}
