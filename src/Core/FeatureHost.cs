/*
 * Runs a list of features through apply, restore and map-change calls, and keeps each feature's
 * failures to that feature. Features are added once, applied together by Apply, told about biome
 * and hole changes through Tell, and undone by Restore or RestoreAll. A feature that throws from
 * Apply or from a change handler goes into the failed set and is restored at once. Later Apply and
 * Tell calls skip it for the rest of the host's lifetime, while the loop moves on to the next
 * feature.
 */
using System;
using System.Collections.Generic;

namespace LightGreen.Core
{
    internal sealed class FeatureHost
    {
        private readonly List<IFeature> _features = new List<IFeature>();
        /// <summary>
        /// One timing slot per feature, kept at the same index as _features so Apply can pair them
        /// by i.
        /// </summary>
        private readonly List<int> _timing = new List<int>();
        private readonly HashSet<IFeature> _failed = new HashSet<IFeature>();
        /// <summary>
        /// Set by Apply and cleared by either restore method; Restore uses it to do nothing when no
        /// Apply has run since the last restore.
        /// </summary>
        private bool _applied;

        internal int Count => _features.Count;

        internal void Add(IFeature feature)
        {
            _features.Add(feature);
            _timing.Add(WorkTiming.Part(feature.Name));
        }

        internal void Apply()
        {
            _applied = true;
            for (int i = 0; i < _features.Count; i++)
            {
                IFeature feature = _features[i];
                if (_failed.Contains(feature)) continue;

                long start = WorkTiming.Now;
                try
                {
                    feature.Apply();
                }
                catch (Exception e)
                {
                    _failed.Add(feature);
                    CoreLog.Source?.LogError(
                        $"[FAILED] {feature.Name}: {e}\n" +
                        $"{feature.Name} is off until the game restarts; " +
                        "the rest of LightGreen carries on.");
                    // Restoring right after the throw undoes whatever the feature had already
                    // changed before it failed.
                    Restore(feature);
                }
                // This sits outside the try, so a run that threw is timed as well.
                WorkTiming.Add(_timing[i], start);
            }
        }

        internal void Restore()
        {
            if (!_applied) return;
            _applied = false;
            foreach (IFeature feature in _features) Restore(feature);
        }

        internal void OnBiomeChanged() => Tell(biome: true);

        internal void OnHoleChanged() => Tell(biome: false);

        private void Tell(bool biome)
        {
            foreach (IFeature feature in _features)
            {
                if (!(feature is IMapAware aware) || _failed.Contains(feature)) continue;

                try
                {
                    if (biome) aware.OnBiomeChanged();
                    else aware.OnHoleChanged();
                }
                catch (Exception e)
                {
                    _failed.Add(feature);
                    CoreLog.Source?.LogError(
                        $"[FAILED] {feature.Name} (on a {(biome ? "map" : "hole")} change): {e}\n" +
                        $"{feature.Name} is off until the game restarts; " +
                        "the rest of LightGreen carries on.");
                    Restore(feature);
                }
            }
        }

        /// <summary>
        /// Unlike Restore, this runs whether or not Apply has been called.
        /// </summary>
        internal void RestoreAll()
        {
            _applied = false;
            foreach (IFeature feature in _features) Restore(feature);
        }

        /// <summary>
        /// A throw from one feature's Restore is logged and swallowed, so the calling loops still
        /// reach every other feature.
        /// </summary>
        private static void Restore(IFeature feature)
        {
            try
            {
                feature.Restore();
            }
            catch (Exception e)
            {
                CoreLog.Source?.LogError($"{feature.Name} couldn't put the game back as it was: {e}");
            }
        }
    }
}
