using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace LightGreen.Presets
{
    /// <summary>
    /// One time of day's look: sun, moon, sky, ambient light, haze, rim light
    /// and colour grading. All of it lives in presets.json.
    /// </summary>
    [Serializable]
    public class TimePreset
    {
        /// <summary>
        /// 0 keeps the hole's sun; 1 uses this preset's sun height and colour.
        /// </summary>
        [Tooltip("0 keeps the hole's sun; 1 uses this preset's sun height and colour.")]
        public float sunWeight;

        /// <summary>
        /// Sun height above the horizon in degrees. Below 0 the sun has set
        /// and the scene light becomes the moon.
        /// </summary>
        [Tooltip("Sun height above the horizon in degrees. Below 0 the sun has set and the scene light becomes the moon.")]
        public float sunElevation = 45f;
        public Color sunColor = Color.white;
        /// <summary>
        /// Multiplies the hole's sun brightness.
        /// </summary>
        [Tooltip("Multiplies the hole's sun brightness.")]
        public float sunIntensity = 1f;
        /// <summary>
        /// Once the sun is below the horizon: the moon's height in degrees,
        /// its colour, and its brightness (times the hole's sun).
        /// </summary>
        [Tooltip("Once the sun is below the horizon: the moon's height in degrees, its colour, and its brightness (times the hole's sun).")]
        public float moonElevation = 40f;
        /// <summary>
        /// These defaults equal the Night entry's moon in DefaultPresets.
        /// </summary>
        public Color moonColor  = new Color(0.36f, 0.48f, 0.62f);
        public float moonIntensity = 0.85f;

        /// <summary>
        /// How far the sky colours move toward the colours below (0 to 1).
        /// </summary>
        [Tooltip("How far the sky colours move toward the colours below (0 to 1).")]
        public float skyBlend;
        /// <summary>
        /// Used only as far as skyBlend moves the sky toward them.
        /// </summary>
        public Color skyColor = new Color(0.40f, 0.60f, 1.00f);
        public Color horizonColor = new Color(0.80f, 0.90f, 1.00f);
        public Color sunGlowColor = new Color(1.00f, 0.90f, 0.70f);

        /// <summary>
        /// Multiplies the hole's ambient (fill) light. 0 = none.
        /// </summary>
        [Tooltip("Multiplies the hole's ambient (fill) light. 0 = none.")]
        public float ambientIntensity = 1f;
        /// <summary>
        /// Colour the ambient light is multiplied by (white = unchanged).
        /// </summary>
        [Tooltip("Colour the ambient light is multiplied by (white = unchanged).")]
        public Color ambientTint = Color.white;

        /// <summary>
        /// 0 = day, 1 = night: shows the sky's stars and moon and dims the
        /// sun's glow in the sky.
        /// </summary>
        [Tooltip("0 = day, 1 = night: shows the sky's stars and moon and dims the sun's glow in the sky.")]
        public float night;
        /// <summary>
        /// Not used since the moon became visible: it takes the game's own
        /// night-sky phase. Kept so older files read.
        /// </summary>
        [Tooltip("Not used since the moon became visible: it takes the game's own night-sky phase. Kept so older files read.")]
        public float moonPhase = 0.5f;

        /// <summary>
        /// How far the haze colour moves toward the sky's horizon colour
        /// (0 to 1).
        /// </summary>
        [Tooltip("How far the distance haze colour moves toward the sky's horizon colour (0 to 1).")]
        public float fogColorBlend;
        /// <summary>
        /// Multiplies how far away the haze reaches full strength.
        /// </summary>
        [Tooltip("Multiplies how far away the haze reaches full strength.")]
        public float fogDistance = 1f;

        /// <summary>
        /// Rim light colour at this time of day; the biome and config scale
        /// its strength.
        /// </summary>
        [Tooltip("Rim light colour at this time of day; the biome and config scale its strength.")]
        public Color rimColor = new Color(0.75f, 0.85f, 1.00f);

        /// <summary>
        /// Colour grading added on top of the course's own: white balance,
        /// saturation, contrast, exposure.
        /// </summary>
        [Tooltip("Colour grading added on top of the course's own: white balance, saturation, contrast, exposure.")]
        public float temperature;
        public float tint;
        public float saturation;
        public float contrast;
        public float exposure;
        /// <summary>
        /// Lens flare strength when looking toward the sun (0 = none).
        /// </summary>
        [Tooltip("Lens flare strength when looking toward the sun (0 = none).")]
        public float lensFlare;
        /// <summary>
        /// How much the water takes on the sun's colour (0 to 1).
        /// </summary>
        [Tooltip("How much the water takes on the sun's colour (0 to 1).")]
        public float waterTint;

        /// <summary>
        /// Matched case-insensitively to TimeOfDay member names by PresetStore. A time with no
        /// matching entry gets a fresh preset with the field defaults.
        /// </summary>
        public string name = "";

        /// <summary>
        /// Blends every field from a to b, with t clamped to 0..1. If into is given it is filled
        /// and returned, so one instance can be reused instead of allocating. into may be a or b
        /// itself: each field reads only its own inputs, and both elevations are taken before
        /// anything is written.
        /// </summary>
        internal static TimePreset Lerp(TimePreset a, TimePreset b, float t, TimePreset into = null)
        {
            t = Mathf.Clamp01(t);
            // An end with sunWeight 0 keeps the hole's sun, so its elevation means nothing and the
            // other end's is used for both. Example: HoleDefault (weight 0, elevation 45) to Dawn
            // (weight 1, elevation 3) gives elevation 3 all the way, not 24 at t = 0.5. Weights at
            // or below 0 count as unused.
            float efrom = a.sunWeight > 0 ? a.sunElevation : b.sunElevation;
            float eto = b.sunWeight > 0 ? b.sunElevation : a.sunElevation;

            TimePreset r = into ?? new TimePreset();
            // The name switches at the midpoint; t of exactly 0.5 takes b's name.
            r.name = t < 0.5f ? a.name : b.name;
            r.sunWeight = Mathf.Lerp(a.sunWeight, b.sunWeight, t);
            r.sunElevation = Mathf.Lerp(efrom, eto, t);
            r.sunColor = Color.Lerp(a.sunColor, b.sunColor, t);
            r.sunIntensity = Mathf.Lerp(a.sunIntensity, b.sunIntensity, t);
            r.moonElevation = Mathf.Lerp(a.moonElevation, b.moonElevation, t);
            r.moonColor = Color.Lerp(a.moonColor, b.moonColor, t);
            r.moonIntensity = Mathf.Lerp(a.moonIntensity, b.moonIntensity, t);
            r.skyBlend = Mathf.Lerp(a.skyBlend, b.skyBlend, t);
            r.skyColor = Color.Lerp(a.skyColor, b.skyColor, t);
            r.horizonColor = Color.Lerp(a.horizonColor, b.horizonColor, t);
            r.sunGlowColor = Color.Lerp(a.sunGlowColor, b.sunGlowColor, t);
            r.ambientIntensity = Mathf.Lerp(a.ambientIntensity, b.ambientIntensity, t);
            r.ambientTint = Color.Lerp(a.ambientTint, b.ambientTint, t);
            r.night = Mathf.Lerp(a.night, b.night, t);
            r.moonPhase = Mathf.Lerp(a.moonPhase, b.moonPhase, t);
            r.fogColorBlend = Mathf.Lerp(a.fogColorBlend, b.fogColorBlend, t);
            r.fogDistance = Mathf.Lerp(a.fogDistance, b.fogDistance, t);
            r.rimColor = Color.Lerp(a.rimColor, b.rimColor, t);
            r.temperature = Mathf.Lerp(a.temperature, b.temperature, t);
            r.tint = Mathf.Lerp(a.tint, b.tint, t);
            r.saturation = Mathf.Lerp(a.saturation, b.saturation, t);
            r.contrast = Mathf.Lerp(a.contrast, b.contrast, t);
            r.exposure = Mathf.Lerp(a.exposure, b.exposure, t);
            r.lensFlare = Mathf.Lerp(a.lensFlare, b.lensFlare, t);
            r.waterTint = Mathf.Lerp(a.waterTint, b.waterTint, t);
            return r;
        }
    }

    /// <summary>
    /// One biome's look. It is picked by matching the biome string to a Core.Biome member name.
    /// </summary>
    [Serializable]
    public class BiomePreset
    {
        /// <summary>
        /// Colour grading for this biome, added on top of the course's own.
        /// </summary>
        [Tooltip("Colour grading for this biome, added on top of the course's own.")]
        public float temperature;
        public float tint;
        public float saturation;
        public float contrast;
        public float exposure;
        /// <summary>
        /// Ice glint strength on terrain that supports it (0 = stock).
        /// </summary>
        [Tooltip("Ice glint strength on terrain that supports it (0 = stock).")]
        public float glints;
        /// <summary>
        /// Compared case-insensitively to Core.Biome names. The entry named Unknown serves every
        /// biome without an entry of its own.
        /// </summary>
        public string biome = "";
        /// <summary>
        /// The hue shadows lean toward. Each material keeps its own shade
        /// brightness.
        /// </summary>
        [Tooltip("The hue shadows lean toward. Each material keeps its own shade brightness.")]
        public Color shadeTint = new Color(0.6f, 0.65f, 1f);
        /// <summary>
        /// How far shade colours move toward the tint (0 to 1).
        /// </summary>
        [Tooltip("How far shade colours move toward the tint (0 to 1).")]
        public float shadeTintStrength = 0.3f;
        /// <summary>
        /// Multiplies where the haze starts and where it is full. Lower = more haze.
        /// </summary>
        [Tooltip("Multiplies where the haze starts and where it is full. Lower = more haze.")]
        public float fogStart = 0.8f;
        /// <summary>
        /// Shares the tooltip above fogStart.
        /// </summary>
        public float fogEnd = 0.75f;
        /// <summary>
        /// How far the haze colour moves toward the sky's horizon colour (0 to 1).
        /// </summary>
        [Tooltip("How far the haze colour moves toward the sky's horizon colour (0 to 1).")]
        public float fogColorBlend = 0.4f;
        /// <summary>
        /// Multiplies the rim light strength in this biome.
        /// </summary>
        [Tooltip("Multiplies the rim light strength in this biome.")]
        public float rim = 1f;
        /// <summary>
        /// Sun highlight strength on water (0 = stock: no highlight).
        /// </summary>
        [Tooltip("Sun highlight strength on water (0 = stock: no highlight).")]
        public float waterSpecular = 0.5f;
        /// <summary>
        /// Multiplies the ambient occlusion strength in this biome
        /// (0 = the course's own).
        /// </summary>
        [Tooltip("Multiplies the ambient occlusion strength in this biome (0 = the course's own).")]
        public float ambientOcclusion = 1f;
    }

    /// <summary>
    /// The root of presets.json.
    /// </summary>
    [Serializable]
    public class PresetFile
    {
        /// <summary>
        /// Below DefaultPresets.Version, Load backs the file up and rewrites it from the defaults.
        /// </summary>
        public int version = 1;
        /// <summary>
        /// Empty rather than null; Read also guards against null from the file.
        /// </summary>
        public BiomePreset[] biomes = Array.Empty<BiomePreset>();
        public TimePreset[] times = Array.Empty<TimePreset>();
    }
}
