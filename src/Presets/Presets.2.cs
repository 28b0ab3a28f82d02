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

    /// <summary>
    /// The looks as JSON on disk: presets.json lets them be tuned without
    /// rebuilding. The file is written from the defaults on first run and
    /// re-read when it changes while the game runs. Anything a preset
    /// leaves out falls back to its entry by name in the defaults.
    /// </summary>
    internal static class PresetStore
    {
        /// <summary>
        /// Starts at the defaults, so lookups work before Load and after a failed one.
        /// </summary>
        private static PresetFile _file = DefaultPresets.Create();
        private static JsonFile _disk;
        // Set when the file has neither biomes nor times: the shape
        // LightGreen 0.1.1 and earlier wrote.
        private static bool _fileWasEmpty;
        private static ManualLogSource _log;
        /// <summary>
        /// Lookup tables indexed by enum value. Null means rebuild on the next lookup, so every
        /// change of _file must null both.
        /// </summary>
        private static BiomePreset[] _byBiome;
        private static TimePreset[] _byTime;

        internal static event Action Reloaded;

        internal static string FilePath =>
            Path.Combine(Paths.ConfigPath, "LightGreen.presets.json");

        /// <summary>
        /// Writes the defaults if the file is missing, reads it, and upgrades old files. On any
        /// exception the built-in presets are used and the file is left as it is.
        /// </summary>
        internal static void Load(ManualLogSource log)
        {
            _log = log;
            try
            {
                if (!Disk.Exists)
                {
                    Disk.Write(DefaultPresets.Create());
                    _log.LogInfo("Wrote the default presets to " + FilePath +
                        ". Edit it while the game runs to tune the looks.");
                }
                Read();
                // A version-less file is LightGreen's own from before
                // versioning: its looks were this build's defaults, so
                // rewriting them costs nothing. A file at an older version
                // was someone's tuning against older dials, so it keeps a
                // .bak.
                if (_file.version < DefaultPresets.Version || _fileWasEmpty)
                {
                    // The backup is taken before the overwrite so the old tuning stays
                    // recoverable. Reading again makes _file reflect the rewritten file.
                    string saved = Disk.Backup(_file.version);
                    Disk.Write(DefaultPresets.Create());
                    Read();
                    _log.LogInfo(_fileWasEmpty
                        ? "Wrote the full presets to " + FilePath + ": LightGreen 0.1.1 and earlier saved only the version number there. The old file is at " + saved + "."
                        : string.Format("Updated the presets to LightGreen's new defaults (version {0}). Your previous file is at {1}.",
                            DefaultPresets.Version, saved));
                }
            }
            catch (Exception e)
            {
                _file = DefaultPresets.Create();
                // Without this, lookups would keep entries from the file that failed.
                _byBiome = null;
                _byTime = null;
                _log.LogError("Couldn't read " + FilePath +
                    " (" + e.Message + "); using the built-in presets.");
            }
        }

        /// <summary>
        /// Reloaded fires only after a successful Read. On failure the previous presets and tables
        /// stay, because Read assigns _file only at its end.
        /// </summary>
        internal static void Poll()
        {
            if (!Disk.Edited()) return;
            try { Read(); _log.LogInfo("Presets reloaded."); Reloaded?.Invoke(); }
            catch (Exception e)
            {
                Disk.Seen();
                _log.LogError("Couldn't reload the presets (" + e.Message +
                    "); keeping the previous ones.");
            }
        }

        /// <summary>
        /// Created on first use, so Paths.ConfigPath is read only then.
        /// </summary>
        private static JsonFile Disk => _disk ??= new JsonFile(FilePath);

        // Any entry the file leaves out (including whole sections and new
        // presets a build adds) falls back to its entry in the defaults.
        private static void Read()
        {
            // The raw tree is checked as well, because after conversion an absent section and an
            // empty one look alike.
            object tree = Disk.Read();
            PresetFile file = (PresetFile)Core.Json.FromTree(typeof(PresetFile), tree, "");
            _fileWasEmpty = !Core.Json.HasKey(tree, nameof(PresetFile.biomes))
                            && !Core.Json.HasKey(tree, nameof(PresetFile.times));

            PresetFile fallback = DefaultPresets.Create();
            // Entries from the file come first and win. A default is added only when no file entry
            // has its name, ignoring case. Example: a file with only Snow gets the other six
            // default biomes appended. Duplicates in the file stay, and Index takes the first.
            var biomes = new List<BiomePreset>(file.biomes ?? Array.Empty<BiomePreset>());
            foreach (var fb in fallback.biomes)
                if (!biomes.Any(x => string.Equals(x.biome, fb.biome,
                        StringComparison.OrdinalIgnoreCase)))
                    biomes.Add(fb);
            var times = new List<TimePreset>(file.times ?? Array.Empty<TimePreset>());
            foreach (var ft in fallback.times)
                if (!times.Any(x => string.Equals(x.name, ft.name,
                        StringComparison.OrdinalIgnoreCase)))
                    times.Add(ft);
            file.biomes = biomes.ToArray();
            file.times = times.ToArray();

            // Swapped in only once the whole merge has succeeded. The tables are nulled so the
            // next lookup rebuilds them.
            _file = file;
            _byBiome = null;
            _byTime = null;
        }

        internal static BiomePreset ForBiome(Core.Biome biome)
        {
            if (_byBiome == null) Index();
            int i = (int)biome;
            // Values outside the table fall back to slot 0.
            return i >= 0 && i < _byBiome.Length ? _byBiome[i] : _byBiome[0];
        }

        internal static TimePreset ForTime(TimeOfDay time)
        {
            if (_byTime == null) Index();
            int i = (int)time;
            return i >= 0 && i < _byTime.Length ? _byTime[i] : _byTime[0];
        }

        /// <summary>
        /// Each table is sized to the largest enum value plus one, so a lookup is a plain index. A
        /// biome with no entry, Biome.None included unless the file names it, gets the Unknown
        /// entry. If that entry is also missing, it gets a fresh BiomePreset. For duplicate names
        /// the first match wins.
        /// </summary>
        private static void Index()
        {
            var unknown = _file.biomes.FirstOrDefault(
                b => string.Equals(b.biome, nameof(Core.Biome.Unknown),
                    StringComparison.OrdinalIgnoreCase)) ?? new BiomePreset();

            var biomes = (Core.Biome[])Enum.GetValues(typeof(Core.Biome));
            _byBiome = new BiomePreset[biomes.Max(b => (int)b) + 1];
            foreach (var b in biomes)
            {
                string name = b.ToString();
                _byBiome[(int)b] = _file.biomes.FirstOrDefault(
                    x => string.Equals(x.biome, name, StringComparison.OrdinalIgnoreCase)) ?? unknown;
            }

            var times = (TimeOfDay[])Enum.GetValues(typeof(TimeOfDay));
            _byTime = new TimePreset[times.Max(t => (int)t) + 1];
            foreach (var t in times)
            {
                string name = t.ToString();
                _byTime[(int)t] = _file.times.FirstOrDefault(
                        x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase))
                    ?? new TimePreset { name = name };
            }
        }
    }
}
