/*
 * Works out and applies the scene's time of day while a hole is played. Each Update first captures
 * the active scene's sun, skybox and fog once per scene, then chooses the current preset, then
 * calls ApplySun and the sky look, in that order. Outside a hole, or when the scene, skybox or
 * held sun changes, Restore puts the captured sun back and resets the blend, so the next capture
 * snaps straight to its target. The preset comes either from a looping day cycle, when progression
 * minutes are set, or from a timed blend toward the chosen time. Darkness and brightness values
 * derived from the sun and the settings are exposed for other systems to read.
 */
using System;
using System.Linq;
using LightGreen.Core;
using LightGreen.Presets;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LightGreen.Systems
{
    /// <summary>
    /// Time of day: sun, sky, fog and ambient light, blended between presets and written each frame
    /// while a hole is being played. The scene's own lighting is captured first and put back on leaving.
    /// </summary>
    internal sealed partial class EnvironmentController : IFeature
    {
        public string Name => "Time of day";

        public void Apply()
        {
            // Restore returns early once nothing is captured, so calling it on every frame outside
            // a hole costs little.
            if (GameEvents.InHole) { Update(); }
            else { Restore(); }
        }

        private const float HorizonFade = 3f;
        /// <summary>
        /// SetBrightness caps how far the scene lights themselves are brightened; any brightness
        /// above this cap goes to ExposureBoost instead.
        /// </summary>
        private const float MaxLightBrightening = 1.5f;
        private const float OvercastSun = 0.45f;
        private const float SnowSun = 0.85f;
        private const float MistSun = 0.7f;
        /// <summary>
        /// The progression loop blends each entry into the next and wraps from Night back to Dawn,
        /// so each of the seven gets an equal share of the cycle.
        /// </summary>
        private static readonly TimeOfDay[] DayCycle = { TimeOfDay.Dawn, TimeOfDay.Morning, TimeOfDay.Noon,
                                                         TimeOfDay.GoldenHour, TimeOfDay.Sunset, TimeOfDay.BlueHour, TimeOfDay.Night };
        private static readonly Color SnowSunTint = new Color(0.9f, 0.95f, 1f);
        /// <summary>
        /// Update passes the value returned by each WorkTiming.Lap into the next call, one lap per
        /// stage.
        /// </summary>
        private static readonly int CaptureStep = WorkTiming.Step("Time of day: capture");
        private static readonly int SunSearchStep = WorkTiming.Step("Time of day: sun search");
        private static readonly int BlendStep = WorkTiming.Step("Time of day: blend");
        private static readonly int SunStep = WorkTiming.Step("Time of day: sun");
        private static readonly int SkyStep = WorkTiming.Step("Time of day: sky and ambient");

        private readonly SkyLook _skyLook = new SkyLook();
        private Light _sun;
        private Material _skyMaterial;
        private Quaternion _stockSunRotation;
        private Color _stockSunColor;
        private float _stockSunIntensity;
        private bool _captured;
        private bool _hadSun;
        /// <summary>
        /// A value of -1 means no scene is captured; it is compared with the active scene's handle
        /// to detect a scene change.
        /// </summary>
        private int _sceneHandle = -1;
        /// <summary>
        /// This is the unscaled time after which CaptureIfNewScene may search for a sun again while
        /// none has been found.
        /// </summary>
        private float _nextSunSearch;
        private bool _sunChanged;

        /// <summary>
        /// The value -1 acts as "no target": unless the setting itself holds -1, the next
        /// UpdateTime sees a change and rebuilds _from and _to.
        /// </summary>
        private TimeOfDay _target = (TimeOfDay)(-1);
        private TimePreset _from, _to;
        /// <summary>
        /// The blend runs from 0 to 1 over TransitionSeconds; at 1, Current is _to itself.
        /// </summary>
        private float _blend = 1f;
        /// <summary>
        /// Restore sets this, so the first target after a capture is taken at once instead of being
        /// blended from stale values.
        /// </summary>
        private bool _snapNext = true;
        /// <summary>
        /// The loop position runs from 0 up to below 1. Restore does not reset it, so the cycle
        /// resumes where it left off.
        /// </summary>
        private float _dayPhase;
        private float _sunScaleApplied = 1f;          // what ApplySun() last wrote, 1 when untouched
        private Color _clearSunColor = Color.white;   // the sun before dimming, read by Darkness
        private float _clearSunIntensity = 1f;

        /// <summary>Current blended preset.</summary>
        internal TimePreset Current { get; private set; } = new TimePreset();
        /// <summary>
        /// This scratch preset is the output target passed to TimePreset.Lerp, which means Current
        /// can be this very object during a blend.
        /// </summary>
        private readonly TimePreset _blended = new TimePreset();

        /// <summary>Sun color as last set.</summary>
        internal Color SunColor { get; private set; } = Color.white;

        /// <summary>Height above the horizon in degrees.</summary>
        internal float SunElevation { get; private set; } = 45f;

        /// <summary>Unit direction toward the sun.</summary>
        internal Vector3 SunDirection { get; private set; } = Vector3.up;

        internal Vector3 PresetSunDirection { get; private set; } = Vector3.up;

        /// <summary>Unit direction toward the moon.</summary>
        internal Vector3 MoonDirection { get; private set; } = Vector3.up;

        internal Color StockFogColor { get; private set; } = Color.grey;
        internal float StockFogStart { get; private set; }
        internal float StockFogEnd { get; private set; } = 600f;

        /// <summary>True once the scene's lighting has been read.</summary>
        internal bool HasScene => _captured;

        internal Light Sun => _sun;

        internal bool SunMoved => _sunChanged;

        internal Color HorizonColor => _skyLook.HorizonColor;

        /// <summary>Brightness beyond what the scene lights carry, in stops of exposure.</summary>
        internal float ExposureBoost { get; private set; }

        internal float Overcast { get; private set; }
        internal float Snowy { get; private set; }
        internal float Misty { get; private set; }

        /// <summary>
        /// This only stores the three values; nothing in this method writes them to the scene.
        /// </summary>
        internal void SetWeatherSky(float overcast, float snowy, float misty)
        {
            Overcast = overcast;
            Snowy = snowy;
            Misty = misty;
        }

        /// <summary>0 = the configured day brightness, 1 = the configured night brightness.</summary>
        internal float Darkness
        {
            // While the sun is changed, it is read as it was before dimming.
            get
            {
                // With no active sun, DarknessOf keeps appearance at 1, so Darkness reads as full
                // night whatever the preset says.
                if (_sun == null || !_sun.isActiveAndEnabled) { return DarknessOf(Color.black, 0f, false); }
                // Reading the live light here would include the dimming this controller applied,
                // so the darkness would feed back on itself.
                return _sunChanged ? DarknessOf(_clearSunColor, _clearSunIntensity, true)
                                   : DarknessOf(_sun.color, _sun.intensity, true);
            }
        }

        /// <summary>The darkness of the sun as it is, with the dimming last applied to it divided back out.</summary>
        internal float SceneDarkness
        {
            get
            {
                bool lit = _sun != null && _sun.isActiveAndEnabled;
                // Dividing by the last applied scale undoes the dimming. For example, an intensity
                // of 0.6 under a scale of 0.5 reads as 1.2, and an untouched sun, at scale 1,
                // reads as it is.
                return DarknessOf(lit ? _sun.color : Color.black, lit ? _sun.intensity / _sunScaleApplied : 0f, lit);
            }
        }

        // The preset's night, or how dark the sun itself reads, whichever is darker.
        private float DarknessOf(Color sunColor, float sunIntensity, bool hasSun)
        {
            float specified = Mathf.Clamp01(Current.night);
            float appearance = 1f;
            if (hasSun)
            {
                // Luminance of the sun's light: 0.55 and above reads as day, 0.2 and below as full night.
                Color light = sunColor * sunIntensity;
                // For example, a white sun at intensity 0.4 has luminance 0.4 and appearance (0.55
                // - 0.4) / 0.35 ≈ 0.43. With a preset night of 0.3, the result is 0.43.
                float luminance = 0.2126f * light.r + 0.7152f * light.g + 0.0722f * light.b;
                appearance = Mathf.Clamp01((0.55f - luminance) / 0.35f);
            }
            return Mathf.Max(specified, appearance);
        }

        // Brightness between the day and night settings by darkness; what the scene lights cannot carry
        // goes to exposure, in stops.
        private void SetBrightness(float darkness)
        {
            // Negative settings count as 0.
            float day = Mathf.Max(0f, Settings.DayBrightness.Value);
            float night = Mathf.Max(0f, Settings.NightBrightness.Value);
            Brightness = Mathf.Lerp(day, night, Mathf.Clamp01(darkness));
            // For example, day 1, night 3 and darkness 0.5 give Brightness 2. LightScale is capped
            // at 1.5, and ExposureBoost is log2(2 / 1.5) ≈ 0.415 stops.
            LightScale = Mathf.Min(Brightness, MaxLightBrightening);
            // There is no boost when the brightness fits under the cap, or when LightScale is 0,
            // which also keeps the log from dividing by zero.
            ExposureBoost = Brightness > LightScale && LightScale > 0f ? Mathf.Log(Brightness / LightScale, 2f) : 0f;
        }

        /// <summary>
        /// A scale within 0.001 of 1 counts as no change.
        /// </summary>
        internal static bool Unscaled(float scale) { return Mathf.Abs(scale - 1f) < 0.001f; }

        internal float Brightness { get; private set; } = 1f;
        internal float LightScale { get; private set; } = 1f;

        /// <summary>
        /// The capture must come first, because the later stages need the stock values and a sun;
        /// until something is captured, nothing is written.
        /// </summary>
        internal void Update()
        {
            long step = WorkTiming.Now;
            CaptureIfNewScene();
            step = WorkTiming.Lap(CaptureStep, step);
            if (!_captured) { return; }
            UpdateTime();
            step = WorkTiming.Lap(BlendStep, step);
            ApplySun();
            step = WorkTiming.Lap(SunStep, step);
            // The sky look receives the controller itself and runs after the sun has been written.
            _skyLook.Apply(this);
            WorkTiming.Lap(SkyStep, step);
        }

        internal void OnPresetsReloaded()
        {
            // This makes the next UpdateTime fetch fresh presets from PresetStore; unless a snap
            // is pending, the blend starts from Current.
            _target = (TimeOfDay)(-1);
        }

        // The render settings' sun, or else the brightest active directional light.
        private static Light FindSun()
        {
            // The render settings' sun is used without a search. Only otherwise are all lights
            // scanned, the costly path timed as the sun search. The method returns null when no
            // active directional light exists.
            if (RenderSettings.sun != null && RenderSettings.sun.isActiveAndEnabled) { return RenderSettings.sun; }
            long step = WorkTiming.Now;
            Light found = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
                .Where(l => l.type == LightType.Directional && l.isActiveAndEnabled)
                .OrderByDescending(l => l.intensity)
                .FirstOrDefault();
            WorkTiming.Lap(SunSearchStep, step);
            return found;
        }

        private void CaptureIfNewScene()
        {
            int handle = (int)SceneManager.GetActiveScene().handle;
            Material sky = RenderSettings.skybox;
            // Unity objects compare equal to null once destroyed, so this catches a held sun that
            // was removed.
            bool sunLost = _hadSun && _sun == null;
            if (_captured && handle == _sceneHandle && sky == _skyMaterial && !sunLost)
            {
                // No sun yet: look again about once a second.
                if (!_hadSun && Time.unscaledTime >= _nextSunSearch)
                {
                    _nextSunSearch = Time.unscaledTime + 1f;
                    // CaptureSun ignores a null result, so _hadSun stays false and the search
                    // repeats on the next interval.
                    CaptureSun(FindSun());
                }
                return;
            }

            // Whatever the previous scene had changed is put back first. Restore clears the
            // capture, so everything below reads fresh stock values.
            Restore();
            _sceneHandle = handle;
            _skyMaterial = sky;
            CaptureSun(FindSun());
            _nextSunSearch = Time.unscaledTime + 1f;
            StockFogColor = RenderSettings.fogColor;
            StockFogStart = RenderSettings.fogStartDistance;
            StockFogEnd = RenderSettings.fogEndDistance;
            _skyLook.Capture(sky, StockFogColor);
            _captured = true;
            // Restore above also set _snapNext, so the new scene's first preset is taken without a
            // transition.
            _target = (TimeOfDay)(-1);
            Plugin.LogChange("hole:lighting", "Scene lighting captured: sun " + (_sun != null ? _sun.name : "not found yet") + ", "
                + string.Format("sky {0}, fog {1:0}-{2:0} m.", _skyMaterial != null ? _skyMaterial.name : "none", StockFogStart, StockFogEnd));
        }

        private void CaptureSun(Light sun)
        {
            // A null search result leaves the current sun and its stock values unchanged.
            if (sun == null) { return; }
            _sun = sun;
            _hadSun = true;
            // These stock values are exactly what RestoreSun writes back.
            _stockSunRotation = sun.transform.rotation;
            _stockSunColor = sun.color;
            _stockSunIntensity = sun.intensity;
        }

        private void UpdateTime()
        {
            float minutes = Settings.ProgressionMinutes.Value;
            if (minutes > 0f)
            {
                // The day runs through the whole cycle once in the configured number of minutes.
                _dayPhase = (_dayPhase + Time.deltaTime / (minutes * 60f)) % 1f;
                // For example, at phase 0.5 the position is 3.5, so the index is 3 (GoldenHour),
                // halfway toward Sunset after SmoothStep. With 7 minutes set, each frame adds
                // deltaTime / 420 to the phase.
                float position = _dayPhase * DayCycle.Length;
                int index = Mathf.FloorToInt(position) % DayCycle.Length;
                float t = Mathf.SmoothStep(0f, 1f, position - Mathf.Floor(position));
                Current = TimePreset.Lerp(PresetStore.ForTime(DayCycle[index]),
                                          PresetStore.ForTime(DayCycle[(index + 1) % DayCycle.Length]), t, _blended);
                // Clearing the target and the snap means that turning progression off blends from
                // the cycle's current look to the fixed time instead of jumping.
                _target = (TimeOfDay)(-1);
                _snapNext = false;
                return;
            }

            TimeOfDay target = Settings.Time.Value;
            if (target != _target)
            {
                bool snap = _snapNext;
                // A blend in progress lives in _blended, which the next blend overwrites, so it is copied first.
                _from = snap ? PresetStore.ForTime(target)
                             : ReferenceEquals(Current, _blended) ? TimePreset.Lerp(Current, Current, 0f, null) : Current;
                _to = PresetStore.ForTime(target);
                _target = target;
                // A snap sets _from and _to to the same preset and the blend to 1, so Current
                // becomes the target at once.
                _blend = snap ? 1f : 0f;
            }
            _snapNext = false;
            float seconds = Settings.TransitionSeconds.Value;
            // Zero or negative seconds finish at once. For example, a 2 s transition at 60 fps
            // adds about 0.0083 per frame, and SmoothStep eases the start and end.
            _blend = seconds <= 0f ? 1f : Mathf.Min(1f, _blend + Time.deltaTime / seconds);
            // At the end, Current is _to itself rather than the scratch preset.
            Current = _blend >= 1f ? _to : TimePreset.Lerp(_from, _to, Mathf.SmoothStep(0f, 1f, _blend), _blended);
        }

        internal static void StepTime()
        {
            // This moves to the next number, wrapping to 0 after the count of enum values.
            int next = ((int)Settings.Time.Value + 1) % Enum.GetValues(typeof(TimeOfDay)).Length;
            Settings.Time.Value = (TimeOfDay)next;
        }

        // The preset's sun, or once it has set its moon, on the stock sun's bearing; sunWeight turns
        // the hole's own sun toward it. Then the weather dims and cools it and LightScale brightens it.
        private void ApplySun()
        {
            TimePreset p = Current;
            // With no sun only the brightness follows, and Darkness then reads as full night.
            if (_sun == null) { SetBrightness(Darkness); return; }
            Vector3 stockForward = _stockSunRotation * Vector3.forward;
            float bearing = Mathf.Atan2(stockForward.x, stockForward.z) * Mathf.Rad2Deg;
            // A light shines along its forward axis, so a sun e degrees up is pitched down by e.
            Quaternion sunRotation = Quaternion.Euler(p.sunElevation, bearing, 0f);
            Quaternion moonRotation = Quaternion.Euler(p.moonElevation, bearing, 0f);
            PresetSunDirection = -(sunRotation * Vector3.forward);
            MoonDirection = -(moonRotation * Vector3.forward);
            float weight = Mathf.Clamp01(p.sunWeight);
            bool moon = p.sunElevation < 0f;
            // The sun fades out over the last HorizonFade degrees above the horizon and the moon in
            // over the same below, so the light swaps at nothing. For example, Sunset at 2.5° keeps
            // 0.83 of the sun, and BlueHour at -6° has the whole moon.
            float fade = Mathf.Clamp01(Mathf.Abs(p.sunElevation) / HorizonFade);
            Quaternion rotation = Quaternion.Slerp(_stockSunRotation, moon ? moonRotation : sunRotation, weight);
            SunElevation = Mathf.Lerp(90f - Vector3.Angle(stockForward, Vector3.down), p.sunElevation, weight);
            SunDirection = -(rotation * Vector3.forward);
            // At weight 0 the hole's sun stays as it is, times the preset's sunIntensity.
            _clearSunColor = Color.Lerp(_stockSunColor, moon ? p.moonColor : p.sunColor, weight);
            _clearSunIntensity = _stockSunIntensity * Mathf.Lerp(p.sunIntensity, (moon ? p.moonIntensity : p.sunIntensity) * fade, weight);
            // Darkness reads the clear values once the sun counts as changed, so the brightness
            // is taken from the sun before the weather and the light scale.
            _sunChanged = true;
            SetBrightness(Darkness);
            // Snow and mist share the overcast between them, as the sky and fog do. For example,
            // full rain keeps 0.45 of the sun and full snow 0.85.
            float snow = Snowy, mist = Misty;
            float plain = 1f - Mathf.Clamp01(snow + mist);
            float dim = Mathf.Lerp(1f, OvercastSun * plain + SnowSun * snow + MistSun * mist, Overcast);
            // SceneDarkness divides this back out of the live light.
            _sunScaleApplied = dim * LightScale;
            SunColor = _clearSunColor * Color.Lerp(Color.white, SnowSunTint, Overcast * snow);
            _sun.transform.rotation = rotation;
            _sun.color = SunColor;
            _sun.intensity = _clearSunIntensity * _sunScaleApplied;
        }

        private void RestoreSun()
        {
            // Only a sun that this controller changed is written back. Resetting the applied scale
            // to 1 makes SceneDarkness read the light as it is.
            if (_sun == null || !_sunChanged) { return; }
            _sun.transform.rotation = _stockSunRotation;
            _sun.color = _stockSunColor;
            _sun.intensity = _stockSunIntensity;
            _sunScaleApplied = 1f;
            _sunChanged = false;
        }

        public void Restore()
        {
            // Brightness and exposure return to neutral even when nothing was captured, so no
            // boost outlives the hole.
            Brightness = LightScale = 1f;
            ExposureBoost = 0f;
            _sunScaleApplied = 1f;
            _snapNext = true;
            _target = (TimeOfDay)(-1);
            if (!_captured) { return; }
            RestoreSun();
            // The sky look is told whether the captured scene is still the active one.
            _skyLook.Restore((int)SceneManager.GetActiveScene().handle == _sceneHandle);
            _captured = false;
            _hadSun = false;
            _sun = null;
            _skyMaterial = null;
            _sceneHandle = -1;
        }
    }
}
