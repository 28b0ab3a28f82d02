namespace LightGreen.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    /// <summary>
    /// The stylised shader's emission.  A shader without the property is simply left alone.
    /// </summary>
    internal static class ToonEmissive
    {
        internal const string ShaderName = "Custom/ToonShader";
        internal const string Keyword    = "_EMISSIVEENABLE_ON";
        internal const string Toggle     = "_EmissiveEnable";
        internal const string ColorProperty   = "_EmissiveColor";
        internal const string TextureProperty = "_EmissiveTex";

        internal static bool IsToon(Material m)
        {
            // The shader name must match exactly and is case-sensitive.
            return m != null && m.shader != null && m.shader.name == ShaderName;
        }

        /// <summary>
        /// Whether the material's own feature keywords form exactly one of the
        /// <see cref="EmissiveBases"/> permutations, which have an emissive variant.
        /// </summary>
        internal static bool HasVariant(Material m)
        {
            // Only feature keywords count; any other keyword, the emissive one included, does not
            // affect the match.
            HashSet<string> features = new HashSet<string>(m.shaderKeywords.Where(k => FeatureKeywords.Contains(k)));
            // The set must match exactly in any order: _USE_1STAS2ND_ON with _USENORMALMAP_ON
            // matches nothing. No feature keywords matches the empty set.
            return EmissiveBases.Any(b => features.SetEquals(b));
        }

        // The feature keyword sets whose emissive variant exists.
        private static readonly string[][] EmissiveBases =
        {
            new string[0],
            new[] { "_USE_1STAS2ND_ON" },
            new[] { "_TINTMASKENABLE_ON", "_USE_1STAS2ND_ON" },
            new[] { "_BLOATENABLE_ON",    "_USE_1STAS2ND_ON" },
            new[] { "_ALPHACUTOFFENABLE_ON", "_BLOATENABLE_ON", "_USE_1STAS2ND_ON" },
        };

        /// <summary>
        /// Keywords outside this list are ignored by HasVariant.
        /// </summary>
        private static readonly string[] FeatureKeywords =
        {
            "_UVMODE_WORLDSPACE", "_UVMODE_TRIPLANAR", "_USE_1STAS2ND_ON", "_USENORMALMAP_ON",
            "_ALPHACUTOFFENABLE_ON", "_TINTMASKENABLE_ON", "_BLOATENABLE_ON", "_SNOWENABLE_ON",
            "_FRESNELENABLE_ON",
        };
    }
}
