/*
 * Holds the shapes of the lighting presets and the photo-filter list, and notices when their files
 * change on disk. JsonFile records a settings file's write time whenever it reads it, and compares
 * against that time at most once a second. TimePreset blends two times of day field by field,
 * while BiomePreset and PresetFile hold per-landscape settings and a file's root. FilterStore.Load
 * sets the logger and builds the filter list; Poll, which throttles itself and reads Unity's clock
 * (so it belongs on the main thread), rereads the JSON file and starts folder scans on a worker
 * thread. Every Rebuild replaces all entries and advances Revision, and each scan or .cube read
 * started off the main thread is tagged with the Revision it began under, so a result from before
 * a reload is discarded.
 */
using BepInEx;
using BepInEx.Logging;
using LightGreen.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace LightGreen.Presets
{
    /// <summary>One settings file, read and written as a whole, and checked at most once a second
    /// for edits made since it was last read.</summary>
    internal sealed class JsonFile
    {
        /// <summary>
        /// Fixed at construction; every disk call below goes through this one path.
        /// </summary>
        internal readonly string Path;
        /// <summary>
        /// The write time seen at the last Read or Seen; Edited reports a change only when the
        /// file's current time differs from it.
        /// </summary>
        private DateTime readWriteTime;
        /// <summary>
        /// Unscaled time before which Edited answers false without touching the disk.
        /// </summary>
        private float nextCheck;

        internal JsonFile(string path) { Path = path; }

        internal bool Exists => File.Exists(Path);

        /// <summary>Reads the file as data. Throws when it cannot be read as a JSON file at all.</summary>
        internal object Read()
        {
            // The time is taken before the text is parsed, so a file that fails to parse still
            // counts as read and is not reported as edited again until it really changes.
            readWriteTime = File.GetLastWriteTimeUtc(Path);
            // The limit passed to SafeFile is MaxSettingsBytes, that is 4,194,304 bytes.
            return Json.Parse(SafeFile.ReadText(Path, SafeFile.MaxSettingsBytes));
        }

        /// <summary>
        /// Does not update readWriteTime, so a file the plugin writes reads as edited at the next
        /// check unless Read or Seen follows; Load always reads straight after writing.
        /// </summary>
        internal void Write(object value) => SafeFile.WriteText(Path, Json.Serialize(value));

        /// <summary>Copies the current file aside before it is rewritten.</summary>
        internal string Backup(int version)
        {
            // Version 3 of LightGreen.filters.json gives LightGreen.filters.json.v3.bak, and the
            // true argument replaces an earlier backup of the same version.
            string backup = Path + $".v{version}.bak";
            File.Copy(Path, backup, true);
            return backup;
        }

        /// <summary>True when the file is edited since it was last read, checked at most once a second.</summary>
        internal bool Edited()
        {
            // Unscaled time keeps the check running while the game is paused or slowed.
            if (Time.unscaledTime < nextCheck) return false;
            // The next check is booked before the disk is looked at, so even a check that finds no
            // file waits a full second.
            nextCheck = Time.unscaledTime + 1f;
            // A deleted file is never an edit, so its previous settings stay. The comparison is
            // inequality, so a write time moved backwards, as when an older copy is restored, also
            // counts.
            return File.Exists(Path) && File.GetLastWriteTimeUtc(Path) != readWriteTime;
        }

        /// <summary>Takes the file's current write time as seen, so it is not read back as an edit.</summary>
        internal void Seen() => readWriteTime = File.Exists(Path) ? File.GetLastWriteTimeUtc(Path) : default;
    }

    /// <summary>
    /// Settings for one time of day; Lerp blends two of them, and each field is read and written by
    /// its own name.
    /// </summary>
    [Serializable]
    public class TimePreset
    {
        public string name = "";

        /// <summary>Sun height above the horizon in degrees. Below 0 the sun has set and the scene light becomes the moon.</summary>
        [Tooltip("Sun height above the horizon in degrees. Below 0 the sun has set and the scene light becomes the moon.")]
        public float sunElevation = 45f;
        /// <summary>0 keeps the hole's sun; 1 uses this preset's sun height and colour.</summary>
        [Tooltip("0 keeps the hole's sun; 1 uses this preset's sun height and colour.")]
        public float sunWeight;
        public Color sunColor = Color.white;
        /// <summary>Multiplies the hole's sun brightness.</summary>
        [Tooltip("Multiplies the hole's sun brightness.")]
        public float sunIntensity = 1f;

        /// <summary>Once the sun is below the horizon: the moon's height in degrees, its colour, and its brightness (times the hole's sun).</summary>
        [Tooltip("Once the sun is below the horizon: the moon's height in degrees, its colour, and its brightness (times the hole's sun).")]
        public float moonElevation = 40f;
        public Color moonColor = new Color(0.36f, 0.48f, 0.62f);
        public float moonIntensity = 0.85f;

        /// <summary>
        /// The colours skyBlend moves the sky toward: at a skyBlend of 0.5 the sky sits halfway
        /// between its own colours and these.
        /// </summary>
        public Color skyColor = new Color(0.4f, 0.6f, 1f);
        public Color horizonColor = new Color(0.8f, 0.9f, 1f);
        [Tooltip("How far the sky colours move toward the colours below (0 to 1).")]
        public float skyBlend;
        /// <summary>0 = day, 1 = night: shows the sky's stars and moon and dims the sun's glow in the sky.</summary>
        [Tooltip("0 = day, 1 = night: shows the sky's stars and moon and dims the sun's glow in the sky.")]
        public float night;
        public Color sunGlowColor = new Color(1f, 0.9f, 0.7f);
        /// <summary>Multiplies the hole's ambient (fill) light. 0 = none.</summary>
        [Tooltip("Multiplies the hole's ambient (fill) light. 0 = none.")]
        public float ambientIntensity = 1f;
        /// <summary>Colour the ambient light is multiplied by (white = unchanged).</summary>
        [Tooltip("Colour the ambient light is multiplied by (white = unchanged).")]
        public Color ambientTint = Color.white;

        /// <summary>Not used since the moon became visible: it takes the game's own night-sky phase. Kept so older files read.</summary>
        [Tooltip("Not used since the moon became visible: it takes the game's own night-sky phase. Kept so older files read.")]
        public float moonPhase = 0.5f;
        [Tooltip("How far the distance haze colour moves toward the sky's horizon colour (0 to 1).")]
        public float fogColorBlend = 0f;
        /// <summary>Multiplies how far away the haze reaches full strength.</summary>
        [Tooltip("Multiplies how far away the haze reaches full strength.")]
        public float fogDistance = 1f;
        /// <summary>Not used; rim light was removed. Kept so older files read.</summary>
        [Tooltip("Not used; rim light was removed. Kept so older files read.")]
        public Color rimColor = new Color(0.75f, 0.85f, 1f);

        /// <summary>Colour grading added on top of the course's own: white balance, saturation, contrast, exposure.</summary>
        [Tooltip("Colour grading added on top of the course's own: white balance, saturation, contrast, exposure.")]
        public float temperature;
        /// <summary>
        /// These four share the grading summary above temperature, have no tooltip of their own and
        /// start at 0.
        /// </summary>
        public float tint, saturation, contrast, exposure;
        /// <summary>Lens flare strength when looking toward the sun (0 = none).</summary>
        [Tooltip("Lens flare strength when looking toward the sun (0 = none).")]
        public float lensFlare;
        /// <summary>How much the water takes on the sun's colour (0 to 1).</summary>
        [Tooltip("How much the water takes on the sun's colour (0 to 1).")]
        public float waterTint;

        /// <summary>
        /// Blends a toward b by t, writing into `into` when one is given so no new preset has to be
        /// allocated. Example: sunIntensity 1 and 0.5 at t = 0.25 gives 0.875.
        /// </summary>
        internal static TimePreset Lerp(TimePreset a, TimePreset b, float t, TimePreset into = null)
        {
            // Mathf.Lerp and Color.Lerp clamp too; clamping here as well keeps the name choice
            // below in step with the blended values.
            t = Mathf.Clamp01(t);
            // A preset whose sun weight is 0 keeps the hole's own sun, so it has no height or colour of its own
            // for the day's sun to settle on: take them from the preset it meets, or the day's sun jumps there.
            float aSunElevation = a.sunWeight > 0f ? a.sunElevation : b.sunElevation;
            // Example: a has sunWeight 0 and elevation 45, b has sunWeight 1 and elevation 10.
            // Both ends become 10, so at t = 0.5 the elevation is 10 while sunWeight is 0.5.
            float bSunElevation = b.sunWeight > 0f ? b.sunElevation : a.sunElevation;
            // Each field of a and b is read in the same statement that writes it, and the two sun
            // heights are taken before any write, so `into` may be a or b itself.
            TimePreset p = into ?? new TimePreset();
            // The name switches at the halfway point: t = 0.49 keeps a's name and t = 0.5 takes
            // b's.
            p.name = t < 0.5f ? a.name : b.name;
            p.sunWeight = Mathf.Lerp(a.sunWeight, b.sunWeight, t);
            p.sunElevation = Mathf.Lerp(aSunElevation, bSunElevation, t);
            p.sunColor = Color.Lerp(a.sunColor, b.sunColor, t);
            p.sunIntensity = Mathf.Lerp(a.sunIntensity, b.sunIntensity, t);
            p.moonElevation = Mathf.Lerp(a.moonElevation, b.moonElevation, t);
            p.moonColor = Color.Lerp(a.moonColor, b.moonColor, t);
            p.moonIntensity = Mathf.Lerp(a.moonIntensity, b.moonIntensity, t);
            p.skyBlend = Mathf.Lerp(a.skyBlend, b.skyBlend, t);
            p.skyColor = Color.Lerp(a.skyColor, b.skyColor, t);
            p.horizonColor = Color.Lerp(a.horizonColor, b.horizonColor, t);
            p.sunGlowColor = Color.Lerp(a.sunGlowColor, b.sunGlowColor, t);
            p.ambientIntensity = Mathf.Lerp(a.ambientIntensity, b.ambientIntensity, t);
            p.ambientTint = Color.Lerp(a.ambientTint, b.ambientTint, t);
            p.night = Mathf.Lerp(a.night, b.night, t);
            p.moonPhase = Mathf.Lerp(a.moonPhase, b.moonPhase, t);
            p.fogColorBlend = Mathf.Lerp(a.fogColorBlend, b.fogColorBlend, t);
            p.fogDistance = Mathf.Lerp(a.fogDistance, b.fogDistance, t);
            p.rimColor = Color.Lerp(a.rimColor, b.rimColor, t);
            p.temperature = Mathf.Lerp(a.temperature, b.temperature, t);
            p.tint = Mathf.Lerp(a.tint, b.tint, t);
            p.saturation = Mathf.Lerp(a.saturation, b.saturation, t);
            p.contrast = Mathf.Lerp(a.contrast, b.contrast, t);
            p.exposure = Mathf.Lerp(a.exposure, b.exposure, t);
            p.lensFlare = Mathf.Lerp(a.lensFlare, b.lensFlare, t);
            p.waterTint = Mathf.Lerp(a.waterTint, b.waterTint, t);
            return p;
        }
    }

    /// <summary>
    /// Grading, shade, haze, water and occlusion settings for one landscape type, matched by the
    /// biome string; unlike TimePreset it has no blending of its own.
    /// </summary>
    [Serializable]
    public class BiomePreset
    {
        public string biome = "";

        /// <summary>Colour grading added on top of the course's own: white balance, saturation, contrast, exposure.</summary>
        [Tooltip("Colour grading for this biome, added on top of the course's own.")]
        public float temperature;
        /// <summary>
        /// These four share the summary above temperature and start at 0.
        /// </summary>
        public float tint, saturation, contrast, exposure;
        /// <summary>Ice glint strength on terrain that supports it (0 = stock).</summary>
        [Tooltip("Ice glint strength on terrain that supports it (0 = stock).")]
        public float glints;

        /// <summary>The hue shadows lean toward. Each material keeps its own shade brightness.</summary>
        [Tooltip("The hue shadows lean toward. Each material keeps its own shade brightness.")]
        public Color shadeTint = new Color(0.6f, 0.65f, 1f);
        [Tooltip("How far shade colours move toward the tint (0 to 1).")]
        public float shadeTintStrength = 0.3f;

        /// <summary>Multiplies where the haze starts and where it is full. Lower = more haze.</summary>
        [Tooltip("Multiplies where the haze starts and where it is full. Lower = more haze.")]
        public float fogStart = 0.8f;
        /// <summary>
        /// fogEnd is the multiplier for where the haze is full. With the defaults, haze starts at
        /// 0.8 and is full at 0.75 of the course's own distances.
        /// </summary>
        public float fogEnd = 0.75f;
        [Tooltip("How far the haze colour moves toward the sky's horizon colour (0 to 1).")]
        public float fogColorBlend = 0.4f;
        /// <summary>Not used; rim light was removed. Kept so older files read.</summary>
        [Tooltip("Not used; rim light was removed. Kept so older files read.")]
        public float rim = 1f;
        /// <summary>Sun highlight strength on water (0 = stock: no highlight).</summary>
        [Tooltip("Sun highlight strength on water (0 = stock: no highlight).")]
        public float waterSpecular = 0.5f;
        /// <summary>Multiplies the ambient occlusion strength in this biome (0 = the course's own).</summary>
        [Tooltip("Multiplies the ambient occlusion strength in this biome (0 = the course's own).")]
        public float ambientOcclusion = 1f;
    }

    /// <summary>
    /// Root of a presets file: a version number and two lists that start empty rather than null, so
    /// code looping over them needs no null check.
    /// </summary>
    [Serializable]
    public class PresetFile
    {
        public int version = 1;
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
            // A plugin started again in the same process looks up Paths.ConfigPath afresh.
            _disk = null;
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

    /// <summary>The photo filters: the list in the JSON file plus the user's .cube LUTs in the filters
    /// folder, reloaded when either changes.</summary>
    internal static class FilterStore
    {
        /// <summary>
        /// Created on first use through Disk.
        /// </summary>
        private static JsonFile _disk;
        /// <summary>
        /// Both paths sit in BepInEx's config folder: the JSON list, and the folder of .cube files.
        /// </summary>
        internal static string FilePath => System.IO.Path.Combine(Paths.ConfigPath, "LightGreen.filters.json");
        internal static string FolderPath => System.IO.Path.Combine(Paths.ConfigPath, "LightGreen.filters");

        /// <summary>
        /// Starts as the built-in list, so Rebuild has filters even when the file cannot be read.
        /// </summary>
        private static FilterFile _file = DefaultFilters.Create();
        /// <summary>
        /// Set by ReadFile when the parsed file has no "filters" key at all.
        /// </summary>
        private static bool _fileWasEmpty;

        /// <summary>One look through the folder: its .cube files, a fingerprint of them, and the error
        /// when it could not be read.</summary>
        private struct FolderScan
        {
            /// <summary>
            /// Each file's name, length and write ticks joined together; two equal fingerprints
            /// mean no .cube was added, removed, resized or rewritten.
            /// </summary>
            internal string Fingerprint;
            /// <summary>
            /// Full paths, sorted by name ignoring case.
            /// </summary>
            internal string[] Files;
            /// <summary>
            /// Non-null only when the folder could not be listed; the fingerprint is then the
            /// caller's previous one.
            /// </summary>
            internal Exception Error;
        }
        /// <summary>
        /// The folder scan running on a worker thread; at most one runs at a time.
        /// </summary>
        private static Task<FolderScan> _folderCheck;
        /// <summary>
        /// The Revision when that scan started; its result is ignored if a reload happened since.
        /// </summary>
        private static int _folderCheckRevision;
        /// <summary>
        /// Unscaled time before which no new folder scan starts.
        /// </summary>
        private static float _nextFolderCheck;
        /// <summary>
        /// How many entries came from the JSON list; the rest of _names are .cube files. Only
        /// Summary uses it.
        /// </summary>
        private static int _fromJson;

        /// <summary>
        /// Set by Load and cleared by Shutdown. Load must come first, because Poll and Rebuild log
        /// through it directly.
        /// </summary>
        private static ManualLogSource _log;

        /// <summary>Makes the folder, writes the built-in filters when the file is missing, empty or older,
        /// and reads the filters.</summary>
        internal static void Load(ManualLogSource log)
        {
            _log = log;
            try
            {
                // A failure here only warns: a missing folder later scans as empty, with no .cube
                // filters.
                if (!Directory.Exists(FolderPath)) Directory.CreateDirectory(FolderPath);
            }
            catch (Exception e)
            {
                _log.LogWarning("Couldn't make the folder for your .cube filters (" + FolderPath + "): " + e.Message);
            }
            try
            {
                // A missing file is written with the built-in filters and then read back, so its
                // write time is recorded as seen.
                if (!Disk.Exists)
                {
                    Disk.Write(DefaultFilters.Create());
                    _log.LogInfo("Wrote the built-in photo filters to " + FilePath + ". Edit it while the game runs to change them.");
                }
                ReadFile();
                // A file holding only a version, such as {"version":4}, is rewritten with the
                // built-ins.
                if (_fileWasEmpty)
                {
                    Disk.Write(DefaultFilters.Create());
                    ReadFile();
                    _log.LogInfo("Wrote the built-in photo filters to " + FilePath + " (the file had only a version number).");
                }
                // A file below version 4 is copied aside first, then replaced and reread, so _file
                // reflects what is now on disk.
                if (_file.version < DefaultFilters.Version)
                {
                    string backup = Disk.Backup(_file.version);
                    Disk.Write(DefaultFilters.Create());
                    ReadFile();
                    _log.LogInfo("Updated the photo filters to LightGreen's new built-in ones (version 4). " +
                        "Your previous file is at " + backup + ".");
                }
            }
            catch (Exception e)
            {
                // Any failure while writing, reading or backing up falls back to the built-ins and
                // leaves the file as it is; Read has already recorded its write time, so Poll
                // waits for the next edit.
                _file = DefaultFilters.Create();
                _log.LogError("Couldn't read " + FilePath + " (" + e.Message + "); using the built-in photo filters.");
            }
            // Always runs, scanning the folder on this thread because there is no earlier scan to
            // hand over.
            Rebuild(true, null);
        }

        /// <summary>Reloads the file or the folder of .cube filters when it has changed since the last look at either.</summary>
        internal static void Poll()
        {
            bool changed = false;
            try
            {
                // Edited limits itself to one disk check a second.
                if (Disk.Edited())
                {
                    ReadFile();
                    changed = true;
                }
            }
            catch (Exception e)
            {
                // Marks the bad file as seen, so it is logged once per edit rather than every
                // second; _file is untouched, so the previous filters stay.
                Disk.Seen();
                _log.LogError("Couldn't reload the photo filters (" + e.Message + "); keeping the previous ones.");
            }
            try
            {
                // A .cube read started before the last reload is no longer wanted: once it is finished it is dropped.
                if (_readingTask != null && _readingTask.IsCompleted && _readingRevision != Revision)
                    DropFinishedRead(null);

                FolderScan? scan = null;
                // Becomes true only when a finished scan from the current Revision found a
                // different fingerprint.
                if (FolderChanged(out FolderScan found))
                {
                    scan = found;
                    changed = true;
                }
                // With nothing changed there is no rebuild and Revision stays put, so a filter in
                // use is not applied again.
                if (!changed) return;
                // Handing over the scan means Rebuild uses that result and does not list the
                // folder again on the main thread.
                Rebuild(false, scan);
                _log.LogInfo("Photo filters reloaded: " + Summary() + ".");
            }
            catch (Exception e)
            {
                _log.LogError("Couldn't refresh the photo filters: " + e);
            }
        }

        /// <summary>The filter with this name, or null for none.</summary>
        internal static FilterEntry Find(string name)
        {
            // Blank names and "None", in any case, mean no filter. The lookup trims the name and
            // ignores case, so " night rain " finds "Night Rain".
            if (string.IsNullOrWhiteSpace(name) || string.Equals(name.Trim(), NoFilter, StringComparison.OrdinalIgnoreCase)) return null;
            return _entries.TryGetValue(name.Trim(), out FilterEntry entry) ? entry : null;
        }

        /// <summary>The filter file, made the first time it is needed.</summary>
        private static JsonFile Disk => _disk ??= new JsonFile(FilePath);

        /// <summary>Reads the filter list from disk. Throws when the file cannot be read.</summary>
        private static void ReadFile()
        {
            // Throws on a file that cannot be read or parsed. _file changes only after every check
            // below passes, so a bad edit keeps the previous list.
            object tree = Disk.Read();
            FilterFile file = (FilterFile)Json.FromTree(typeof(FilterFile), tree, "");
            // A file whose whole content is null gives no object.
            if (file == null) throw new InvalidDataException("expected an object in { }, found null");
            // Checked on the parsed tree, so an explicit empty list counts as present and is not
            // replaced by the built-ins.
            _fileWasEmpty = !Json.HasKey(tree, "filters");
            // A null list becomes empty, so Rebuild's loop never meets null.
            file.filters = file.filters ?? Array.Empty<PhotoFilterPreset>();
            _file = file;
        }

        /// <summary>
        /// Filter names in display order; every name in it is also a key in _entries.
        /// </summary>
        private static readonly List<string> _names = new List<string>();
        /// <summary>
        /// Lookups ignore case, so "Warm" and "warm" are one filter.
        /// </summary>
        private static readonly Dictionary<string, FilterEntry> _entries = new Dictionary<string, FilterEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Makes the filters in use: the JSON list, then the .cube files. Announces them when announce is true.</summary>
        private static void Rebuild(bool announce, FolderScan? preScanned = null)
        {
            // The folder is read first so the JSON filters can find their .cube files in it.
            Dictionary<string, string> folder = ReadFolder(preScanned);

            _names.Clear();
            _entries.Clear();
            _withCube = null;
            foreach (PhotoFilterPreset preset in _file.filters)
            {
                if (preset == null) continue;
                // A name that sanitizes to nothing is skipped without a message.
                string name = SanitizeName(preset.name);
                if (name.Length == 0) continue;
                // "None" is reserved for no filter. For repeated names the first one, in file
                // order, wins, comparing without case.
                if (string.Equals(name, NoFilter, StringComparison.OrdinalIgnoreCase) || _entries.ContainsKey(name))
                {
                    _log.LogWarning("Photo filters: skipped a second filter called \"" + name + "\".");
                    continue;
                }
                string cubePath = null;
                if (!string.IsNullOrWhiteSpace(preset.lut))
                {
                    // Only the file name matters and the .cube ending is optional, so
                    // "luts/night_rain.cube" and "night_rain" both look for night_rain in the
                    // folder.
                    string cube = CubeName(preset.lut);
                    if (!folder.TryGetValue(cube, out cubePath))
                        _log.LogWarning("Photo filter \"" + name + "\": there's no " + cube + ".cube in " + FolderPath + "; using the filter without it.");
                }
                // A filter whose .cube is missing is still added, with a null CubePath.
                Add(name, preset, cubePath);
            }
            _fromJson = _names.Count;

            // Every .cube also becomes a filter of its own, in name order. If the JSON list
            // already has "Warm", Warm.cube becomes "Warm (LUT)"; if that name is taken too, the
            // file is skipped.
            foreach (KeyValuePair<string, string> file in folder.OrderBy(c => c.Key, StringComparer.OrdinalIgnoreCase))
            {
                string name = _entries.ContainsKey(file.Key) || string.Equals(file.Key, NoFilter, StringComparison.OrdinalIgnoreCase)
                    ? file.Key + " (LUT)" : file.Key;
                if (!_entries.ContainsKey(name))
                    Add(name, new PhotoFilterPreset { name = name, lut = file.Key }, file.Value);
            }
            // Advanced on every rebuild, which makes scans and .cube reads started earlier stale.
            Revision++;
            if (announce) _log.LogInfo("Photo filters: " + Summary() + ".");
        }

        /// <summary>
        /// For example: "3 in LightGreen.filters.json, 2 from .cube files in LightGreen.filters".
        /// </summary>
        private static string Summary() => $"{_fromJson} in {Path.GetFileName(FilePath)}, {_names.Count - _fromJson} from .cube files in {Path.GetFileName(FolderPath)}";

        /// <summary>Adds a ready filter under a name it may not have in the file.</summary>
        private static void Add(string name, PhotoFilterPreset preset, string cubePath)
        {
            // Callers check the name first, so the indexer never replaces an entry and _names
            // never repeats a name.
            _entries[name] = new FilterEntry { Name = name, Preset = preset, CubePath = cubePath };
            _names.Add(name);
        }

        /// <summary>
        /// Reserved: the filter list never has an entry by this name, and Find treats it as no
        /// filter.
        /// </summary>
        internal const string NoFilter = "None";

        /// <summary>The photo filters in the order the file says, then one for each .cube in the folder, in name
        /// order; a .cube whose name is already taken gets " (LUT)" after it.</summary>
        internal static IReadOnlyList<string> Names => _names;

        /// <summary>The .cube files in the folder, with the name each one becomes: the file's name minus its
        /// .cube ending. Two files with the same name resolve to one, the first in name order, and that one
        /// is said out loud.</summary>
        private static Dictionary<string, string> ReadFolder(FolderScan? preScanned = null)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Without a scan from Poll, the folder is listed here, with the current fingerprint as
            // the fallback if listing fails.
            FolderScan scan = preScanned ?? ScanFolder(_folderFingerprint);
            // Reported through one shared key, "filters:folder", together with FolderChanged.
            if (scan.Error != null)
                CoreLog.FailedOnce("filters:folder", "Photo filters: couldn't look through " + FolderPath + " for changes", scan.Error);
            else
            {
                // A scan that failed keeps the file list the last one produced, so the LUTs that were
                // there do not stop working while the folder cannot be read.
                _folderFingerprint = scan.Fingerprint;
                _lastCubeFiles = scan.Files ?? Array.Empty<string>();
            }
            string[] files = _lastCubeFiles;
            // No files means an empty map, and the loop below is skipped.
            if (files == null || files.Length == 0) return result;
            foreach (string path in files)
            {
                // Night.cube and night.CUBE both give a name that compares equal ignoring case;
                // the files arrive sorted, so the first in name order keeps it.
                string name = CubeName(path);
                if (name.Length == 0) continue;
                if (result.TryGetValue(name, out string other))
                    _log.LogWarning("Photo filters: " + Path.GetFileName(path) + " and " + Path.GetFileName(other) + " both make a filter called \"" + name + "\"; " + Path.GetFileName(other) + " is used.");
                else
                    result[name] = path;
            }
            return result;
        }

        /// <summary>Drops the .cube filters from memory when the plugin shuts down.</summary>
        internal static void Shutdown()
        {
            // Releases the LUT still held by the filter last in use.
            _withCube?.Forget();
            _withCube = null;
            // A finished read's exception is looked at here, so it is not left unobserved.
            if (_readingTask != null && _readingTask.IsCompleted) DropFinishedRead(null);
            _readingEntry = null;
            _readingTask = null;
            _folderCheck = null;
            _disk = null;
            _names.Clear();
            _entries.Clear();
            _folderFingerprint = "";
            _lastCubeFiles = Array.Empty<string>();
            // Zeroed with the tasks above already cleared, so no read tagged with an older
            // Revision can be handed over afterwards.
            Revision = 0;
            _log = null;
        }

        /// <summary>Advances with every reload, so a filter applied since the last one is applied again.</summary>
        internal static int Revision { get; private set; }

        /// <summary>"night_rain" for night_rain.cube: the file's own name minus its .cube ending, trimmed.</summary>
        internal static string CubeName(string path)
        {
            // Blank or null gives "", which every caller treats as no name.
            if (string.IsNullOrWhiteSpace(path)) return "";
            string name = System.IO.Path.GetFileName(path.Trim());
            // 5 is the length of ".cube": "luts/Night_Rain.CUBE" gives "Night_Rain".
            if (name.EndsWith(".cube", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 5);
            return SanitizeName(name);
        }

        /// <summary>A name as the filter keeps it: trimmed, 128 characters at most, without the control
        /// characters a text field can hold and a name does not belong to.</summary>
        internal static string SanitizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // The capacity never exceeds the 128-character cap.
            StringBuilder kept = new StringBuilder(Math.Min(name.Length, 128));
            foreach (char c in name)
            {
                // Drops every character below a space, tabs and line breaks included, and DEL
                // (127).
                if (c < ' ' || c == 127) continue;
                kept.Append(c);
                // The cap counts kept characters before trimming, so leading spaces use up part of
                // the 128 and the result can come out shorter.
                if (kept.Length == 128) break;
            }
            // Trimmed after the cap, so a name cut off at a space does not end in one.
            return kept.ToString().Trim();
        }

        /// <summary>Whether the folder's .cube files changed, checked on another thread at most every two
        /// seconds; the scan that found the change comes back with it.</summary>
        private static bool FolderChanged(out FolderScan scan)
        {
            scan = default;
            // While a scan runs, the answer is no change; the next Poll looks again.
            if (_folderCheck != null)
            {
                if (!_folderCheck.IsCompleted) return false;
                Task<FolderScan> done = _folderCheck;
                int revision = _folderCheckRevision;
                // Cleared before the result is examined, so the next call can start a new scan
                // once two seconds have passed.
                _folderCheck = null;
                // A task that threw or was cancelled has its exception read here and logged once,
                // so it is not left unobserved.
                if (done.Status != TaskStatus.RanToCompletion)
                {
                    Exception e = done.Exception?.GetBaseException();
                    if (e != null) CoreLog.FailedOnce("filters:folder", "Photo filters: couldn't look through " + FolderPath + " for changes", e);
                    return false;
                }
                scan = done.Result;
                if (scan.Error != null)
                {
                    CoreLog.FailedOnce("filters:folder", "Photo filters: couldn't look through " + FolderPath + " for changes", scan.Error);
                    return false;
                }
                // Example: a scan starts at Revision 5, a file edit rebuilds to 6, and the result
                // is dropped. That rebuild has already listed the folder itself, so nothing is
                // lost.
                return revision == Revision && scan.Fingerprint != _folderFingerprint;
            }
            // At most one scan is started every two seconds.
            if (Time.unscaledTime < _nextFolderCheck) return false;
            _nextFolderCheck = Time.unscaledTime + 2f;
            // Copied into locals so the worker thread reads fixed strings rather than static
            // fields the main thread may change.
            string previous = _folderFingerprint, folder = FolderPath;
            _folderCheckRevision = Revision;
            _folderCheck = Task.Run(() => ScanFolder(previous, folder));
            return false;
        }

        /// <summary>The .cube files the last successful scan found.</summary>
        private static string[] _lastCubeFiles = Array.Empty<string>();

        /// <summary>Every .cube in the folder, named, and a fingerprint of its names, sizes and write times.</summary>
        private static FolderScan ScanFolder(string fallback, string folder = null)
        {
            // The worker passes the folder in; the main-thread call uses FolderPath.
            string dir = folder ?? FolderPath;
            try
            {
                // A missing folder is a successful scan with no files and an empty fingerprint.
                if (!Directory.Exists(dir))
                    return new FolderScan { Fingerprint = "", Files = Array.Empty<string>() };
                // Sorting without case makes the fingerprint and the choice between clashing names
                // stable from one scan to the next.
                string[] files = Directory.EnumerateFiles(dir)
                    .Where(p => p.EndsWith(".cube", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
                StringBuilder fingerprint = new StringBuilder();
                foreach (string p in files)
                {
                    FileInfo info = new FileInfo(p);
                    // Each file adds "name|length|ticks;", for example "Night.cube|4096|<ticks>;",
                    // so any rename, resize or rewrite changes the whole string.
                    fingerprint.Append(info.Name).Append('|').Append(info.Length).Append('|')
                        .Append(info.LastWriteTimeUtc.Ticks).Append(';');
                }
                return new FolderScan { Fingerprint = fingerprint.ToString(), Files = files };
            }
            catch (Exception e)
            {
                // The fallback fingerprint makes a failed scan compare equal to the last good one,
                // so it is never taken for a change.
                return new FolderScan { Fingerprint = fallback, Files = Array.Empty<string>(), Error = e };
            }
        }

        /// <summary>Turns a filter's settings into what the filter draws with, each value kept in its range.</summary>
        internal static FilterSpec ToSpec(PhotoFilterPreset p, CubeLut cube) => new FilterSpec
        {
            Cube = cube,
            ChannelMixer = p.channelMixer != null && p.channelMixer.Length == 9 && p.channelMixer.All(Finite) ? p.channelMixer : null,
            Warmth = Clamp(p.warmth, -1f, 1f),
            Tint = Clamp(p.tint, -1f, 1f),
            Brightness = Clamp(p.brightness, -1f, 1f),
            Contrast = Clamp(p.contrast, -1f, 1f),
            Saturation = Clamp(p.saturation, -1f, 1f),
            Master = Curve.FromPairs(p.curve),
            Red = Curve.FromPairs(p.curveRed),
            Green = Curve.FromPairs(p.curveGreen),
            Blue = Curve.FromPairs(p.curveBlue),
            SplitShadows = ToRgb(p.splitShadows),
            SplitHighlights = ToRgb(p.splitHighlights),
            SplitBalance = Clamp(p.splitBalance, -1f, 1f),
            SplitStrength = Clamp(p.splitStrength, 0f, 1f),
            Gradient = p.gradient != null && p.gradient.Length >= 2 ? p.gradient.Select(ToRgb).ToArray() : null,
            GradientStrength = Clamp(p.gradientStrength, 0f, 1f),
            Fade = Clamp(p.fade, 0f, 1f),
            Posterize = p.posterize >= 2 ? Math.Min(p.posterize, 64) : 0
        };

        /// <summary>
        /// NaN or infinite values read from the file fail this; Clamp then turns them into 0, and a
        /// channel mixer holding one is dropped.
        /// </summary>
        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// Each channel is clamped to 0 to 1 and alpha is not carried over.
        /// </summary>
        private static Rgb ToRgb(Color c) => new Rgb(Rgb.Clamp01(c.r), Rgb.Clamp01(c.g), Rgb.Clamp01(c.b));

        /// <summary>The value within min and max; 0 for a value that is not a number.</summary>
        private static float Clamp(float v, float min, float max) => Finite(v) ? Mathf.Clamp(v, min, max) : 0f;

        /// <summary>The .cube's contents.</summary>
        internal static CubeLut ReadCube(string path)
        {
            using StreamReader reader = SafeFile.OpenText(path, SafeFile.MaxCubeBytes);
            // Runs on a worker thread from TryGetCube. The reader is disposed when the method
            // returns, after Parse, and the limit passed is MaxCubeBytes, that is 100,663,296 bytes.
            return CubeLut.Parse(reader);
        }

        /// <summary>Says that a filter's .cube could not be read; the filter then goes on without the LUT.</summary>
        internal static void CubeFailed(FilterEntry entry, Exception e) =>
            _log?.LogWarning("Photo filter \"" + entry.Name + "\": couldn't read " + System.IO.Path.GetFileName(entry.CubePath) + " (" + e?.Message + "); using the filter without it.");

        /// <summary>One filter is in use at a time, so holding a second one's .cube lets the last one go.</summary>
        internal static void CubeInUse(FilterEntry entry)
        {
            // Only one LUT stays in memory: a different entry makes the previous holder forget its
            // own, while the same entry twice keeps it.
            if (_withCube != null && _withCube != entry) _withCube.Forget();
            _withCube = entry;
        }

        /// <summary>The fingerprint of the folder's .cube files at the last successful scan.</summary>
        private static string _folderFingerprint = "";
        /// <summary>
        /// The entry whose .cube is held; Rebuild drops the reference along with the old entries.
        /// </summary>
        private static FilterEntry _withCube;

        /// <summary>A .cube being read off the main thread: the filter and the revision identify the read, so a
        /// read started before a reload is not handed to a filter after it.</summary>
        private static FilterEntry _readingEntry;
        /// <summary>
        /// The Revision when the current read started.
        /// </summary>
        private static int _readingRevision;
        /// <summary>
        /// At most one .cube read runs at a time, whichever filter asked for it.
        /// </summary>
        private static Task<CubeLut> _readingTask;

        /// <summary>Starts reading the filter's .cube on another thread, or hands it over once it is read.
        /// True when the read for this filter is finished; cube is null when it failed.</summary>
        internal static bool TryGetCube(FilterEntry entry, out CubeLut cube)
        {
            // Null unless a finished read for this entry is handed over.
            cube = null;
            if (_readingTask != null)
            {
                // Still reading: the caller gets false and asks again later.
                if (!_readingTask.IsCompleted) return false;
                Task<CubeLut> done = _readingTask;
                FilterEntry wanted = _readingEntry;
                int revision = _readingRevision;
                // The slot is cleared before the checks, so it is free whichever way they go.
                _readingTask = null;
                _readingEntry = null;
                // Handed over only to the same entry object and only with no reload since; after a
                // reload the entries are new objects anyway.
                if (wanted == entry && revision == Revision)
                {
                    // A failed read still returns true with a null cube after logging, so the
                    // filter goes on without its LUT.
                    if (done.Status == TaskStatus.RanToCompletion) cube = done.Result;
                    else CubeFailed(entry, done.Exception?.GetBaseException());
                    return true;
                }
                _ = done.Exception; // not being read for any more: a failure in it needs no log of its own
            }
            // The path is copied so the worker reads a fixed string.
            string path = entry.CubePath;
            _readingEntry = entry;
            _readingRevision = Revision;
            // Example: a call for A starts A's read. A call for B while it runs gets false; once
            // A's read is done, B's next call discards it and starts B's.
            _readingTask = Task.Run(() => ReadCube(path));
            return false;
        }

        /// <summary>Drops a finished read that is not the wanted one or began before the last reload, so no
        /// filter waits on a LUT nobody will use, and the exception of one that failed is marked seen.</summary>
        internal static void DropFinishedRead(FilterEntry wanted)
        {
            // A read still running is left alone; only finished ones are dropped.
            if (_readingTask == null || !_readingTask.IsCompleted) return;
            // The read for the wanted filter, from the current Revision, is kept for TryGetCube.
            if (_readingEntry == wanted && _readingRevision == Revision) return;
            // Reading Exception marks a failed task's error as observed before the task is let go.
            _ = _readingTask.Exception;
            _readingTask = null;
            _readingEntry = null;
        }
    }
}
