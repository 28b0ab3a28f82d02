using System;
using System.Collections.Generic;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Events;

namespace LightGreen.Systems;

/// <summary>
/// Footprints on the snow stay longer and take a cool snow shade. A prefix on the game's footprint step
/// notes whether a visible player stepped on snow; a prefix on the game's pooled effect playback adds a
/// callback to every footprint effect. That callback gives snow prints their long life, shade and late
/// fade, and hands prints changed before their own settings back. Once more snow prints are on screen
/// than the setting allows, the oldest fade out. Everything is off outside a hole.
/// </summary>
internal sealed class Footprints : IFeature, IMapAware
{
    // The share of a snow print's life it stays at full strength before fading.
    private const float Hold = 0.8f;

    private const float TrimFadeSeconds = 1f;
    private const int PruneFloor = 1024;

    /// <summary>
    /// Set by the constructor; the static patches and the shared callback reach the feature through
    /// it and do nothing while it is null.
    /// </summary>
    private static Footprints? _instance;

    // The cool shade of a snow print at full setting.
    private static readonly Color SnowShade = new(0.36f, 0.43f, 0.56f);

    // What a snow print keeps over its life: full strength until Hold, then fading to nothing.
    private static readonly Gradient HoldGradient = MakeHoldGradient();

    // One shared callback, so it can be added to the game's callback list.
    private static readonly Action<PoolableParticleSystem> Callback = effect =>
    {
        _instance?.Configure(effect);
    };

    private static readonly PatchGuard EffectGuard = new("Footprint effects hook");

    /// <summary>Notes whether the footprint about to be shown is a visible player's step on snow.</summary>
    [HarmonyPatch(typeof(PlayerMovementVfx), "ShowFootprint")]
    internal static class StepPatch
    {
        // Stops the hook for good after a failure, so it is reported once.
        private static readonly PatchGuard Guard = new("Footsteps hook");

        private static void Prefix(PlayerVfx ___playerVfx)
        {
            var instance = _instance;
            if (instance is null) return;

            // Cleared before any early return, so a snow flag from an earlier step never carries
            // over to this print.
            instance._step = false;
            if (!instance._active || Guard.Broken) return;

            try
            {
                var player = ___playerVfx != null ? ___playerVfx.PlayerInfo : null;
                if (player == null || player.Movement == null) return;

                // A player the local one cannot see leaves no print to change.
                var local = GameManager.LocalPlayerInfo;
                if (local != null && local != player && !local.CanDetectSmokeBombInvisiblePlayer(player))
                    return;

                instance._step = IsSnow(player.Movement.GroundTerrainDominantGlobalLayer);
            }
            catch (Exception e)
            {
                instance._step = false;
                Guard.Fail(e);
            }
        }

        /// <summary>
        /// Runs after ShowFootprint, whose effect playback reads the flag. Clearing it here keeps
        /// the flag to this one step. The game's own exception, if any, is passed on unchanged.
        /// </summary>
        private static Exception? Finalizer(Exception? __exception)
        {
            if (_instance is not null) _instance._step = false;
            return __exception;
        }
    }

    /// <summary>Adds the callback to every footprint effect the game plays.</summary>
    [HarmonyPatch(typeof(VfxManager), "PlayPooledVfxLocalOnlyInternal",
        typeof(VfxType), typeof(Vector3), typeof(Quaternion), typeof(Vector3),
        typeof(Transform), typeof(bool), typeof(float), typeof(Action<PoolableParticleSystem>))]
    internal static class EffectPatch
    {
        private static void Prefix(VfxType vfxType, ref Action<PoolableParticleSystem>? additionalVfxCallback)
        {
            // _hooked is never cleared once set, so after Restore the callback still reaches
            // pooled prints that were changed before and hands them their own settings back.
            if (_instance is null || !_instance._hooked || vfxType != VfxType.Footprint) return;

            // Combine keeps the game's callback and puts this one after it.
            additionalVfxCallback = additionalVfxCallback is null
                ? Callback
                : (Action<PoolableParticleSystem>)Delegate.Combine(additionalVfxCallback, Callback);
        }
    }

    public string Name => "Footprints";

    public void OnBiomeChanged() { }

    public void OnHoleChanged() => Clear();

    /// <summary>Only on a hole, with the current settings.</summary>
    public void Apply()
    {
        if (!GameEvents.InHole)
        {
            Restore();
            return;
        }

        Update(Settings.Footprints.Value, Settings.FootprintSeconds.Value, Settings.FootprintMax.Value);
    }

    private float _seconds = 45f;            // how long a snow print keeps, once made
    private Color _snowColor = SnowShade;    // how it looks on the snow
    private readonly Dictionary<int, ParticleSystem> _changed = new();   // prints we decorated, with their id
    private readonly List<int> _gone = new();                            // scratch for pruning the above

    // A pooled spot is reused; a generation counted each time it plays lets a tracked print tell
    // whether the spot still shows the print it was queued for.
    private readonly Dictionary<int, int> _generations = new();
    private readonly Queue<Entry> _live = new();             // snow prints on screen, oldest first
    private int _pruneAt = PruneFloor;

    private ParticleSystem.Particle[] _buffer = new ParticleSystem.Particle[8];
    private readonly List<ParticleSystem> _children = new();
    private List<Original>? _originals;

    private bool _hooked;        // the effect prefix adds the callback; read on every footprint effect
    private bool _active;        // snow prints are being changed
    private bool _step;          // the footprint being shown is a step on snow
    private bool _loggedFirst;
    private bool _loggedCap;

    internal Footprints() => _instance = this;

    private struct Original
    {
        internal ParticleSystem.MinMaxCurve Lifetime;
        internal ParticleSystem.MinMaxGradient StartColor;
        internal bool FadeEnabled;
        internal ParticleSystem.MinMaxGradient Fade;
    }

    private struct Entry
    {
        internal PoolableParticleSystem Effect;
        internal int Id;
        internal int Generation;
    }

    private static bool IsSnow(TerrainLayer layer) =>
        layer is TerrainLayer.ExVillageSnow or TerrainLayer.ExMountainSnow
              or TerrainLayer.PlaygroundSnow or TerrainLayer.MountainSnow;

    private static Gradient MakeHoldGradient()
    {
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, Hold), new GradientAlphaKey(0f, 1f) });
        return gradient;
    }

    /// <summary>
    /// Runs as a footprint effect plays: snow prints get the long life and snow shade, prints changed
    /// before get their own settings back.
    /// </summary>
    private void Configure(PoolableParticleSystem effect)
    {
        if (EffectGuard.Broken) return;
        try
        {
            if (effect == null) return;

            bool snow = _active && _step;
            int id = effect.GetInstanceID();
            // A spot not yet seen reads 0, so its first play is generation 1.
            _generations.TryGetValue(id, out int generation);
            _generations[id] = ++generation;

            GetPrints(effect);

            // The game's own settings, taken from the first print seen.
            if (_originals is null) Capture();
            // Min keeps the index within both lists if an effect has a different number of prints
            // than the one captured.
            int count = Mathf.Min(_children.Count, _originals!.Count);
            for (int i = 0; i < count; i++)
            {
                var ps = _children[i];
                int instanceId = ps.GetInstanceID();
                // Remove both tests the id and forgets it, so a print that was never changed is
                // left exactly as the game set it.
                if (!snow && !_changed.Remove(instanceId)) continue;

                var o = _originals[i];
                var main = ps.main;
                var fade = ps.colorOverLifetime;
                if (snow)
                {
                    main.startLifetime = _seconds;
                    main.startColor = _snowColor;
                    fade.enabled = true;
                    fade.color = HoldGradient;
                    _changed[instanceId] = ps;
                }
                else
                {
                    main.startLifetime = o.Lifetime;
                    main.startColor = o.StartColor;
                    fade.enabled = o.FadeEnabled;
                    fade.color = o.Fade;
                }
            }

            // The threshold doubles with what survives pruning, with 1024 as the floor. For
            // example, 1500 left after a prune means the next prune happens at 3000.
            if (_changed.Count > _pruneAt) PruneChanged();
            if (snow) Track(effect, id, generation);
        }
        catch (Exception e)
        {
            EffectGuard.Fail(e);
        }
    }

    /// <summary>The particle systems under the effect, without its root.</summary>
    private void GetPrints(PoolableParticleSystem effect)
    {
        _children.Clear();
        effect.GetComponentsInChildren(true, _children);
        var root = effect.Particles;
        // The root is removed, so child i pairs with the captured settings at the same position.
        _children.RemoveAll(ps => ps == root);
    }

    private void Capture()
    {
        _originals = new List<Original>(_children.Count);
        foreach (var ps in _children)
        {
            var main = ps.main;
            var fade = ps.colorOverLifetime;
            _originals.Add(new Original
            {
                Lifetime = LightGreen.Core.ParticleValues.Copy(main.startLifetime),
                StartColor = LightGreen.Core.ParticleValues.Copy(main.startColor),
                FadeEnabled = fade.enabled,
                Fade = LightGreen.Core.ParticleValues.Copy(fade.color),
            });
        }
    }

    /// <summary>Queues the snow print just made, so the oldest can be faded once there are too many.</summary>
    private void Track(PoolableParticleSystem effect, int id, int generation)
    {
        _live.Enqueue(new Entry { Effect = effect, Id = id, Generation = generation });

        if (!_loggedFirst)
        {
            _loggedFirst = true;
            Plugin.LogChange("hole:footprints",
                $"Footprints: snow prints on this hole last {_seconds:0} s (up to {Settings.FootprintMax.Value}).");
        }
    }

    private void Update(float contrast, float seconds, int max)
    {
        if (contrast <= 0f) { Restore(); return; }

        _hooked = true;
        _active = true;
        // Never under 1 s.
        _seconds = Mathf.Max(1f, seconds);

        // The setting drives both the shade of the prints and how opaque they are.
        float c = Mathf.Clamp01(contrast);
        // A setting of 0 gives the dark shade and a setting of 1 gives SnowShade. Alpha is taken
        // from the unclamped setting: 1 gives 0.57, and it reaches the 0.85 cap near 2.04.
        _snowColor = Color.Lerp(new Color(0.15f, 0.07f, 0.03f), SnowShade, c);
        _snowColor.a = Mathf.Clamp(0.3f + 0.27f * contrast, 0f, 0.85f);

        while (_live.Count > 0 && Finished(_live.Peek())) _live.Dequeue();

        // The limit is at least 1. With 12 queued and a limit of 10, the two oldest are removed
        // from the queue, and any that are still showing fade.
        for (int extra = _live.Count - Mathf.Max(1, max); extra > 0; extra--)
        {
            var oldest = _live.Dequeue();
            if (Finished(oldest)) continue;

            FadeOut(oldest.Effect, TrimFadeSeconds);
            if (!_loggedCap)
            {
                _loggedCap = true;
                Plugin.Log.LogInfo($"Footprints: {max} snow prints reached; the oldest fade out.");
            }
        }

        // With no print left to track, the generation counts can start over.
        if (_live.Count == 0 && _generations.Count > 2048) _generations.Clear();
    }

    private void PruneChanged()
    {
        _gone.Clear();
        foreach (var kv in _changed)
        {
            if (kv.Value == null) _gone.Add(kv.Key);
        }
        foreach (var key in _gone) _changed.Remove(key);
        _gone.Clear();
        _pruneAt = Mathf.Max(PruneFloor, _changed.Count * 2);
    }

    private bool Finished(Entry e)
    {
        if (e.Effect == null) return true;
        // A different count means the pooled spot has been played again and now shows another
        // print.
        if (!_generations.TryGetValue(e.Id, out int current) || current != e.Generation) return true;
        return !e.Effect.gameObject.activeInHierarchy || !e.Effect.Particles.IsAlive(true);
    }

    /// <summary>Lets each particle of a print fade out within <paramref name="seconds"/>.</summary>
    private void FadeOut(PoolableParticleSystem effect, float seconds)
    {
        GetPrints(effect);
        // The Hold gradient fades over the last 20% of life. With 1 s to fade, the life is 1 / 0.2
        // = 5 s, and the last 1 s of it is the fade.
        float life = seconds / (1f - Hold);
        foreach (var ps in _children)
        {
            // The buffer grows to the next power of two and is reused on later calls.
            if (_buffer.Length < ps.particleCount)
                _buffer = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(ps.particleCount)];

            var particles = _buffer;
            int n = ps.GetParticles(particles);
            for (int i = 0; i < n; i++)
            {
                var p = particles[i];
                if (p.startLifetime <= 0f) continue;

                // Share of the fade still to go, so a particle keeps its current alpha. A 45 s
                // print with 4.5 s left gives 4.5 / 45 / 0.2 = 0.5, which is 0.5 s left, halfway
                // through the fade. A print still holding gets 1, a full second of fade.
                float left = Mathf.Min(1f, p.remainingLifetime / p.startLifetime / (1f - Hold));
                // Never lengthens what a particle has left.
                if (p.remainingLifetime <= seconds * left) continue;

                p.startLifetime = life;
                p.remainingLifetime = seconds * left;
                particles[i] = p;
            }
            ps.SetParticles(particles, n);
        }
    }

    internal void Clear()
    {
        foreach (var e in _live)
        {
            // On a hole change, prints are cleared at once instead of faded.
            if (!Finished(e)) e.Effect.Stop(ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        _live.Clear();
        _loggedFirst = false;
        _loggedCap = false;
    }

    public void Restore()
    {
        // Nothing to undo, so repeated calls outside a hole return here.
        if (!_active && _live.Count == 0) return;

        _active = false;
        foreach (var e in _live)
        {
            if (!Finished(e)) FadeOut(e.Effect, TrimFadeSeconds);
        }
        _live.Clear();
    }
}
