using System;
using System.IO;
using System.Threading.Tasks;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace LightGreen.Systems
{
    // The photo filter: a colour table worked out from the chosen preset,
    // off the game thread.
    internal sealed class PhotoFilter : IFeature
    {
        public string Name { get { return "Photo filter"; } }

        private const string FilterNone = "None";

        internal Presets.PhotoFilterPreset Active { get; private set; }
        internal float Strength { get; private set; }
        internal UnityEngine.Texture2D Lut
        {
            // Null when the pipeline's table size has changed since the table was built, so a
            // table of the wrong size is never handed out.
            get { return Active != null && _lut != null && _lutSize == LutSize() ? _lut : null; }
        }

        public void Apply()
        {
            string wanted = Settings.Filter.Value;
            var entry = Presets.FilterStore.Find(wanted);
            // An empty name or "None", in any case, quietly means no filter. Only other unknown
            // names are reported.
            if (entry == null && !string.IsNullOrWhiteSpace(wanted) &&
                !string.Equals(wanted.Trim(), FilterNone, System.StringComparison.OrdinalIgnoreCase))
                Plugin.LogChange("filter:missing",
                    "Photo filter \"" + wanted + "\" isn't in " +
                    System.IO.Path.GetFileName(Presets.FilterStore.FilePath) +
                    " or the " + System.IO.Path.GetFileName(Presets.FilterStore.FolderPath) +
                    " folder; showing none.");

            Strength = UnityEngine.Mathf.Clamp01(Settings.FilterStrength.Value);
            if (entry == null) { Active = null; return; }

            int size = LutSize();
            // Same entry, same preset revision and same size: the uploaded table is still valid.
            if (_lut != null && entry.Name == _builtName &&
                Presets.FilterStore.Revision == _builtRevision && size == _lutSize)
            {
                Active = entry.Preset;
                return;
            }

            // A table that failed isn't tried again until the presets change.
            if (entry.Name == _failedName && Presets.FilterStore.Revision == _failedRevision)
            {
                Active = null;
                return;
            }

            // Off the game thread: Apply returns at once; the table is
            // uploaded when the job is done, on a later call, as a whole.
            FilterSpec spec;
            if (_job != null)
            {
                // While the job runs, Active keeps its previous value.
                if (!_job.Task.IsCompleted) return;
                var done = _job;
                _job = null;
                // A finished job is only used if the entry, the revision and the size all still
                // match.
                bool current = done.Name == entry.Name &&
                    done.Revision == Presets.FilterStore.Revision && done.Size == size;
                if (done.Task.IsFaulted)
                {
                    Plugin.Log.LogError("Photo filter \"" + done.Name +
                        "\": its colour table couldn't be worked out " +
                        "(" + done.Task.Exception?.GetBaseException() + "); showing none.");
                    _failedName = done.Name;
                    _failedRevision = done.Revision;
                    if (current) Active = null;
                    return;
                }
                // A stale result falls through, and a new job is started for the current entry.
                if (current) { Upload(done); Active = entry.Preset; return; }
            }
            // With no spec to build from, nothing starts and Active is left as it is.
            if (!entry.TryGetSpec(out spec)) return;
            Start(entry, spec, size);
        }

        public void Restore() { }

        // The next or previous entry, with None first, wrapping around at
        // both ends. An unknown current name is moved from the start
        // rather than guessed at.
        internal static string Step(string current, int direction)
        {
            var names = new System.Collections.Generic.List<string> { FilterNone };
            names.AddRange(Presets.FilterStore.Names);
            int at = names.FindIndex(n =>
                string.Equals(n, (current ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase));
            // An unknown name counts as being at None.
            if (at < 0) at = 0;
            // The double modulo handles negative steps. For example, with 3 names, at 0 and
            // direction -1: ((-1 % 3) + 3) % 3 = 2.
            int to = ((at + direction) % names.Count + names.Count) % names.Count;
            return names[to];
        }

        private UnityEngine.Texture2D _lut;
        private int _lutSize;
        private string _builtName;
        private int _builtRevision = -1;
        private string _failedName;
        private int _failedRevision = -1;
        private Rgb[] _strip;
        private UnityEngine.Color32[] _pixels;

        private Job _job;

        // The table is laid out size x size² wide.
        private void Start(Presets.FilterEntry entry, FilterSpec spec, int size)
        {
            // _strip and _pixels are reused by every job. The early return while a job runs means
            // only one job ever writes them at a time.
            if (_lut == null || _lutSize != size)
            {
                if (_lut != null) UnityEngine.Object.Destroy(_lut);
                // Linear, with no mipmaps, and size² wide by size high. For example, 32 gives 1024
                // × 32 and 32768 entries.
                _lut = new UnityEngine.Texture2D(size * size, size,
                    UnityEngine.TextureFormat.RGBA32, false, true)
                {
                    name = "LightGreen photo filter",
                    wrapMode = UnityEngine.TextureWrapMode.Clamp,
                    filterMode = UnityEngine.FilterMode.Bilinear,
                    anisoLevel = 0,
                    hideFlags = UnityEngine.HideFlags.DontSave,
                };
                _lutSize = size;
                _strip = new Rgb[size * size * size];
                _pixels = new UnityEngine.Color32[_strip.Length];
            }
            var strip = _strip;
            var pixels = _pixels;
            _job = new Job
            {
                Name = entry.Name,
                Revision = Presets.FilterStore.Revision,
                Size = size,
                Task = Task.Run(() => Work(spec, size, strip, pixels)),
            };
        }

        // The whole colour table, off the game thread, then down to
        // bytes, which is what the upload takes.
        internal static void Work(FilterSpec spec, int size, Rgb[] strip, UnityEngine.Color32[] pixels)
        {
            LutBuilder.Fill(spec, size, strip);
            for (int i = 0; i < strip.Length; i++)
            {
                var s = strip[i];
                pixels[i] = new UnityEngine.Color32(
                    TextureArt.ToByte(s.R), TextureArt.ToByte(s.G), TextureArt.ToByte(s.B), 255);
            }
        }

        private void Upload(Job job)
        {
            _lut.SetPixels32(_pixels);
            _lut.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            _builtName = job.Name;
            _builtRevision = job.Revision;
            Plugin.LogChange("filter", "Photo filter: " + job.Name +
                " (" + job.Size + "³ colour table).");
        }

        private sealed class Job
        {
            internal string Name;
            internal int Revision;
            internal int Size;
            internal System.Threading.Tasks.Task Task;
        }

        // The pipeline asset's colour-grading LUT resolution, read from
        // the live asset rather than assumed.
        private static int LutSize()
        {
            try
            {
                var asset = UniversalRenderPipeline.asset;
                // With no asset, or a size under 16, 32 is used.
                if (asset != null && asset.colorGradingLutSize >= 16)
                    return asset.colorGradingLutSize;
            }
            catch (System.Exception e)
            {
                Core.CoreLog.FailedOnce("filter:lutsize",
                    "Photo filter: couldn't read the pipeline's colour table size, so 32 is used", e);
            }

            return 32;
        }

        internal void Destroy()
        {
            if (_lut != null) UnityEngine.Object.Destroy(_lut);
            _lut = null;
            // A size of 0 makes the next Start create the texture again; a job still running has
            // no texture to go to.
            _lutSize = 0;
            _job = null;
        }
    }
}
