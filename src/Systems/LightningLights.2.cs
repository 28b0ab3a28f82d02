/*
 * A Harmony postfix on the game's lightning-strike effect queues a short-lived flash for each
 * strike. Apply then turns each flash into two LightPool requests per frame: one just above the
 * strike point and a wide one under the cloud. Strikes pass from the static patch to the feature
 * through a static instance and an incoming list. They are accepted only after Apply has run in a
 * hole with the setting above zero. A strike lasts 0.5 s as a multi-pulse flicker, or 0.55 s as a
 * smooth fade in VR or when the game's flashes are off.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using LightGreen.Core;

namespace LightGreen.Systems
{
    /// <summary>
    /// Turns each lightning strike into a real flash: a hard blue-white flicker lasting a moment,
    /// lighting the ground at the strike and the course from above.
    /// </summary>
    internal sealed class LightningLights : IFeature
    {
        internal LightningLights(LightPool pool)
        {
            _pool = pool;
            // The Harmony postfix is static, so it reaches the feature through this field. The
            // most recently constructed instance is the one used.
            _instance = this;
        }

        public string Name => "Lightning";

        private readonly LightPool _pool;
        private const float StrikeIntensity = 24f;
        private const float StrikeRange = 18f;
        private const float SkyIntensity = 250f;
        private const float SkyRange = 120f;
        private const float FallbackCloudHeight = 15f;
        private const float FlickerSeconds = 0.5f;
        private const float PulseDecay = 0.04f;
        private const float GentleRise = 0.1f;
        private const float GentleSeconds = 0.55f;
        private const float GentlePeak = 0.5f;

        /// <summary>
        /// Set on each Update and cleared by Restore. The patch ignores strikes while it is false,
        /// so none pile up outside a hole or with the setting at zero.
        /// </summary>
        private bool _listening;
        private static LightningLights _instance;

        /// <summary>
        /// The patch fills _incoming. Update moves those strikes into _active, where they stay
        /// until their time runs out.
        /// </summary>
        private readonly List<Strike> _incoming = new List<Strike>();
        private readonly List<Strike> _active = new List<Strike>();

        private sealed class Strike
        {
            public Vector3 Ground;
            public Vector3 Cloud;
            public float Start;
            /// <summary>
            /// Parallel arrays: each pulse's offset in seconds from Start and its peak level.
            /// </summary>
            public float[] PulseTimes;
            public float[] PulseLevels;
        }

        public void Apply()
        {
            float strength = Settings.Lightning.Value;
            if (!GameEvents.InHole || strength <= 0f)
            { Restore(); return; }

            Update(_pool, strength, Vr.IsRunning);
        }

        private static Strike NewStrike(Vector3 ground, Vector3 cloud)
        {
            // Strikes flash a few times, each later pulse paler than the first.
            int pulses = LocalRandom.Value < 0.5f ? 2 : 3;
            float[] times = new float[pulses];
            float[] levels = new float[pulses];
            times[0] = 0f;
            levels[0] = 1f;
            for (int p = 1; p < pulses; p++)
            {
                // Each later pulse starts 0.07 to 0.14 s after the one before, at 45–80% of the
                // first pulse's peak. With three pulses the last begins by 0.28 s, inside the 0.5
                // s flicker.
                times[p] = times[p - 1] + LocalRandom.Range(0.07f, 0.14f);
                levels[p] = LocalRandom.Range(0.45f, 0.8f);
            }
            return new Strike { Ground = ground, Cloud = cloud, Start = Time.time,
                                PulseTimes = times, PulseLevels = levels };
        }

        private void Update(LightPool pool, float strength, bool vrRunning)
        {
            _listening = true;
            // Strikes seen by the patch join the active list here, so each one is first lit on the
            // next Apply.
            _active.AddRange(_incoming);
            _incoming.Clear();
            if (_active.Count == 0) return;

            // In VR, or with the game's flashes turned off, a strike fades gently instead of flickering.
            bool gentle = vrRunning || GameFlashes.ExplosionFlashesOff;
            // Seated in VR, a flicker on that scale is enough to make you ill. Keep it, just not in your face.
            if (vrRunning) strength *= 0.5f;
            float now = Time.time;

            // Walks backwards so RemoveAt does not skip the following strike.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Strike s = _active[i];
                float age = now - s.Start;
                float level = gentle ? GentleLevel(age) : FlickerLevel(s, age);
                // An expired strike is removed without sending a request, even though its level
                // was already computed.
                if (age >= (gentle ? GentleSeconds : FlickerSeconds)) { _active.RemoveAt(i); continue; }
                // A near-zero level, such as the gap between pulses, sends no request but keeps
                // the strike alive.
                if (level <= 0.001f) continue;

                // The ground flash sits 1 unit above the strike point and asks for one of the
                // pool's shadowed lights.
                pool.Request(new LightRequest
                {
                    Position = s.Ground + Vector3.up,
                    Color = Bolt,
                    Intensity = StrikeIntensity * strength * level,
                    Range = StrikeRange,
                    Shadows = true,
                    Priority = 3.5f
                });
                // The sky light sits 2 units below the cloud point with a 120-unit range, so it
                // lights the course from above. At full strength and level its intensity is 250.
                pool.Request(new LightRequest
                {
                    Position = s.Cloud - Vector3.up * 2f,
                    Color = Sky,
                    Intensity = SkyIntensity * strength * level,
                    Range = SkyRange,
                    Shadows = false,
                    Priority = 3.2f
                });
            }
        }

        private static float FlickerLevel(Strike s, float age)
        {
            // After the pulse loop, the result is scaled by a fade factor. It stays 1 until age
            // 0.4 s and falls linearly to 0 at 0.5 s, so at 0.45 s it halves the level.
            float level = 0f;
            for (int p = 0; p < s.PulseTimes.Length; p++)
            {
                // Each pulse decays with a 0.04 s time constant, so 0.04 s after a pulse of level
                // 1 it is about 0.37. Where pulses overlap, the brighter one wins rather than the
                // sum.
                float t = age - s.PulseTimes[p];
                if (t < 0f) continue;
                level = Mathf.Max(level, s.PulseLevels[p] * Mathf.Exp(-t / PulseDecay));
            }
            // Fade out over the last moment before the flicker ends.
            return level * Mathf.Clamp01((FlickerSeconds - age) / GentleRise);
        }

        // Reduced Effects: the whole course going blue-white is a load on the eyes,
        // so a strike fades in and out over half a second instead.
        private static float GentleLevel(float age)
        {
            // Over the first 0.1 s the level eases from 0 up to the 0.5 peak.
            if (age < GentleRise) return GentlePeak * Mathf.SmoothStep(0f, 1f, age / GentleRise);
            // The level then falls as the square of the remaining fraction and reaches 0 at 0.55
            // s. At 0.325 s, for example, left is 0.5 and the level is 0.125.
            float left = Mathf.Clamp01(1f - (age - GentleRise) / (GentleSeconds - GentleRise));
            return GentlePeak * left * left;
        }

        public void Restore()
        {
            // Clearing _listening makes the patch drop strikes until the next Update in a hole.
            _listening = false;
            _incoming.Clear();
            _active.Clear();
        }

        [HarmonyPatch(typeof(ThunderstormLightningStrike), "PlayLightningStrikeEffectsInternal")]
        internal static class StrikePatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Lightning lights hook");

            private static void Postfix(ThunderstormLightningStrike __instance)
            {
                // Once the guard reports broken, the hook does nothing. Any exception inside is
                // handed to Guard.Fail instead of reaching the game.
                if (Guard.Broken) return;
                try
                {
                    LightningLights feature = _instance;
                    if (feature == null || !feature._listening || __instance == null) return;

                    Vector3 ground = __instance.transform.position;
                    Thunderstorm storm = __instance.NetworkowningThunderstorm;
                    // When the storm is higher than the strike point, the cloud point is directly
                    // above the strike at the storm's height. Otherwise it is 15 units above the
                    // ground point.
                    Vector3 cloud = storm != null && storm.transform.position.y > ground.y
                        ? new Vector3(ground.x, storm.transform.position.y, ground.z)
                        : ground + Vector3.up * FallbackCloudHeight;

                    feature._incoming.Add(NewStrike(ground, cloud));
                }
                catch (System.Exception ex) { Guard.Fail(ex); }
            }
        }

        private static readonly Color Bolt = new Color(0.78f, 0.86f, 1f);
        private static readonly Color Sky = new Color(0.72f, 0.8f, 1f);
    }
}
