/*
 * Turns storm strikes into short-lived requests on the shared light pool. A Harmony postfix on the
 * game's strike effect builds a Strike with its ground and cloud points and random beat timings,
 * and queues it in _incoming. Apply drains that queue into _active and, for each live strike,
 * sends two requests sized by the current flicker or gentle level. Strikes drop out once their
 * window ends. Restore empties both lists and stops the patch from queueing until Apply runs again
 * inside a hole with a positive strength.
 */
using System.Collections.Generic;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    /// <summary>
    /// Storm flashes lighting the holes. Each bolt throws down a short blue-white flicker at the
    /// ground impact and a wide light just under the cloud. A bolt flickers two or three times,
    /// each beat a fast decaying fall; in VR or with flashes turned off it instead rises and fades
    /// once, gently.
    /// Game call this catches: ThunderstormLightningStrike.PlayLightningStrikeEffectsInternal. The
    /// strike's transform sits at the ground impact; its Thunderstorm network owner gives the cloud
    /// height.
    /// </summary>
    internal sealed class LightningLights : IFeature
    {
        /// <summary>
        /// Receives two requests per live strike each Apply, where they are ranked against every
        /// other feature's lights.
        /// </summary>
        private readonly LightPool _pool;

        private const float StrikeIntensity = 24f;
        private const float StrikeRange = 18f;
        private const float SkyIntensity = 250f;
        private const float SkyRange = 120f;
        private const float FallbackCloudHeight = 15f;
        /// <summary>How long a bolt keeps flickering once it has flashed.</summary>
        private const float FlickerSeconds = 0.5f;
        /// <summary>
        /// Time constant of each beat's exponential fall: 0.04 s after a beat its share is e^-1,
        /// about 0.37 of its level, and after 0.12 s about 0.05.
        /// </summary>
        private const float PulseDecay = 0.04f;
        /// <summary>Rise time into the first beat.</summary>
        private const float GentleRise = 0.1f;
        /// <summary>Lifetime of a gentle strike: a quiet flash and one fading beat.</summary>
        private const float GentleSeconds = 0.55f;
        /// <summary>Gentle strikes ride at this fraction of the configured strength.</summary>
        private const float GentlePeak = 0.5f;

        /// <summary>
        /// Set by Update and cleared by Restore; the patch drops strikes while it is false, so
        /// nothing queues outside a hole or with the setting at zero.
        /// </summary>
        private bool _listening;
        /// <summary>
        /// Static because the Harmony postfix is static and has no other way to reach the feature;
        /// it points at the last constructed instance.
        /// </summary>
        private static LightningLights _instance;

        /// <summary>Strikes detected since the last update.</summary>
        private readonly List<Strike> _incoming = new List<Strike>();

        /// <summary>Strikes still lighting the hole.</summary>
        private readonly List<Strike> _active = new List<Strike>();

        internal LightningLights(LightPool pool)
        {
            _pool = pool;
            _instance = this;
        }

        public string Name => "Lightning";

        public void Apply()
        {
            float strength = Settings.Lightning.Value;
            if (!GameEvents.InHole || strength <= 0f)
            {
                Restore();
                return;
            }
            Update(_pool, strength, Vr.IsRunning);
        }

        /// <summary>
        /// A new strike with two or three beats: the first at full level, the rest a little later
        /// and dimmer.
        /// </summary>
        private static Strike NewStrike(Vector3 ground, Vector3 cloud)
        {
            // Each later beat comes 0.07 to 0.14 s after the one before, so even a third beat
            // starts by 0.28 s, inside the 0.5 s flicker window.
            int pulseCount = LocalRandom.Value < 0.5f ? 2 : 3;
            var times = new float[pulseCount];
            var levels = new float[pulseCount];
            times[0] = 0f;
            levels[0] = 1f;
            for (int i = 1; i < pulseCount; i++)
            {
                times[i] = times[i - 1] +
                           LocalRandom.Range(0.07f, 0.14f);
                levels[i] = LocalRandom.Range(0.45f, 0.8f);
            }
            return new Strike
            {
                Ground = ground,
                Cloud = cloud,
                Start = Time.time,
                PulseTimes = times,
                PulseLevels = levels
            };
        }

        private void Update(LightPool pool, float strength, bool vrRunning)
        {
            _listening = true;

            // Strikes are handed over here so the patch only ever appends to _incoming and never
            // touches the list being iterated below.
            _active.AddRange(_incoming);
            _incoming.Clear();

            if (_active.Count == 0) return;

            // VR both halves the strength and forces the gentle curve, whose peak is itself 0.5:
            // at strength 1 the ground light tops out at 24 × 0.5 × 0.5 = 6.
            bool gentle = vrRunning || GameFlashes.ExplosionFlashesOff;
            if (vrRunning) strength *= 0.5f;
            float now = Time.time;
            // Walks backwards so RemoveAt does not shift strikes that have not been visited yet.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Strike s = _active[i];
                float age = now - s.Start;
                float mix = gentle ? GentleLevel(age) : FlickerLevel(s, age);
                // Expiry is tested against the window of the curve in use, so a strike can outlive
                // its flicker if flashes are switched off mid-bolt.
                if (age >= (gentle ? GentleSeconds : FlickerSeconds))
                    _active.RemoveAt(i);
                else if (mix > 1e-3f)
                {
                    // The ground light sits one unit above the impact point, and the cloud light
                    // two units below the cloud.
                    pool.Request(new LightRequest
                    {
                        Position = s.Ground + Vector3.up,
                        Color = Bolt,
                        Intensity = StrikeIntensity * strength * mix,
                        Range = StrikeRange,
                        Shadows = true,
                        Priority = 3.5f
                    });
                    pool.Request(new LightRequest
                    {
                        Position = s.Cloud - Vector3.up * 2f,
                        Color = Sky,
                        Intensity = SkyIntensity * strength * mix,
                        Range = SkyRange,
                        Shadows = false,
                        Priority = 3.2f
                    });
                }
            }
        }

        private static float FlickerLevel(Strike s, float age)
        {
            // Overlapping beats take the maximum, not the sum, so the level never exceeds the
            // first beat's 1. The end fade scales by (0.5 − age) / 0.1, so at age 0.45 the level
            // is halved and at 0.5 it is zero.
            float mix = 0f;
            for (int p = 0; p < s.PulseTimes.Length; p++)
            {
                float since = age - s.PulseTimes[p];
                if (since >= 0f)
                    mix = Mathf.Max(mix, s.PulseLevels[p] * Mathf.Exp(-since / PulseDecay));
            }
            // No hard cut at the end: the burst fades out over the last moments of the window.
            return mix * Mathf.Clamp01(
                (FlickerSeconds - age) / GentleRise);
        }

        private static float GentleLevel(float age)
        {
            if (age < GentleRise)
                return GentlePeak *
                       Mathf.SmoothStep(0f, 1f, age / GentleRise);
            // The tail falls quadratically over the 0.45 s after the rise: at age 0.325 the tail
            // is 0.5, giving 0.5 × 0.25 = 0.125. During the rise, age 0.05 gives SmoothStep 0.5
            // and a level of 0.25.
            float tail = Mathf.Clamp01(1f - (age - GentleRise) / (GentleSeconds - GentleRise));
            return GentlePeak * tail * tail;
        }

        public void Restore()
        {
            // Clearing _listening first means a strike firing after this point is ignored instead
            // of piling up until the next hole.
            _listening = false;
            _incoming.Clear();
            _active.Clear();
        }

        /// <summary>The bolt's own light, blue-white.</summary>
        private static readonly Color Bolt = new Color(0.78f, 0.86f, 1f);

        /// <summary>Light from the cloud end of the bolt.</summary>
        private static readonly Color Sky = new Color(0.72f, 0.8f, 1f);

        /// <summary>One detected strike, flickering from its start time.</summary>
        private sealed class Strike
        {
            internal Vector3 Ground;
            internal Vector3 Cloud;
            internal float Start;
            internal float[] PulseTimes;
            internal float[] PulseLevels;
        }

        /// <summary>Finds lightning firing.</summary>
        [HarmonyPatch(typeof(ThunderstormLightningStrike), "PlayLightningStrikeEffectsInternal")]
        internal static class StrikePatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Lightning lights hook");

            static void Postfix(ThunderstormLightningStrike __instance)
            {
                if (Guard.Broken) return;
                try
                {
                    LightningLights l = LightningLights._instance;
                    if (l == null || !l._listening || __instance == null) return;
                    Vector3 ground = __instance.transform.position;
                    Thunderstorm t = __instance.NetworkowningThunderstorm;
                    // The thunderstorm's height is used only when it is above the impact;
                    // otherwise, or with no owner, the cloud point is 15 units straight up.
                    Vector3 cloud = t != null && t.transform.position.y > ground.y
                        ? new Vector3(ground.x, t.transform.position.y, ground.z)
                        : ground + Vector3.up * FallbackCloudHeight;
                    // Strikes are timed from Time.time in NewStrike, so their age follows scaled
                    // game time.
                    l._incoming.Add(NewStrike(ground, cloud));
                }
                catch (System.Exception ex)
                {
                    Guard.Fail(ex);
                }
            }
        }
    }
}
