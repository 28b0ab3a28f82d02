/*
 * Turns known pooled effects into short-lived pooled lights. A Harmony postfix on the game's play
 * method queues an entry for each effect type found in the look table, but only while the feature
 * is listening. Each frame Apply checks that a hole is active and the setting is above zero, then
 * Update moves queued entries into the active list and requests one light per entry, its level
 * rising and fading over the look's seconds. Following looks track their particle system while it
 * plays and fade out once it stops. Restore stops listening and drops every entry.
 */
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems;

/// <summary>
/// The game plays its pooled effects through one method, and this turns the known ones
/// (fire, lasers, ice) into requested lights that fade with the effect they announce.
/// </summary>
internal sealed class EffectLights : IFeature
{
    public string Name => "Effect lights";

    private readonly LightPool _pool;
    /// <summary>
    /// Set by Update and cleared by Restore, so the patch queues nothing outside a hole or while
    /// the setting is zero or below.
    /// </summary>
    private bool _listening;
    /// <summary>
    /// Static because the Harmony postfix is static and needs a way back to the feature; the
    /// constructor sets it.
    /// </summary>
    private static EffectLights _instance;

    private sealed class Active
    {
        internal EffectLook Look;
        internal Vector3 Position;
        internal Transform Follow;
        internal PoolableParticleSystem Effect;
        /// <summary>
        /// When the light begins, in Time.time, with the effect's delay already added.
        /// </summary>
        internal float Start;
        /// <summary>
        /// -1 means the followed effect has not yet been seen stopped; otherwise the time it was
        /// first seen stopped.
        /// </summary>
        internal float Stopped = -1f;
    }

    private static readonly Color Fire = new Color(1.0f, 0.58f, 0.28f);
    private static readonly Color Flash = new Color(1.0f, 0.82f, 0.55f);
    private static readonly Color Laser = new Color(0.62f, 0.8f, 1.0f);
    private static readonly Color Ice = new Color(0.55f, 0.85f, 1.0f);

    private sealed class EffectLook
    {
        internal Color Color;
        internal float Intensity;   // at the flash level
        internal float Range;
        internal float Seconds;     // the life of the look
        internal bool Shadows;
        internal bool Follows;      // true for the long-lived emitters
        internal float Priority;    // against the budget
    }

    /// <summary>
    /// Effect types missing from this table get no light at all. Followers carry priority 1, brief
    /// flashes 2, and the fire bursts and laser tell 3, which also cast shadows.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<VfxType, EffectLook> Looks = new()
    {
        [VfxType.FireGroundBurst] = new EffectLook { Color = Fire, Intensity = 14f, Range = 14f, Seconds = 0.45f, Shadows = true, Priority = 3f },
        [VfxType.FireGroundBurstStrong] = new EffectLook { Color = Fire, Intensity = 14f, Range = 15f, Seconds = 0.45f, Shadows = true, Priority = 3f },
        [VfxType.LaserShotTell] = new EffectLook { Color = Laser, Intensity = 18f, Range = 20f, Seconds = 0.7f, Shadows = true, Priority = 3f },
        [VfxType.LaserBlast] = new EffectLook { Color = Flash, Intensity = 6f, Range = 6f, Seconds = 0.12f, Priority = 2f },
        [VfxType.LaserBlastHit] = new EffectLook { Color = Flash, Intensity = 5f, Range = 6f, Seconds = 0.15f, Priority = 2f },
        [VfxType.Electricity] = new EffectLook { Color = Flash, Intensity = 6f, Range = 5f, Seconds = 0.08f, Priority = 2f },
        [VfxType.ColdFog] = new EffectLook { Color = Flash, Intensity = 5f, Range = 4f, Seconds = 0.08f, Priority = 2f },
        [VfxType.IceBurst] = new EffectLook { Color = Ice, Intensity = 4f, Range = 4f, Seconds = 0.12f, Priority = 2f },
        [VfxType.IcyTail] = new EffectLook { Color = Ice, Intensity = 8f, Range = 8f, Seconds = 0.35f, Priority = 2f },
        [VfxType.BulletShot] = new EffectLook { Color = Laser, Intensity = 8f, Range = 8f, Seconds = 0.15f, Priority = 2f },
        [VfxType.FireEmbers] = new EffectLook { Color = Fire, Intensity = 4f, Range = 6f, Seconds = 0.25f, Follows = true, Priority = 1f },
        [VfxType.IcyBurstParticles] = new EffectLook { Color = Ice, Intensity = 2.5f, Range = 4f, Seconds = 0.25f, Follows = true, Priority = 1f },
        [VfxType.IcyBurstIceRegenParticles] = new EffectLook { Color = Ice, Intensity = 2.5f, Range = 4f, Seconds = 0.25f, Follows = true, Priority = 1f },
    };

    /// <summary>
    /// Entries added by the patch wait here until the next Update appends them to the active list.
    /// </summary>
    private readonly System.Collections.Generic.List<Active> _incoming = new();
    private readonly System.Collections.Generic.List<Active> _active = new();

    internal EffectLights(LightPool pool)
    {
        _pool = pool;
        _instance = this;
    }

    /// <summary>
    /// Every pooled effect the game plays goes through this method, which returns the
    /// particle system it played.
    /// </summary>
    [HarmonyPatch(typeof(VfxManager), "PlayPooledVfxLocalOnlyInternal",
        typeof(VfxType), typeof(Vector3), typeof(Quaternion), typeof(Vector3), typeof(Transform),
        typeof(bool), typeof(float), typeof(System.Action<PoolableParticleSystem>))]
    internal static class PlayedPatch
    {
        private static readonly PatchGuard Guard = new("Effect lights hook");

        /// <summary>
        /// Harmony binds these by parameter name; __result is the particle system the game played,
        /// and a negative delay is treated as zero.
        /// </summary>
        private static void Postfix(VfxType vfxType, float delay, PoolableParticleSystem __result)
        {
            // Once the guard has recorded a failure, the hook does nothing more.
            if (Guard.Broken)
            {
                return;
            }
            try
            {
                var instance = _instance;
                if (instance == null || !instance._listening || __result == null || !Looks.TryGetValue(vfxType, out var look))
                {
                    return;
                }
                // Only following looks keep the transform and effect; the rest keep only the
                // position the effect was spawned at.
                instance._incoming.Add(new Active
                {
                    Look = look,
                    Position = __result.transform.position,
                    Follow = look.Follows ? __result.transform : null,
                    Effect = look.Follows ? __result : null,
                    Start = Time.time + Mathf.Max(0f, delay),
                });
            }
            catch (System.Exception e)
            {
                Guard.Fail(e);
            }
        }
    }

    public void Apply()
    {
        float strength = Settings.EffectLights.Value;
        if (!GameEvents.InHole || strength <= 0f)
        {
            Restore();
            return;
        }
        Update(_pool, strength);
    }

    private void Update(LightPool pool, float strength)
    {
        // Listening begins with the first Update inside a hole, so effects played before that
        // never get a light.
        _listening = true;
        _active.AddRange(_incoming);
        _incoming.Clear();
        if (_active.Count == 0)
        {
            return;
        }
        // With the game's flashes off, flashes last longer and rise more softly.
        bool suppressed = GameFlashes.ExplosionFlashesOff;
        float now = Time.time;
        // Walks backwards so that RemoveAt(i) does not skip the entry after a removed one.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var e = _active[i];
            // An entry whose delay has not yet passed stays in the list without a light.
            if (now < e.Start)
            {
                continue;
            }
            Vector3 at = e.Position;
            float level;
            if (e.Look.Follows)
            {
                bool playing = e.Effect != null && e.Effect.isActiveAndEnabled && e.Effect.IsPlaying;
                if (playing && e.Follow != null)
                {
                    at = e.Position = e.Follow.position;
                }
                if (!playing && e.Stopped < 0f)
                {
                    e.Stopped = now;
                }
                // Rises over 0.05 s, so 0.025 s after the start the level is 0.5. After a stop it
                // scales down linearly: with Seconds 0.25, 0.1 s after the stop it is multiplied
                // by 0.6.
                level = Mathf.Clamp01((now - e.Start) / 0.05f);
                if (e.Stopped >= 0f)
                {
                    level *= 1f - (now - e.Stopped) / e.Look.Seconds;
                }
                // A finished fade ends the entry; the rise from zero does not. Fifteen seconds at
                // most: should a stop ever go undetected, the follower cannot light the street forever.
                if ((e.Stopped >= 0f && level <= 0f) || now - e.Start > 15f)
                {
                    _active.RemoveAt(i);
                    continue;
                }
            }
            else
            {
                float age = now - e.Start;
                // With flashes suppressed, lives stretch by half: a 0.12 s laser blast lasts 0.18
                // s.
                float seconds = suppressed ? e.Look.Seconds * 1.5f : e.Look.Seconds;
                if (age >= seconds)
                {
                    _active.RemoveAt(i);
                    continue;
                }
                // The fade is squared below. For example, unsuppressed, 0.03 s into a 0.45 s fire
                // burst: rise 1, fade 0.933, level about 0.87, giving intensity about 12.2 at
                // strength 1. Suppressed, the peak is halved and the rise is smoothed over 0.1 s.
                float fade = 1f - age / seconds;
                level = suppressed
                    ? 0.5f * Mathf.SmoothStep(0f, 1f, age / 0.1f) * fade * fade
                    : Mathf.Clamp01(age / 0.03f) * fade * fade;
            }
            // The light sits half a unit above the effect's position.
            pool.Request(new LightRequest
            {
                Position = at + Vector3.up * 0.5f,
                Color = e.Look.Color,
                Intensity = e.Look.Intensity * strength * level,
                Range = e.Look.Range,
                Shadows = e.Look.Shadows,
                Priority = e.Look.Priority,
            });
        }
    }

    public void Restore()
    {
        // The patch stops queuing at once, and entries in both lists are dropped rather than
        // faded.
        _listening = false;
        _incoming.Clear();
        _active.Clear();
    }
}
