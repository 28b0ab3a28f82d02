/*
 * Decides whether a material can show the toon shader's emissive glow. IsToon checks the shader by
 * name and caches the answer per shader instance. HasVariant compares the material's feature
 * keywords with the combinations that have an emissive variant. The constants name the keyword,
 * toggle, colour and mask the glow uses.
 */
namespace LightGreen.Core;

using System.Collections.Generic;
using System.Linq;
using Material = UnityEngine.Material;
using Object = UnityEngine.Object;
using Shader = UnityEngine.Shader;

/// Emissive glow for the toon shader: the names of the switch, colour and mask
/// inside a material, and the keyword combinations the glow works with.
internal static class ToonEmissive {
    internal const string ShaderName = "Custom/ToonShader";
    /// The switch that draws the glow at all.
    internal const string Keyword = "_EMISSIVEENABLE_ON";
    internal const string Toggle = "_EmissiveEnable";
    internal const string ColorProperty = "_EmissiveColor";
    internal const string TextureProperty = "_EmissiveTex";

    /// The feature keyword combinations that have an emissive variant.
    static readonly string[][] EmissiveBases = {
        new string[0],
        new[] { "_USE_1STAS2ND_ON" },
        new[] { "_TINTMASKENABLE_ON", "_USE_1STAS2ND_ON" },
        new[] { "_BLOATENABLE_ON", "_USE_1STAS2ND_ON" },
        new[] { "_ALPHACUTOFFENABLE_ON", "_BLOATENABLE_ON", "_USE_1STAS2ND_ON" },
    };
    static readonly string[] FeatureKeywords = {
        "_UVMODE_WORLDSPACE", "_UVMODE_TRIPLANAR", "_USE_1STAS2ND_ON", "_USENORMALMAP_ON",
        "_ALPHACUTOFFENABLE_ON", "_TINTMASKENABLE_ON", "_BLOATENABLE_ON", "_SNOWENABLE_ON", "_FRESNELENABLE_ON",
    };
    /// <summary>
    /// Maps a shader instance ID to whether its name matched ShaderName; it is shared by all calls
    /// and cleared all at once when it reaches 256 entries.
    /// </summary>
    static readonly Dictionary<int, bool> ShaderCache = new();

    /// True when this material's shader is the toon one, cached per shader instance.
    internal static bool IsToon(Material m) {
        Shader shader;
        if (m == null || (shader = m.shader) == null) return false;
        int id = shader.GetInstanceID();
        if (ShaderCache.TryGetValue(id, out var value)) return value;
        // Shader instances come and go over a session; an uncapped table here
        // would keep growing.
        if (ShaderCache.Count >= 256) ShaderCache.Clear();
        // The assignment stores the result and returns it, so the name compare runs once per
        // shader instance until the next clear.
        return ShaderCache[id] = shader.name == ShaderName;
    }

    /// True when the material's feature keywords form one of the combinations
    /// listed in EmissiveBases.
    internal static bool HasVariant(Material m) {
        // Only keywords from FeatureKeywords count, so other keywords such as Keyword itself do
        // not block a match, and the set drops duplicates; unlike IsToon, this does not accept a
        // null material.
        var features = new HashSet<string>(m.shaderKeywords.Where(k => FeatureKeywords.Contains(k)));
        // SetEquals needs an exact match: {_USE_1STAS2ND_ON, _USENORMALMAP_ON} matches no entry,
        // while a material with no feature keywords matches the empty first entry.
        return EmissiveBases.Any(b => features.SetEquals(b));
    }
}
