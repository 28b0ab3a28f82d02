using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Presets;

// The built-in photo filters, written to config\LightGreen.filters.json the first time the game runs. Edit that file
// while the game is running and LightGreen picks up the changes. Deleting the file brings the built-in filters back;
// so does setting its "version" below the current one, which also keeps a copy of the previous file.
//
// PHOTO FILTERS
//   filters: an ordered list, as the Filter menu shows it.
//       name        : what you pick the filter by.
//       lut         : the name of a .cube file in BepInEx\config\LightGreen.filters\. If the file is missing or
//                     unreadable your other settings are still used.
//       channelMixer: 9 numbers [r out, g out, b out] x [r in, g in, b in] (so 1,0,0,0,1,0,0,0,1 is unchanged).
//       warmth, tint, brightness, contrast, saturation: -1 to 1, all 0 is unchanged.
//       curve         : the tonal curve as a flat list of 4 or more numbers, x0 y0 x1 y1 ..., each x going up to the
//                       next, and y values from 0 (black) to 1 (white).
//       curveRed/curveGreen/curveBlue: the same, for one channel.
//       splitShadows, splitHighlights: the colours a filter casts on the dark and the bright parts of the image
//       splitBalance  : -1 to 1, where highlights start rising out of shadows
//       splitStrength : 0 to 1, how much of splitShadows/splitHighlights to blend in
//       gradient      : 2 or more colours, (r, g, b) each from 0 to 1, strung over lightness black first: duotone,
//                       sepia, cyanotype.
//       gradientStrength: 0 to 1, how much of gradient to blend in
//       fade          : 0 to 1
//       posterize     : 2 to 64 or 0, the number of different levels each channel is cut down to, 0 is no change
internal static class DefaultFilters
{
    /// <summary>
    /// Raising this makes Load() back up each user's file and replace it with Create().
    /// </summary>
    internal const int Version = 4;

    private static Color C(float r, float g, float b) { return new Color(r, g, b); }

    internal static FilterFile Create()
    {
        // Builds new objects on every call, so changing one result doesn't touch another.
        return new FilterFile
        {
            version = Version,
            filters = new[]
            {
                new PhotoFilterPreset { name = "Mono",          saturation = -1, contrast = 0.05f },
                new PhotoFilterPreset { name = "Mono Red",      channelMixer = new[] { 0.9f, 0.3f, -0.2f, 0.9f, 0.3f, -0.2f, 0.9f, 0.3f, -0.2f }, contrast = 0.12f },
                new PhotoFilterPreset { name = "Noir",          saturation = -1, curve = new[] { 0f, 0f, 0.3f, 0.14f, 0.7f, 0.82f, 1f, 1f }, contrast = 0.2f, vignette = 0.4f, vignetteSmoothness = 0.5f },
                new PhotoFilterPreset { name = "Sepia",         gradient = new[] { C(0.12f, 0.07f, 0.03f), C(0.55f, 0.4f, 0.26f), C(1f, 0.94f, 0.8f) }, gradientStrength = 0.9f, fade = 0.04f },
                new PhotoFilterPreset { name = "Cyanotype",     gradient = new[] { C(0.03f, 0.09f, 0.25f), C(0.26f, 0.5f, 0.76f), C(0.88f, 0.93f, 0.97f) }, gradientStrength = 1f, contrast = 0.08f },
                new PhotoFilterPreset { name = "Faded Film",    curve = new[] { 0f, 0.07f, 0.25f, 0.27f, 0.75f, 0.74f, 1f, 0.93f }, contrast = -0.08f, saturation = -0.2f, warmth = 0.15f },
                new PhotoFilterPreset { name = "Instant Film",  curve = new[] { 0f, 0.08f, 0.5f, 0.52f, 0.85f, 0.84f, 1f, 0.92f }, warmth = 0.15f, tint = -0.2f, saturation = -0.15f, contrast = -0.05f, splitShadows = C(0.42f, 0.54f, 0.5f), splitStrength = 0.35f },
                new PhotoFilterPreset { name = "Bleach Bypass", saturation = -0.55f, contrast = 0.25f, curve = new[] { 0f, 0f, 0.25f, 0.19f, 0.75f, 0.83f, 1f, 1f }, warmth = -0.05f },
                new PhotoFilterPreset { name = "Two-Strip",     channelMixer = new[] { 1f, 0, 0, 0, 0.6f, 0.4f, 0, 0.6f, 0.4f }, warmth = 0.15f, saturation = 0.15f, contrast = 0.1f },
                new PhotoFilterPreset { name = "Vivid",         curve = new[] { 0f, 0f, 0.25f, 0.21f, 0.75f, 0.8f, 1f, 1f }, saturation = 0.35f, contrast = 0.08f },
                new PhotoFilterPreset { name = "Warm",          warmth = 0.45f, splitHighlights = C(0.8f, 0.62f, 0.4f), splitShadows = C(0.55f, 0.48f, 0.42f), splitStrength = 0.35f },
                new PhotoFilterPreset { name = "Cool",          warmth = -0.45f, splitShadows = C(0.36f, 0.52f, 0.62f), splitHighlights = C(0.46f, 0.52f, 0.56f), splitStrength = 0.35f },
                new PhotoFilterPreset { name = "Teal & Orange", splitShadows = C(0.12f, 0.58f, 0.66f), splitHighlights = C(0.92f, 0.56f, 0.22f), splitStrength = 0.9f, saturation = 0.1f, contrast = 0.1f },
                new PhotoFilterPreset { name = "Cross Process", curveRed = new[] { 0f, 0f, 0.25f, 0.17f, 0.75f, 0.85f, 1f, 1f }, curveGreen = new[] { 0f, 0.04f, 0.25f, 0.22f, 0.75f, 0.84f, 1f, 1f }, curveBlue = new[] { 0f, 0.2f, 1f, 0.78f }, saturation = 0.15f, contrast = 0.05f },
                new PhotoFilterPreset { name = "Day for Night", saturation = -0.5f, warmth = -0.5f, curve = new[] { 0f, 0, 0.5f, 0.26f, 1f, 0.62f }, splitShadows = C(0.3f, 0.42f, 0.62f), splitStrength = 0.5f, vignette = 0.35f },
                new PhotoFilterPreset { name = "Duotone",       gradient = new[] { C(0.1f, 0.11f, 0.32f), C(0.98f, 0.64f, 0.52f) }, gradientStrength = 1f },
                new PhotoFilterPreset { name = "Poster",        posterize = 5, saturation = 0.2f, contrast = 0.08f },
                new PhotoFilterPreset { name = "GameBoy",       saturation = -1, curve = new[] { 0f, 0f, 0.17f, 0f, 0.2f, 0.3333f, 0.36f, 0.3333f, 0.39f, 0.6667f, 0.57f, 0.6667f, 0.6f, 1f, 1f, 1f }, gradient = new[] { C(0.06f, 0.22f, 0.06f), C(0.19f, 0.38f, 0.19f), C(0.55f, 0.67f, 0.06f), C(0.61f, 0.74f, 0.06f) }, gradientStrength = 1f },
                new PhotoFilterPreset { name = "Solarize",      curve = new[] { 0f, 0f, 0.55f, 0.9f, 1f, 0.2f } },
                new PhotoFilterPreset { name = "Negative",      curve = new[] { 0f, 1f, 1f, 0f } },
                new PhotoFilterPreset { name = "Thermal",       gradient = new[] { C(0.02f, 0.02f, 0.12f), C(0.28f, 0.05f, 0.55f), C(0.82f, 0.1f, 0.35f), C(1f, 0.55f, 0.05f), C(1f, 0.92f, 0.45f), C(1f, 1, 1) }, gradientStrength = 1f, contrast = 0.1f },
                new PhotoFilterPreset { name = "Night Vision",  brightness = 0.12f, contrast = 0.25f, gradient = new[] { C(0f, 0.03f, 0f), C(0.12f, 0.7f, 0.18f), C(0.8f, 1f, 0.75f) }, gradientStrength = 1f, vignette = 0.55f, vignetteSmoothness = 0.5f, bloom = 0.7f, bloomThreshold = 0.5f },
                new PhotoFilterPreset { name = "Toy Camera",    curveRed = new[] { 0f, 0, 0.25f, 0.2f, 0.75f, 0.82f, 1f, 1f }, curveBlue = new[] { 0f, 0.1f, 1f, 0.88f }, saturation = 0.35f, contrast = 0.15f, vignette = 0.5f, vignetteSmoothness = 0.35f, distortion = 0.25f, aberration = 0.2f },
                new PhotoFilterPreset { name = "Dreamy",        fade = 0.06f, contrast = -0.15f, saturation = -0.1f, brightness = 0.04f, splitHighlights = C(0.62f, 0.5f, 0.56f), splitStrength = 0.4f, bloom = 0.6f, bloomThreshold = 0.6f },
                new PhotoFilterPreset { name = "Protanopia",    channelMixer = new[] { 0.152286f, 1.052583f, -0.204868f, 0.114503f, 0.786281f, 0.099216f, -0.003882f, -0.048116f, 1.051998f } },
                new PhotoFilterPreset { name = "Deuteranopia",  channelMixer = new[] { 0.367322f, 0.860646f, -0.227968f, 0.280085f, 0.672501f, 0.047413f, -0.01182f, 0.04294f, 0.968881f } },
                new PhotoFilterPreset { name = "Tritanopia",    channelMixer = new[] { 1.255528f, -0.076749f, -0.178779f, -0.078411f, 0.930809f, 0.147602f, 0.004733f, 0.691367f, 0.3039f } },
            }
        };
    }
}

// One entry in the Filter menu: a filter from the JSON, with or without a .cube behind it, or a .cube in
// config\LightGreen.filters\ that nothing in the JSON names. The .cube is read on a worker thread the first time the
// filter is asked for; until then TryGetSpec() returns false.
internal sealed class FilterEntry
{
    internal string Name;
    internal PhotoFilterPreset Preset;
    internal string CubePath;                       // the .cube an external filter is read from, null for an inline one

    // At most one read in flight: asking again while the cube is being read just waits for the same read.
    private FilterSpec _spec;   // the decoded filter, once the .cube (if any) is here
    private Task<CubeLut> _reading;

    // Straight away if the filter has no .cube, once the .cube has been read otherwise. When a .cube has been read,
    // this entry becomes the one whose cube is kept in memory.
    internal bool TryGetSpec(out FilterSpec spec)
    {
        spec = _spec;
        if (spec != null)
            return true;
        if (CubePath == null)
        {
            // A filter without a cube is built once and cached.
            spec = _spec = FilterStore.ToSpec(Preset, null);
            return true;
        }
        if (_reading == null)
        {
            var path = CubePath;
            // The lambda reads this local copy, not the field.
            _reading = Task.Run(() => FilterStore.ReadCube(path));
            // The first call only starts the read. The caller has to ask again on a later frame.
            return false;
        }
        if (!_reading.IsCompleted)
            return false;
        CubeLut cube = null;
        // A failed or cancelled read still builds the filter, without the cube, and caches it. The
        // file is not read again until Forget() runs, and this entry still becomes the one holding
        // a cube.
        if (_reading.Status == TaskStatus.RanToCompletion)
            cube = _reading.Result;
        else
            FilterStore.CubeFailed(this, _reading.Exception?.GetBaseException());
        // Clearing the task leaves _spec as the only holder of the cube, so Forget() can release
        // it.
        _reading = null;
        spec = _spec = FilterStore.ToSpec(Preset, cube);
        // This runs after _spec is set, so the entry that was holding a cube before is told to
        // drop it here.
        FilterStore.CubeInUse(this);
        return true;
    }

    // Drops the decoded filter; the next request reads the .cube again.
    internal void Forget()
    {
        _spec = null;
        // A read still in flight finishes, but its result is dropped. The next request starts a
        // fresh read.
        _reading = null;
    }
}

// Photo filters loaded from config\LightGreen.filters.json and the .cube files in config\LightGreen.filters\, made into
// FilterSpecs. Only one filter's .cube is kept in memory at a time.
internal static class FilterStore
{
    internal const string NoFilter = "None";
    /// <summary>
    /// 96 × 1024 × 1024 = 100663296, the most read from one .cube.
    /// </summary>
    const int MaxCubeFile = 100663296;                    // 96 MB

    #region Filters

    internal static string FilePath { get { return Path.Combine(Paths.ConfigPath, "LightGreen.filters.json"); } }
    internal static string FolderPath { get { return Path.Combine(Paths.ConfigPath, "LightGreen.filters"); } }

    static readonly List<string> _names = new List<string>();
    /// <summary>
    /// Names are case-insensitive, so "Mono" and "mono" count as the same filter.
    /// </summary>
    static readonly Dictionary<string, FilterEntry> _entries = new Dictionary<string, FilterEntry>(StringComparer.OrdinalIgnoreCase);
    static JsonFile _disk;
    /// <summary>
    /// Set before Load(), so Rebuild always has a file to work from.
    /// </summary>
    static FilterFile _file = DefaultFilters.Create();
    static bool _fileWasEmpty;
    static string _folderFingerprint = "";
    static Task<string> _folderCheck;                     // the folder is looked through on a worker thread
    static volatile Exception _folderError;               // what that look-through hit, reported on the main thread
    static float _nextFolderCheck;
    static int _fromJson;                                 // how many of the filters came from the JSON
    static ManualLogSource _log;
    static FilterEntry _withCube;                         // the one entry whose .cube is held in memory

    /// <summary>
    /// Made on first use, so Paths.ConfigPath is only read once it's needed.
    /// </summary>
    static JsonFile Disk { get { return _disk ?? (_disk = new JsonFile(FilePath)); } }

    internal static IReadOnlyList<string> Names { get { return _names; } }

    // Goes up by one every time the list of filters is rebuilt.
    internal static int Revision { get; private set; }

    internal static void Load(ManualLogSource log)
    {
        _log = log;
        try
        {
            // Made first, so the ReadFolder in Rebuild finds the folder.
            if (!Directory.Exists(FolderPath))
                Directory.CreateDirectory(FolderPath);
        }
        catch (Exception e)
        {
            _log.LogWarning("Couldn't make the folder for your .cube filters (" + FolderPath + "): " + e.Message);
        }
        try
        {
            if (!Disk.Exists)
            {
                Disk.Write(DefaultFilters.Create());
                _log.LogInfo("Wrote the built-in photo filters to " + FilePath + ". Edit it while the game runs to change them.");
            }
            // A file holding only a version number reads as empty. The defaults are written with
            // the current Version, so the version check after this passes.
            ReadFile();
            if (_fileWasEmpty)
            {
                Disk.Write(DefaultFilters.Create());
                ReadFile();
                _log.LogInfo("Wrote the built-in photo filters to " + FilePath + " (the file had only a version number).");
            }
            if (_file.version < DefaultFilters.Version)
            {
                // The backup has to come before Write, which overwrites the file.
                var backup = Disk.Backup(_file.version);
                Disk.Write(DefaultFilters.Create());
                ReadFile();
                _log.LogInfo(string.Format("Updated the photo filters to LightGreen's new built-in ones (version {0}). ", DefaultFilters.Version) + "Your previous file is at " + backup + ".");
            }
        }
        catch (Exception e)
        {
            // On any failure the built-in filters are used in memory only. The file on disk is
            // left as it is.
            _file = DefaultFilters.Create();
            _log.LogError("Couldn't read " + FilePath + " (" + e.Message + "); using the built-in photo filters.");
        }
        // Runs even after a failure, so the menu always gets built.
        Rebuild(true);
    }

    // Called every frame: reloads the JSON when it has been edited and the list when the folder's .cube files changed.
    internal static void Poll()
    {
        bool changed = false;
        try
        {
            if (Disk.Edited())
            {
                ReadFile();
                changed = true;
            }
        }
        catch (Exception e)
        {
            // Marking the broken file as read stops it being parsed again every second. ReadFile
            // assigns _file last, so the previous filters stay.
            Disk.Seen();
            _log.LogError("Couldn't reload the photo filters (" + e.Message + "); keeping the previous ones.");
        }
        // Checked even when the JSON changed, so a finished folder check is always collected.
        if (FolderChanged())
            changed = true;
        if (!changed)
            return;
        Rebuild(false);
        _log.LogInfo("Photo filters reloaded: " + Summary() + ".");
    }

    internal static FilterEntry Find(string name)
    {
        // "None", in any case and with spaces around it, means no filter and maps to null.
        if (string.IsNullOrWhiteSpace(name) || string.Equals(name.Trim(), NoFilter, StringComparison.OrdinalIgnoreCase))
            return null;
        FilterEntry entry;
        return _entries.TryGetValue(name.Trim(), out entry) ? entry : null;
    }

    static void ReadFile()
    {
        var tree = Disk.Read();
        var file = (FilterFile)Json.FromTree(typeof(FilterFile), tree, "");
        // This checks the raw tree, not the result. "filters": [] counts as present and stays an
        // empty list. Only a missing key brings the built-in filters back.
        _fileWasEmpty = !Json.HasKey(tree, "filters");
        // A null list becomes empty, so Rebuild can always loop over it.
        file.filters = file.filters ?? Array.Empty<PhotoFilterPreset>();
        // Assigned last, so a parse that throws leaves the previous filters in place.
        _file = file;
    }

    // The JSON's filters first, in their order, then every .cube in the folder that none of them names, by name.
    static void Rebuild(bool announce)
    {
        // ReadFolder also records the new fingerprint, so the change that triggered this rebuild
        // isn't reported again.
        var cubes = ReadFolder();
        _names.Clear();
        _entries.Clear();
        // Rebuild replaces every entry, and the old entries take their cubes with them. Nothing
        // needs a Forget().
        _withCube = null;
        foreach (var preset in _file.filters)
        {
            if (preset == null || string.IsNullOrWhiteSpace(preset.name))
                continue;
            var name = preset.name.Trim();
            // A JSON filter named "None" is also skipped, with the same message.
            if (string.Equals(name, NoFilter, StringComparison.OrdinalIgnoreCase) || _entries.ContainsKey(name))
            {
                _log.LogWarning("Photo filters: skipped a second filter called \"" + name + "\".");
                continue;
            }
            string cubePath = null;
            if (!string.IsNullOrWhiteSpace(preset.lut))
            {
                // Folder and extension are stripped, so "Foo", "Foo.cube" and "x\Foo.cube" all
                // match Foo.cube, in any case.
                var cubeName = CubeName(preset.lut);
                // Without a match, cubePath stays null and the filter is built inline.
                if (!cubes.TryGetValue(cubeName, out cubePath))
                    _log.LogWarning("Photo filter \"" + name + "\": there's no " + cubeName + ".cube in " + FolderPath + "; using the filter without it.");
            }
            Add(name, preset, cubePath);
        }
        // Counted before the folder's cubes are added, for Summary().
        _fromJson = _names.Count;
        foreach (var cube in cubes.OrderBy(c => c.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A .cube is listed on its own even when a JSON filter uses it through "lut". If its
            // name is taken, for example by a JSON filter "Sepia" using Sepia.cube, it shows up as
            // "Sepia (LUT)".
            var name = _entries.ContainsKey(cube.Key) || string.Equals(cube.Key, NoFilter, StringComparison.OrdinalIgnoreCase) ? cube.Key + " (LUT)" : cube.Key;
            // If "name (LUT)" is taken as well, the cube gets no entry and no warning.
            if (!_entries.ContainsKey(name))
                Add(name, new PhotoFilterPreset { name = name, lut = cube.Key }, cube.Value);
        }
        // Goes up on every rebuild, whether or not the names changed.
        Revision++;
        if (announce)
            _log.LogInfo("Photo filters: " + Summary() + ".");
    }

    static string Summary()
    {
        return string.Format("{0} in {1}, {2} from .cube files in {3}", _fromJson, Path.GetFileName(FilePath), _names.Count - _fromJson, Path.GetFileName(FolderPath));
    }

    static void Add(string name, PhotoFilterPreset preset, string cubePath)
    {
        _entries[name] = new FilterEntry { Name = name, Preset = preset, CubePath = cubePath };
        _names.Add(name);
    }

    #endregion

    #region Cubes

    internal static CubeLut ReadCube(string path)
    {
        using (var reader = SafeFile.OpenText(path, MaxCubeFile))
            return CubeLut.Parse(reader);
    }

    internal static void CubeFailed(FilterEntry entry, Exception e)
    {
        _log?.LogWarning("Photo filter \"" + entry.Name + "\": couldn't read " + Path.GetFileName(entry.CubePath) + " (" + e?.Message + "); using the filter without it.");
    }

    // Only the latest filter with a .cube keeps it; the one before lets go of its own.
    internal static void CubeInUse(FilterEntry entry)
    {
        if (_withCube != null && _withCube != entry)
            _withCube.Forget();
        _withCube = entry;
    }

    #endregion

    #region Folders

    // Every .cube in the folder by filter name; of two files with the same name, the first in order is used.
    static Dictionary<string, string> ReadFolder()
    {
        var cubes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The fingerprint is taken before the listing. A file that changes between the two is
        // caught by the next check, not missed.
        _folderFingerprint = FolderFingerprint();
        if (!Directory.Exists(FolderPath))
            return cubes;
        string[] files;
        try
        {
            files = Directory.GetFiles(FolderPath, "*.cube");
        }
        catch (Exception e)
        {
            _log.LogWarning("Couldn't list " + FolderPath + ": " + e.Message);
            return cubes;
        }
        // Sorted so that "first in order" is the same on every run.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var name = CubeName(file);
            // A file named just ".cube" gives an empty name and is skipped.
            if (name.Length == 0)
                continue;
            string existing;
            if (cubes.TryGetValue(name, out existing))
                _log.LogWarning("Photo filters: " + Path.GetFileName(file) + " and " + Path.GetFileName(existing) + " both make a filter called \"" + name + "\"; " + Path.GetFileName(existing) + " is used.");
            else
                cubes[name] = file;
        }
        return cubes;
    }

    internal static string CubeName(string path)
    {
        // Spaces are trimmed both before and after the extension comes off, so " Foo .cube" gives
        // "Foo".
        return string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileNameWithoutExtension(path.Trim()).Trim();
    }

    // Every two seconds, looks through the folder on a worker thread; true once a look-through finds it changed.
    static bool FolderChanged()
    {
        if (_folderCheck != null)
        {
            if (!_folderCheck.IsCompleted)
                return false;
            // If the task faulted, the current fingerprint is used, so that counts as "no change".
            var fingerprint = _folderCheck.Status == TaskStatus.RanToCompletion ? _folderCheck.Result : _folderFingerprint;
            _folderCheck = null;
            var error = _folderError;
            if (error != null)
            {
                _folderError = null;
                CoreLog.FailedOnce("filters:folder", "Photo filters: couldn't look through " + FolderPath + " for changes", error);
            }
            // This compares against the fingerprint as it stands now, which a Rebuild since the
            // check started may have updated.
            return fingerprint != _folderFingerprint;
        }
        if (Time.unscaledTime < _nextFolderCheck)
            return false;
        // The two seconds count from when a check starts, not from when it ends.
        _nextFolderCheck = Time.unscaledTime + 2f;
        // The worker gets the previous fingerprint as its fallback. If the folder can't be read,
        // the result matches it and no change is reported.
        var previous = _folderFingerprint;
        _folderCheck = Task.Run(() => FolderFingerprint(previous));
        return false;
    }

    static string FolderFingerprint()
    {
        return FolderFingerprint(_folderFingerprint);
    }

    // The name, size and write time of every .cube in the folder, or the fallback if the folder can't be read.
    static string FolderFingerprint(string fallback)
    {
        try
        {
            // A missing folder and an empty one both give "", the starting fingerprint.
            if (!Directory.Exists(FolderPath))
                return "";
            var sb = new StringBuilder();
            foreach (var path in Directory.GetFiles(FolderPath, "*.cube").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(path);
                // One "name|length|ticks;" per file, so a rename, a resize or a rewrite each
                // changes the string.
                sb.Append(info.Name).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append(';');
            }
            return sb.ToString();
        }
        catch (Exception e)
        {
            // Written on the worker and read on the main thread, hence volatile.
            _folderError = e;
            return fallback;
        }
    }

    #endregion

    internal static FilterSpec ToSpec(PhotoFilterPreset p, CubeLut cube)
    {
        return new FilterSpec
        {
            Cube             = cube,
            ChannelMixer     = p.channelMixer != null && p.channelMixer.Length == 9 ? p.channelMixer : null,
            Warmth           = Clamp(p.warmth, -1, 1),
            Tint             = Clamp(p.tint, -1, 1),
            Brightness       = Clamp(p.brightness, -1, 1),
            Contrast         = Clamp(p.contrast, -1, 1),
            Saturation       = Clamp(p.saturation, -1, 1),
            Master           = Curve.FromPairs(p.curve), Red = Curve.FromPairs(p.curveRed),
            Green            = Curve.FromPairs(p.curveGreen), Blue = Curve.FromPairs(p.curveBlue),
            SplitShadows     = ToRgb(p.splitShadows),   SplitHighlights  = ToRgb(p.splitHighlights), SplitBalance = Clamp(p.splitBalance, -1, 1), SplitStrength = Clamp(p.splitStrength, 0, 1),
            Gradient         = p.gradient != null && p.gradient.Length >= 2 ? p.gradient.Select(ToRgb).ToArray() : null, GradientStrength = Clamp(p.gradientStrength, 0, 1),
            Fade             = Clamp(p.fade, 0, 1),
            Posterize        = p.posterize >= 2 ? Math.Min(p.posterize, 64) : 0
        };
    }

    static Rgb ToRgb(Color c) { return new Rgb(c.r, c.g, c.b); }

    /// <summary>
    /// NaN becomes 0, the "unchanged" value for every setting.
    /// </summary>
    static float Clamp(float v, float min, float max) { return float.IsNaN(v) ? 0 : Mathf.Clamp(v, min, max); }
}

// One config JSON file and the tools to look after it.
//
// Edited() checks the file's write time at most once a second, so leaving the game running costs nothing; Read()
// remembers the file's write time when it reads it. Seen() takes the file's current write time as read, so a file that
// failed to load isn't tried again until it changes.
internal sealed class JsonFile
{
    internal readonly string Path;
    DateTime _readWriteTime;
    float _nextCheck;

    internal JsonFile(string path) { Path = path; }

    internal bool Exists { get { return File.Exists(Path); } }

    internal object Read()
    {
        // The write time is taken before the read, so an edit made during the read shows up as a
        // newer time.
        _readWriteTime = File.GetLastWriteTimeUtc(Path);
        // 4194304 bytes is 4 MB, the most read from the JSON.
        return Json.Parse(SafeFile.ReadText(Path, SafeFile.MaxSettingsBytes));
    }

    internal void Write(object value)
    {
        SafeFile.WriteText(Path, Json.Serialize(value));
    }

    // Copies the file next to itself, named after its version, and returns the copy's path.
    internal string Backup(int version)
    {
        var backup = Path + string.Format(".v{0}.bak", version);
        // An older backup of the same version is overwritten.
        File.Copy(Path, backup, true);
        return backup;
    }

    internal bool Edited()
    {
        if (Time.unscaledTime < _nextCheck)
            return false;
        _nextCheck = Time.unscaledTime + 1f;
        // A deleted file never counts as edited. The built-in filters come back only on the next
        // Load().
        return File.Exists(Path) && File.GetLastWriteTimeUtc(Path) != _readWriteTime;
    }

    internal void Seen()
    {
        // A missing file is recorded as default(DateTime).
        _readWriteTime = File.Exists(Path) ? File.GetLastWriteTimeUtc(Path) : default(DateTime);
    }
}
