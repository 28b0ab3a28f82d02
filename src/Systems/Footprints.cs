/*
 * Makes snow footprints last longer and then fade. A prefix on the footstep display flags whether
 * the current step is on snow and visible to the local player. A prefix on the pooled effect
 * player appends a callback to local footprint effects. When that callback runs while the flag is
 * set, Configure rewrites the effect's child particle systems with a longer lifetime, a
 * contrast-based colour and a hold-then-fade gradient. Otherwise it puts back the first-captured
 * values on children it changed before. Held effects are queued oldest first, and each Apply drops
 * finished ones and fades the oldest beyond the cap.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    /// <summary>
    /// Hooks the game's footprint effect so the prints of a player on snow are held and then fade out.
    /// The effect is changed in the callback the game runs when it plays it, and put back as it was
    /// found when the feature is turned off.
    /// </summary>
    internal sealed class Footprints : IFeature, IMapAware
    {
        public string Name => "Footprints";

        public void Apply()
        {
            if (!GameEvents.InHole) { Restore(); return; }
            // The Footprints setting is passed as the contrast; 0 or below turns holding off.
            Update(Settings.Footprints.Value, Settings.FootprintSeconds.Value, Settings.FootprintMax.Value);
        }

        /// <summary>How long a print lasts; read when each effect is configured.</summary>
        private float _seconds = 45f;
        /// <summary>What a print starts as, worked out from the contrast.</summary>
        private Color _snowColor = SnowShade;
        /// <summary>
        /// Restore leaves this set, so effects keep reaching Configure, which puts back any print
        /// it had changed.
        /// </summary>
        private bool _hooked;
        private bool _active;

        // Live effects in spawn order, oldest first.
        private readonly Queue<Entry> _live = new Queue<Entry>();

        // Counts each pooled effect's uses, so a recycled one is not taken for the print it was before.
        private readonly Dictionary<int, int> _generations = new Dictionary<int, int>();
        /// <summary>
        /// These make each message log once; Clear resets them for the next hole or biome.
        /// </summary>
        private bool _loggedFirst;
        private bool _loggedCap;

        /// <summary>Set by the footstep hook when the step being shown is one whose print should be held.</summary>
        private bool _step;

        // Prints changed so far, with the index of the original values they are put back to.
        private readonly Dictionary<int, Changed> _changed = new Dictionary<int, Changed>();
        private readonly List<int> _gone = new List<int>();
        /// <summary>
        /// PruneChanged runs once _changed grows past _pruneAt, never below this floor.
        /// </summary>
        private const int PruneFloor = 1024;
        private int _pruneAt = PruneFloor;
        /// <summary>
        /// This stays null until the first footprint effect is configured. Its children, by
        /// position, become the reference values for every later effect's children.
        /// </summary>
        private List<Original> _originals;

        private readonly List<ParticleSystem> _children = new List<ParticleSystem>();
        private readonly Dictionary<int, ParticleSystem[]> _printsByEffect = new Dictionary<int, ParticleSystem[]>();
        /// <summary>
        /// FadeOut uses this particle buffer, growing it to the next power of two when a system
        /// holds more particles.
        /// </summary>
        private ParticleSystem.Particle[] _buffer = new ParticleSystem.Particle[8];
        // Full alpha for the first Hold of a print's life, then a fade to nothing.
        private const float Hold = 0.8f;
        /// <summary>
        /// Prints that are trimmed or restored vanish over this many seconds.
        /// </summary>
        private const float TrimFadeSeconds = 1f;
        private static readonly Color SnowShade = new Color(0.36f, 0.43f, 0.56f);
        private static readonly Gradient HoldGradient = MakeHoldGradient();
        private static readonly PatchGuard EffectGuard = new PatchGuard("Footprint effects hook");
        private static Gradient MakeHoldGradient()
        {
            Gradient gradient = new Gradient();
            // The colour stays white, so the start colour shows unchanged. Alpha holds at 1 until
            // 80% of life and then falls to 0; for example, a 45 s print is solid for 36 s and
            // fades over 9 s.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, Hold), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        private static Footprints _instance;

        internal Footprints()
        {
            // The static patches reach the feature through this field, and the most recently
            // constructed instance is the one they use.
            _instance = this;
        }

        private static bool IsSnow(TerrainLayer layer)
        {
            return layer == TerrainLayer.PermafrostSnow
                   || layer == TerrainLayer.Snow_1
                   || layer == TerrainLayer.Snow_2
                   || layer == TerrainLayer.Snow_3;
        }

        private void Configure(PoolableParticleSystem effect)
        {
            if (EffectGuard.Broken) { return; }
            try
            {
                if (effect == null) { return; }
                bool on = _active && _step;
                int key = effect.GetInstanceID();
                // Every play raises the effect's generation, with a missing key starting at 0. An
                // entry queued by an earlier play of the same pooled object therefore no longer
                // matches and counts as finished.
                _generations.TryGetValue(key, out int generation);
                _generations[key] = ++generation;
                ParticleSystem[] prints = GetPrints(effect);
                // The first effect seen fixes _originals before any change, so later restores use
                // the game's own values.
                if (_originals == null) { Capture(prints); }
                for (int i = 0; i < prints.Length && i < _originals.Count; i++)
                {
                    ParticleSystem p = prints[i];
                    int id = p.GetInstanceID();
                    // A child is touched when holding, or when it was held before; Remove both
                    // tests and forgets it. Prints never changed keep whatever the game set.
                    if (!(on || _changed.Remove(id))) { continue; }
                    Original original = _originals[i];
                    ParticleSystem.MainModule main = p.main;
                    ParticleSystem.ColorOverLifetimeModule fade = p.colorOverLifetime;
                    if (on)
                    {
                        main.startLifetime = _seconds;
                        main.startColor = _snowColor;
                        fade.enabled = true;
                        fade.color = HoldGradient;
                        // The child index is kept so Destroy can restore the matching original.
                        _changed[id] = new Changed { System = p, OriginalIndex = i };
                    }
                    else
                    {
                        main.startLifetime = original.Lifetime;
                        main.startColor = original.StartColor;
                        fade.enabled = original.FadeEnabled;
                        fade.color = original.Fade;
                    }
                }
                if (_changed.Count > _pruneAt) { PruneChanged(); }
                // Only held effects are queued for the cap and the fade.
                if (on) { Track(effect, key, generation); }
            }
            catch (Exception ex) { EffectGuard.Fail(ex); }
        }

        private ParticleSystem[] GetPrints(PoolableParticleSystem effect)
        {
            int key = effect.GetInstanceID();
            // Cached children are reused unless one of them has been destroyed.
            if (_printsByEffect.TryGetValue(key, out ParticleSystem[] prints) && IsCacheValid(prints))
            {
                return prints;
            }
            _children.Clear();
            // Inactive children are included. The effect's own root system is removed, so only the
            // child prints are changed.
            effect.GetComponentsInChildren(true, _children);
            ParticleSystem root = effect.Particles;
            _children.RemoveAll(ps => ps == root);
            prints = _children.ToArray();
            // The whole cache is emptied once it passes 2048 effects, which bounds its size.
            if (_printsByEffect.Count > 2048) { _printsByEffect.Clear(); }
            _printsByEffect[key] = prints;
            return prints;
        }

        private static bool IsCacheValid(ParticleSystem[] prints)
        {
            foreach (ParticleSystem child in prints)
            {
                if (child == null) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Remember the prints as they first arrived, before any change.
        /// </summary>
        private void Capture(ParticleSystem[] prints)
        {
            _originals = new List<Original>();
            foreach (ParticleSystem child in prints)
            {
                ParticleSystem.MainModule main = child.main;
                ParticleSystem.ColorOverLifetimeModule fade = child.colorOverLifetime;
                _originals.Add(new Original
                {
                    Lifetime = ParticleValues.Copy(main.startLifetime),
                    StartColor = ParticleValues.Copy(main.startColor),
                    FadeEnabled = fade.enabled,
                    Fade = ParticleValues.Copy(fade.color)
                });
            }
        }

        private void Track(PoolableParticleSystem effect, int id, int generation)
        {
            _live.Enqueue(new Entry { Effect = effect, Id = id, Generation = generation });
            if (!_loggedFirst)
            {
                _loggedFirst = true;
                Plugin.LogChange("hole:footprints", string.Format(
                    "Footprints: snow prints on this hole last {0:0} s (up to {1}).", _seconds, Settings.FootprintMax.Value));
            }
        }

        private void Update(float contrast, float seconds, int max)
        {
            if (contrast <= 0f) { Restore(); return; }
            _hooked = true;
            _active = true;
            // A lifetime below 1 s is raised to 1 s.
            _seconds = Mathf.Max(1f, seconds);

            // From a dark brown at no contrast to the snow shade at full contrast.
            float k = Mathf.Clamp01(contrast);
            _snowColor = Color.Lerp(new Color(0.15f, 0.07f, 0.03f), SnowShade, k);
            // For example, contrast 0.5 gives a colour halfway between the brown and the snow
            // shade, with alpha 0.3 + 0.135 = 0.435. The colour stops changing at contrast 1,
            // while alpha keeps rising to its 0.85 cap near 2.04.
            _snowColor.a = Mathf.Clamp(0.3f + 0.27f * contrast, 0f, 0.85f);

            // A cap below 1 counts as 1.
            int limit = Mathf.Max(1, max);
            // Finished entries at the front are dropped cheaply on every call; the full pass below
            // runs only when over the cap.
            while (_live.Count > 0 && Finished(_live.Peek())) { _live.Dequeue(); }
            if (_live.Count > limit)
            {
                // Drop finished entries from anywhere in the queue before fading the oldest.
                int held = _live.Count;
                // A single rotation through the queue keeps the survivors in their original order.
                for (int i = 0; i < held; i++)
                {
                    Entry e = _live.Dequeue();
                    if (!Finished(e)) { _live.Enqueue(e); }
                }
                while (_live.Count > limit)
                {
                    Entry gone = _live.Dequeue();
                    // The trimmed print is no longer tracked; it fades out over TrimFadeSeconds.
                    FadeOut(gone.Effect, TrimFadeSeconds);
                    if (!_loggedCap)
                    {
                        _loggedCap = true;
                        Plugin.Log.LogInfo(string.Format("Footprints: {0} snow prints reached; the oldest fade out.", max));
                    }
                }
            }

            // Generations are cleared only when nothing is tracked, because a live entry that lost
            // its generation would read as finished.
            if (_live.Count == 0 && _generations.Count > 2048) { _generations.Clear(); }
        }

        // Forgets changed prints that no longer exist, and lets the table grow before the next pass.
        private void PruneChanged()
        {
            _gone.Clear();
            foreach (KeyValuePair<int, Changed> pair in _changed)
            {
                if (pair.Value.System == null) { _gone.Add(pair.Key); }
            }
            foreach (int id in _gone)
            {
                _changed.Remove(id);
            }
            _gone.Clear();
            // For example, if 1500 entries survive, the next prune waits until there are more than
            // 3000.
            _pruneAt = Mathf.Max(PruneFloor, _changed.Count * 2);
        }

        private bool Finished(Entry e)
        {
            // An entry is finished when its effect is destroyed, has been played again since it
            // was queued, is inactive, or has no living particles left.
            if (e.Effect == null) { return true; }
            if (!_generations.TryGetValue(e.Id, out int generation) || generation != e.Generation) { return true; }
            if (!e.Effect.gameObject.activeInHierarchy) { return true; }
            return !e.Effect.Particles.IsAlive(true);
        }

        /// <summary>Shortens every particle's remaining life so the print fades out within the given seconds.</summary>
        private void FadeOut(PoolableParticleSystem effect, float seconds)
        {
            ParticleSystem[] prints = GetPrints(effect);
            // The lifetime is chosen so the gradient's fade spans exactly the given seconds: 1 s /
            // 0.2 = 5 s, whose last 20% is 1 s.
            float lifetime = seconds / (1f - Hold);
            foreach (ParticleSystem child in prints)
            {
                if (_buffer.Length < child.particleCount)
                {
                    _buffer = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(child.particleCount)];
                }
                ParticleSystem.Particle[] particles = _buffer;
                int alive = child.GetParticles(particles);
                for (int i = 0; i < alive; i++)
                {
                    ParticleSystem.Particle p = particles[i];
                    if (p.startLifetime <= 0f) { continue; }
                    // The knee is the share of the fade still to run. A particle in its hold gets
                    // 1 and the full seconds. One with 8% of its life left gets 0.4, so its alpha
                    // carries on from 0.4 without a jump.
                    float knee = Mathf.Min(1f, p.remainingLifetime / p.startLifetime / (1f - Hold));
                    // Particles that would vanish sooner anyway are left alone.
                    if (p.remainingLifetime <= seconds * knee) { continue; }
                    p.startLifetime = lifetime;
                    p.remainingLifetime = seconds * knee;
                    particles[i] = p;
                }
                // The edited copies only reach the system through SetParticles.
                child.SetParticles(particles, alive);
            }
        }

        /// <summary>
        /// A new hole or biome drops all tracking.
        /// </summary>
        public void OnBiomeChanged() { Clear(); }
        public void OnHoleChanged() { Clear(); }

        /// <summary>
        /// Stops the tracked prints and forgets them.
        /// </summary>
        internal void Clear()
        {
            // Stopping, not destroying: the effects still belong to the game's pool.
            foreach (Entry e in _live)
            {
                if (!Finished(e)) { e.Effect.Stop(); }
            }
            _live.Clear();
            // Generations and changed prints are kept, so later plays and Destroy still find them.
            _printsByEffect.Clear();
            _loggedFirst = false;
            _loggedCap = false;
        }

        public void Restore()
        {
            // When already inactive with nothing tracked there is nothing to do, so repeated calls
            // outside a hole stay cheap.
            if (!_active && _live.Count == 0 && _printsByEffect.Count == 0) { return; }
            _active = false;
            foreach (Entry e in _live)
            {
                // Live prints fade over TrimFadeSeconds instead of vanishing at once.
                if (!Finished(e)) { FadeOut(e.Effect, TrimFadeSeconds); }
            }
            _live.Clear();
            _printsByEffect.Clear();
        }

        internal void Destroy()
        {
            // Everything changed goes back to the values it was found with.
            Restore();
            if (_originals != null)
            {
                foreach (Changed changed in _changed.Values)
                {
                    ParticleSystem p = changed.System;
                    // Systems destroyed since they were changed, and indices outside the captured
                    // list, are skipped.
                    if (p == null || changed.OriginalIndex < 0 || changed.OriginalIndex >= _originals.Count) { continue; }
                    Original original = _originals[changed.OriginalIndex];
                    ParticleSystem.MainModule main = p.main;
                    ParticleSystem.ColorOverLifetimeModule fade = p.colorOverLifetime;
                    main.startLifetime = original.Lifetime;
                    main.startColor = original.StartColor;
                    fade.enabled = original.FadeEnabled;
                    fade.color = original.Fade;
                }
            }
            _changed.Clear();
            _generations.Clear();
            // With _hooked false and no instance, both patches leave the game's effects alone.
            _hooked = false;
            _instance = null;
        }

        /// <summary>
        /// A queue entry holds the effect, its id and the generation it had when queued, which
        /// Finished compares.
        /// </summary>
        private struct Entry
        {
            internal PoolableParticleSystem Effect;
            internal int Id;
            internal int Generation;
        }

        /// <summary>
        /// Notes whether the footstep being shown is on snow and belongs to a player the viewer can see.
        /// </summary>
        [HarmonyPatch(typeof(PlayerMovementVfx), "ShowFootprint")]
        internal static class StepPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Footsteps hook");

            /// <summary>
            /// The game's playerVfx field is injected by Harmony's triple-underscore convention.
            /// The flag is reset first, so an early return or a failure never leaves an earlier
            /// step's value set.
            /// </summary>
            internal static void Prefix(PlayerVfx ___playerVfx)
            {
                Footprints instance = _instance;
                if (instance == null) { return; }
                instance._step = false;
                if (!instance._active || Guard.Broken) { return; }
                try
                {
                    PlayerInfo player = ___playerVfx != null ? ___playerVfx.PlayerInfo : null;
                    if (player == null || player.Movement == null) { return; }
                    PlayerInfo local = GameManager.LocalPlayerInfo;
                    if (local == null) { return; }
                    // Only the viewer's own prints, or those of players the viewer can detect.
                    if (local != player && !local.CanDetectSmokeBombInvisiblePlayer(player)) { return; }
                    // Snow is judged by the ground layer that the player's movement reports as
                    // dominant.
                    instance._step = IsSnow(player.Movement.GroundTerrainDominantGlobalLayer);
                }
                catch (Exception ex)
                {
                    instance._step = false;
                    Guard.Fail(ex);
                }
            }

            /// <summary>
            /// Clears the flag once the step has been shown; any exception is passed on unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                // A Harmony finalizer runs even when the original throws, so a stale flag can
                // never mark a later effect.
                if (_instance != null) { _instance._step = false; }
                return __exception;
            }
        }

        /// <summary>
        /// Adds the configuring callback to footprint effects as the game plays them.
        /// </summary>
        [HarmonyPatch(typeof(VfxManager), "PlayPooledVfxLocalOnlyInternal", typeof(VfxType), typeof(Vector3), typeof(Quaternion), typeof(Vector3), typeof(Transform), typeof(bool), typeof(float), typeof(Action<PoolableParticleSystem>))]
        internal static class EffectPatch
        {
            /// <summary>
            /// The lookup goes through _instance at call time, so a callback still attached to an
            /// effect does nothing after Destroy.
            /// </summary>
            private static readonly Action<PoolableParticleSystem> Callback = effect =>
            {
                _instance?.Configure(effect);
            };

            // Added after the caller's own callback.
            private static void Prefix(VfxType vfxType, ref Action<PoolableParticleSystem> additionalVfxCallback)
            {
                if (_instance == null || !_instance._hooked) { return; }
                // Only the local footprint effect type is changed.
                if (vfxType != VfxType.Player5004_FootprintLocal) { return; }
                // Delegate.Combine invokes the callbacks in order, so the caller's setup runs
                // first and Configure's lifetime and colour are not overwritten.
                additionalVfxCallback = additionalVfxCallback == null
                    ? Callback
                    : (Action<PoolableParticleSystem>)Delegate.Combine(additionalVfxCallback, Callback);
            }
        }

        /// <summary>
        /// Each entry pairs a changed system with the index into _originals it is restored from.
        /// </summary>
        private struct Changed
        {
            internal ParticleSystem System;
            internal int OriginalIndex;
        }

        /// <summary>As captured, for putting back when the effect is no longer changed.</summary>
        private struct Original
        {
            internal ParticleSystem.MinMaxCurve Lifetime;
            internal ParticleSystem.MinMaxGradient StartColor;
            internal bool FadeEnabled;
            internal ParticleSystem.MinMaxGradient Fade;
        }
    }
}
