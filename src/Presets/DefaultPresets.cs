/*
 * Builds the preset data LightGreen starts from: one BiomePreset per biome and one TimePreset per
 * time of day, wrapped in a PresetFile stamped with Version. The biome names are spelled like the
 * Biome values that BiomeDetection returns. Any field an entry leaves out keeps the default set on
 * BiomePreset or TimePreset. For example, "Unknown" sets only shadeTintStrength 0.2, so it keeps
 * shadeTint (0.6, 0.65, 1), fogStart 0.8, fogEnd 0.75, rim 1 and waterSpecular 0.5. The times run
 * along the sun's path from Dawn at 3 degrees, up to Noon at 62, and down to Night at -30.
 */
using System;
using UnityEngine;

namespace LightGreen.Presets
{
    /// <summary>
    /// Presets.json's contents on first run, and the fallback for any entry
    /// the file leaves out.
    /// </summary>
    internal static class DefaultPresets
    {
        /// <summary>
        /// Bumped whenever the defaults' dials change, so a file from an
        /// older version gets rewritten with the old one kept as a backup.
        /// </summary>
        internal const int Version = 6;

        /// <summary>
        /// Each call allocates a fresh PresetFile and fresh arrays, so a caller can edit the result
        /// without changing later defaults. HoleDefault leaves sunWeight at 0, so it keeps the
        /// hole's own sun. TimePreset.Lerp then takes the sun height from the other preset. For
        /// example, Lerp(HoleDefault, Dawn, 0.5) uses Dawn's 3 degrees at both ends while sunWeight
        /// goes to 0.5, instead of sweeping down from HoleDefault's 45. BlueHour and Night put the
        /// sun below 0 degrees and give a moon height, colour and brightness.
        /// </summary>
        internal static PresetFile Create() => new PresetFile
        {
            version = Version,
            biomes = new[]
            {
                new BiomePreset { biome = "DrivingRange", shadeTint = new Color(0.55f, 0.7f, 0.95f), shadeTintStrength = 0.25f, fogStart = 0.9f, fogEnd = 0.85f, saturation = 2f, waterSpecular = 0.5f},
                new BiomePreset { biome = "Coast", shadeTint = new Color(0.35f, 0.8f, 0.85f), shadeTintStrength = 0.3f, fogStart = 0.85f, fogEnd = 0.8f, fogColorBlend = 0.5f, temperature = 2f, saturation = 4f, waterSpecular = 0.7f},
                new BiomePreset { biome = "Forest", shadeTint = new Color(0.45f, 0.7f, 0.6f), shadeTintStrength = 0.3f, fogStart = 0.75f, fogEnd = 0.7f, fogColorBlend = 0.35f, temperature = -1f, saturation = 3f, contrast = 3f },
                new BiomePreset { biome = "Desert", shadeTint = new Color(0.85f, 0.55f, 0.45f), shadeTintStrength = 0.35f, fogStart = 0.7f, fogEnd = 0.6f, fogColorBlend = 0.5f, temperature = 2f, saturation = 1f, contrast = 2f},
                new BiomePreset { biome = "Snow", shadeTint = new Color(0.55f, 0.55f, 1f), shadeTintStrength = 0.4f, fogStart = 0.75f, fogEnd = 0.65f, fogColorBlend = 0.5f, temperature = -4f, saturation = 2f, glints = 2.5f },
                new BiomePreset { biome = "City", shadeTint = new Color(0.6f, 0.5f, 0.95f), shadeTintStrength = 0.3f, fogStart = 0.85f, fogEnd = 0.75f, fogColorBlend = 0.4f, saturation = 2f, contrast = 3f, rim = 1.2f},
                new BiomePreset { biome = "Unknown", shadeTintStrength = 0.2f },
            },
            // The closer a time of day sits to the horizon, the more its
            // sky colours must match the sun's height, or the glow around
            // the sun belongs to a different time of day to the light.
            times = new[]
            {
                new TimePreset { name = "HoleDefault",
                    rimColor = new Color(0.75f, 0.85f, 1.00f),
                    lensFlare = 0.15f, waterTint = 0 },
                new TimePreset { name = "Dawn",
                    sunWeight = 1, sunElevation = 3, sunColor = new Color(1.00f, 0.72f, 0.62f), sunIntensity = 0.75f,
                    skyBlend = 0.55f, skyColor = new Color(0.32f, 0.42f, 0.80f),
                    horizonColor = new Color(1.00f, 0.70f, 0.66f), sunGlowColor = new Color(1.00f, 0.74f, 0.60f),
                    ambientIntensity = 1.0f, ambientTint = new Color(0.92f, 0.92f, 1.00f),
                    night = 0.3f, moonPhase = 0.5f, fogColorBlend = 0.7f, fogDistance = 0.75f,
                    rimColor = new Color(1.00f, 0.8f, 0.76f),
                    temperature = -2, tint = 4, exposure = -0.05f,
                    lensFlare = 0.5f, waterTint = 0.4f },
                new TimePreset { name = "Morning",
                    sunWeight = 1, sunElevation = 20, sunColor = new Color(1.00f, 0.92f, 0.80f), sunIntensity = 0.9f,
                    skyBlend = 0.35f, skyColor = new Color(0.50f, 0.72f, 1.00f),
                    horizonColor = new Color(1.00f, 0.86f, 0.72f), sunGlowColor = new Color(1.00f, 0.85f, 0.65f),
                    ambientIntensity = 0.95f,
                    fogColorBlend = 0.6f, fogDistance = 0.85f,
                    rimColor = new Color(1.00f, 0.9f, 0.80f),
                    temperature = -3, saturation = 2,
                    lensFlare = 0.35f, waterTint = 0.2f },
                new TimePreset { name = "Noon",
                    sunWeight = 1, sunElevation = 62, sunColor = new Color(1.00f, 0.98f, 0.95f), sunIntensity = 1.05f,
                    skyBlend = 0.15f, skyColor = new Color(0.32f, 0.58f, 1.00f),
                    horizonColor = new Color(0.75f, 0.88f, 1.00f), sunGlowColor = new Color(1.00f, 0.97f, 0.90f),
                    ambientIntensity = 1.0f,
                    night = 0, moonPhase = 0.5f, fogColorBlend = 0.3f, fogDistance = 1.1f,
                    rimColor = new Color(0.80f, 0.9f, 1.00f),
                    saturation = 3, contrast = 2,
                    lensFlare = 0.10f, waterTint = 0 },
                new TimePreset { name = "GoldenHour",
                    sunWeight = 1, sunElevation = 8, sunColor = new Color(1.00f, 0.78f, 0.52f), sunIntensity = 1.0f,
                    skyBlend = 0.5f, skyColor = new Color(0.45f, 0.60f, 0.95f),
                    horizonColor = new Color(1.00f, 0.74f, 0.45f), sunGlowColor = new Color(1.00f, 0.70f, 0.35f),
                    ambientIntensity = 1.08f,
                    night = 0, moonPhase = 0.5f, fogColorBlend = 0.6f, fogDistance = 0.85f,
                    rimColor = new Color(1.00f, 0.72f, 0.40f),
                    temperature = 7, saturation = 3, contrast = 2,
                    lensFlare = 0.6f, waterTint = 0.45f },
                new TimePreset { name = "Sunset",
                    sunWeight = 1, sunElevation = 2.5f, sunColor = new Color(1.00f, 0.60f, 0.38f), sunIntensity = 0.9f,
                    skyBlend = 0.65f, skyColor = new Color(0.36f, 0.38f, 0.72f),
                    horizonColor = new Color(1.00f, 0.52f, 0.32f), sunGlowColor = new Color(1.00f, 0.50f, 0.25f),
                    ambientIntensity = 1.15f,
                    fogColorBlend = 0.6f, fogDistance = 0.8f,
                    rimColor = new Color(1.00f, 0.55f, 0.35f),
                    temperature = 10, tint = 2, saturation = 2, contrast = 2,
                    lensFlare = 0.7f, waterTint = 0.5f },
                // Night presets push the sky colours much further from the
                // day colours (close to black).
                new TimePreset { name = "BlueHour",
                    sunWeight = 1, sunElevation = -6, moonElevation = 20,
                    moonColor = new Color(0.50f, 0.6f, 0.95f), moonIntensity = 0.45f,
                    skyBlend = 0.75f, skyColor = new Color(0.12f, 0.20f, 0.55f),
                    horizonColor = new Color(0.55f, 0.5f, 0.75f), sunGlowColor = new Color(0.8f, 0.6f, 0.72f),
                    ambientIntensity = 0.85f,
                    ambientTint = new Color(0.75f, 0.82f, 1.00f),
                    night = 0.5f, moonPhase = 0.5f, fogColorBlend = 0.75f, fogDistance = 0.8f,
                    rimColor = new Color(0.6f, 0.75f, 1.00f),
                    temperature = -8, saturation = -4, contrast = 2, exposure = -0.12f,
                    lensFlare = 0.1f, waterTint = 0.6f },
                new TimePreset { name = "Night",
                    sunWeight = 1, sunElevation = -30, moonElevation = 40,
                    moonColor = new Color(0.36f, 0.48f, 0.62f), moonIntensity = 0.85f,
                    skyBlend = 0.85f, skyColor = new Color(0.03f, 0.06f, 0.18f),
                    horizonColor = new Color(0.12f, 0.16f, 0.32f), sunGlowColor = new Color(0.55f, 0.65f, 0.9f),
                    ambientIntensity = 0.6f,
                    ambientTint = new Color(0.7f, 0.8f, 1.00f),
                    night = 1, moonPhase = 0.5f, fogColorBlend = 0.8f, fogDistance = 0.8f,
                    rimColor = new Color(0.7f, 0.85f, 1.2f),
                    temperature = -12, saturation = -12, contrast = 3, exposure = -0.25f,
                    lensFlare = 0.05f, waterTint = 0.6f },
            },
        };
    }
}
