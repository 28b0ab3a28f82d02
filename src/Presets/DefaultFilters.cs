/*
 * Builds the stock filter library in code: a FilterFile stamped with Version and a fixed list of
 * named presets. Each preset sets only the fields it changes, and every other field keeps
 * PhotoFilterPreset's default. Each Create call returns new objects, so a caller may alter the
 * result without affecting later calls. FilterChoices takes the stock names from it before the
 * library has been read.
 */
using UnityEngine;

namespace LightGreen.Presets
{
    /// <summary>
    /// The stock filters and the version they carry. Fields a preset leaves
    /// out mean the default.
    /// </summary>
    internal static class DefaultFilters
    {
        /// <summary>
        /// Written into every file Create builds; per the version field's tooltip, raising it marks
        /// the built-in filters as changed.
        /// </summary>
        internal const int Version = 4;

        /// <summary>
        /// Shorthand for the opaque colours the presets below use.
        /// </summary>
        private static Color C(float r, float g, float b) => new Color(r, g, b);

        /// <summary>
        /// Curves are flat lists of x, y pairs. Negative's (0, 1), (1, 0) swaps black and white.
        /// Solarize rises to 0.9 at 0.55, then falls to 0.2 at white. GameBoy holds y at 0, 0.3333,
        /// 0.6667 and 1 across x bands ending at 0.17, 0.36, 0.57 and 1. That gives four flat grey
        /// levels, which its four-colour gradient then paints from dark to light.
        /// </summary>
        internal static FilterFile Create()
        {
            // Array.Empty from the field initializer is replaced right away by the list below.
            FilterFile file = new FilterFile { version = Version };
            // Mixer rows follow the tooltip: three weights per output channel. In Mono Red all
            // three rows are 0.9, 0.3, -0.2, so each channel becomes 0.9r + 0.3g - 0.2b and the
            // picture turns grey with reds lifted; pure red (1, 0, 0) gives 0.9 everywhere, pure
            // blue -0.2. The three colour-blindness presets are only such mixers, and each of
            // their rows sums to 1, so (1, 1, 1) maps to (1, 1, 1) and white stays white. The
            // list's order is the order the names follow "None" in FilterChoices' fallback.
            file.filters = new[]
            {
                new PhotoFilterPreset { name = "Mono", saturation = -1f, contrast = 0.05f },
                new PhotoFilterPreset { name = "Mono Red", channelMixer = new[] { 0.9f, 0.3f, -0.2f, 0.9f, 0.3f, -0.2f, 0.9f, 0.3f, -0.2f }, contrast = 0.12f },
                new PhotoFilterPreset { name = "Noir", saturation = -1f, curve = new[] { 0f, 0f, 0.3f, 0.14f, 0.7f, 0.82f, 1f, 1f }, contrast = 0.2f, vignette = 0.4f, vignetteSmoothness = 0.5f },
                new PhotoFilterPreset { name = "Sepia", gradient = new[] { C(0.12f, 0.07f, 0.03f), C(0.55f, 0.4f, 0.26f), C(1f, 0.94f, 0.8f) }, gradientStrength = 0.9f, fade = 0.04f },
                new PhotoFilterPreset { name = "Cyanotype", gradient = new[] { C(0.03f, 0.09f, 0.25f), C(0.26f, 0.5f, 0.76f), C(0.88f, 0.93f, 0.97f) }, gradientStrength = 1f, contrast = 0.08f },
                new PhotoFilterPreset { name = "Faded Film", curve = new[] { 0f, 0.07f, 0.25f, 0.27f, 0.75f, 0.74f, 1f, 0.93f }, contrast = -0.08f, saturation = -0.2f, warmth = 0.15f },
                new PhotoFilterPreset { name = "Instant Film", curve = new[] { 0f, 0.08f, 0.5f, 0.52f, 0.85f, 0.84f, 1f, 0.92f }, warmth = 0.15f, tint = -0.2f, saturation = -0.15f, contrast = -0.05f, splitShadows = C(0.42f, 0.54f, 0.5f), splitStrength = 0.35f },
                new PhotoFilterPreset { name = "Bleach Bypass", saturation = -0.55f, contrast = 0.25f, curve = new[] { 0f, 0f, 0.25f, 0.19f, 0.75f, 0.83f, 1f, 1f }, warmth = -0.05f },
                new PhotoFilterPreset { name = "Two-Strip", channelMixer = new[] { 1f, 0f, 0f, 0f, 0.6f, 0.4f, 0f, 0.6f, 0.4f }, warmth = 0.15f, saturation = 0.15f, contrast = 0.1f },
                new PhotoFilterPreset { name = "Vivid", curve = new[] { 0f, 0f, 0.25f, 0.21f, 0.75f, 0.8f, 1f, 1f }, saturation = 0.35f, contrast = 0.08f },
                new PhotoFilterPreset { name = "Warm", warmth = 0.45f, splitHighlights = C(0.8f, 0.62f, 0.4f), splitShadows = C(0.55f, 0.48f, 0.42f), splitStrength = 0.35f },
                new PhotoFilterPreset { name = "Cool", warmth = -0.45f, splitShadows = C(0.36f, 0.52f, 0.62f), splitHighlights = C(0.46f, 0.52f, 0.56f), splitStrength = 0.35f },
                new PhotoFilterPreset { name = "Teal & Orange", splitShadows = C(0.12f, 0.58f, 0.66f), splitHighlights = C(0.92f, 0.56f, 0.22f), splitStrength = 0.9f, saturation = 0.1f, contrast = 0.1f },
                new PhotoFilterPreset { name = "Cross Process", curveRed = new[] { 0f, 0f, 0.25f, 0.17f, 0.75f, 0.85f, 1f, 1f }, curveGreen = new[] { 0f, 0.04f, 0.25f, 0.22f, 0.75f, 0.84f, 1f, 1f }, curveBlue = new[] { 0f, 0.2f, 1f, 0.78f }, saturation = 0.15f, contrast = 0.05f },
                new PhotoFilterPreset { name = "Day for Night", saturation = -0.5f, warmth = -0.5f, curve = new[] { 0f, 0f, 0.5f, 0.26f, 1f, 0.62f }, splitShadows = C(0.3f, 0.42f, 0.62f), splitStrength = 0.5f, vignette = 0.35f },
                new PhotoFilterPreset { name = "Duotone", gradient = new[] { C(0.1f, 0.11f, 0.32f), C(0.98f, 0.64f, 0.52f) }, gradientStrength = 1f },
                new PhotoFilterPreset { name = "Poster", posterize = 5, saturation = 0.2f, contrast = 0.08f },
                new PhotoFilterPreset { name = "GameBoy", saturation = -1f, curve = new[] { 0f, 0f, 0.17f, 0f, 0.2f, 0.3333f, 0.36f, 0.3333f, 0.39f, 0.6667f, 0.57f, 0.6667f, 0.6f, 1f, 1f, 1f }, gradient = new[] { C(0.06f, 0.22f, 0.06f), C(0.19f, 0.38f, 0.19f), C(0.55f, 0.67f, 0.06f), C(0.61f, 0.74f, 0.06f) }, gradientStrength = 1f },
                new PhotoFilterPreset { name = "Solarize", curve = new[] { 0f, 0f, 0.55f, 0.9f, 1f, 0.2f } },
                new PhotoFilterPreset { name = "Negative", curve = new[] { 0f, 1f, 1f, 0f } },
                new PhotoFilterPreset { name = "Thermal", gradient = new[] { C(0.02f, 0.02f, 0.12f), C(0.28f, 0.05f, 0.55f), C(0.82f, 0.1f, 0.35f), C(1f, 0.55f, 0.05f), C(1f, 0.92f, 0.45f), C(1f, 1f, 1f) }, gradientStrength = 1f, contrast = 0.1f },
                new PhotoFilterPreset { name = "Night Vision", brightness = 0.12f, contrast = 0.25f, gradient = new[] { C(0f, 0.03f, 0f), C(0.12f, 0.7f, 0.18f), C(0.8f, 1f, 0.75f) }, gradientStrength = 1f, vignette = 0.55f, vignetteSmoothness = 0.5f, bloom = 0.7f, bloomThreshold = 0.5f },
                new PhotoFilterPreset { name = "Toy Camera", curveRed = new[] { 0f, 0f, 0.25f, 0.2f, 0.75f, 0.82f, 1f, 1f }, curveBlue = new[] { 0f, 0.1f, 1f, 0.88f }, saturation = 0.35f, contrast = 0.15f, vignette = 0.5f, vignetteSmoothness = 0.35f, distortion = 0.25f, aberration = 0.2f },
                new PhotoFilterPreset { name = "Dreamy", fade = 0.06f, contrast = -0.15f, saturation = -0.1f, brightness = 0.04f, splitHighlights = C(0.62f, 0.5f, 0.56f), splitStrength = 0.4f, bloom = 0.6f, bloomThreshold = 0.6f },
                new PhotoFilterPreset { name = "Protanopia", channelMixer = new[] { 0.152286f, 1.052583f, -0.204868f, 0.114503f, 0.786281f, 0.099216f, -0.003882f, -0.048116f, 1.051998f } },
                new PhotoFilterPreset { name = "Deuteranopia", channelMixer = new[] { 0.367322f, 0.860646f, -0.227968f, 0.280085f, 0.672501f, 0.047413f, -0.01182f, 0.04294f, 0.968881f } },
                new PhotoFilterPreset { name = "Tritanopia", channelMixer = new[] { 1.255528f, -0.076749f, -0.178779f, -0.078411f, 0.930809f, 0.147602f, 0.004733f, 0.691367f, 0.3039f } },
            };
            // The caller owns the returned file; nothing here keeps a reference to it.
            return file;
        }
    }
}
