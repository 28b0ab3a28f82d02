/*
 * Builds a filter's spec through FilterStore on first request and keeps it until Forget, with a
 * lut filter waiting until its cube has loaded.
 */
using LightGreen.Core;

namespace LightGreen.Presets
{
    /// <summary>
    /// A named filter and its preset; the parsed spec is kept once built, so
    /// asking again costs no allocation and no reparse.
    /// </summary>
    internal sealed class FilterEntry
    {
        internal string Name;
        internal PhotoFilterPreset Preset;
        // Set only for a lut filter: the cube file the preset reads.
        internal string CubePath;
        private FilterSpec _spec;

        // A lut filter's cube may not be loaded yet: then there is no spec, and a later call tries again.
        internal bool TryGetSpec(out FilterSpec spec)
        {
            spec = _spec;
            if (spec != null) return true;
            if (CubePath == null)
            {
                // A filter without a cube never fails: its spec is built with no lut.
                spec = _spec = FilterStore.ToSpec(Preset, null);
                return true;
            }
            if (!FilterStore.TryGetCube(this, out CubeLut lut)) return false;
            spec = _spec = FilterStore.ToSpec(Preset, lut);
            // Reached once per built spec, so after Forget a rebuild reports the cube in use
            // again.
            FilterStore.CubeInUse(this);
            return true;
        }

        // Drops the kept spec: the next call builds it again.
        internal void Forget()
        {
            _spec = null;
        }
    }
}
