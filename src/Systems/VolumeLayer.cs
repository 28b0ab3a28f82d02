/*
 * Overlays the mod's post-processing on each course by keeping two global URP volumes on one
 * persistent object. The main volume holds grading, fog, lens flare, vignette, aberration,
 * distortion, colour lookup and bloom; the camera volume holds only depth of field. Outside a
 * hole, Apply disables both. Inside one, Update builds the volumes on first use and re-measures
 * the course's base and course profiles whenever either changes. It then writes each override as
 * the measured course value plus the mod's offset, scaled by settings, biome, time of day, weather
 * and the photo filter. Destroy tears the object and both profiles down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LightGreen.Core;
using LightGreen.Presets;
using Game.Rendering.Fog;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LightGreen.Systems
{
    internal sealed class VolumeLayer : IFeature
    {
        private readonly EnvironmentController _env;
        private readonly PhotoFilter _filter;

        /// <summary>Every overlaid volume has to outrank the course's own, or the course's values win.</summary>
        private const float MainPriority = 2000f;
        /// <summary>
        /// One above the main volume, so the depth-of-field volume is blended after it while both
        /// stay above the course's volumes.
        /// </summary>
        private const float CameraPriority = 2001f;

        private GameObject _root;
        private Volume _main;
        private Volume _camera;
        private VolumeProfile _mainProfile;
        private VolumeProfile _cameraProfile;
        private ColorAdjustments _color;
        private WhiteBalance _white;
        private ScreenSpaceLensFlare _flare;
        private EnvironmentFogOverride _fog;
        private Vignette _vignette;
        private ChromaticAberration _aberration;
        private Bloom _bloom;
        private ColorLookup _lookup;
        private LensDistortion _distortion;
        private DepthOfField _dof;

        /// <summary>Share of the fog's range kept under full overcast with nothing falling.</summary>
        private const float OvercastFogStart = 0.5f;
        private const float OvercastFogEnd = 0.6f;

        /// <summary>Share of the fog's range kept under full overcast with snow.</summary>
        private const float SnowFogStart = 0.85f;
        private const float SnowFogEnd = 0.95f;

        /// <summary>How much of <see cref="SnowFog"/> overwrites the fog's own colour at full snow.</summary>
        private const float SnowFogBlend = 0.9f;
        /// <summary>
        /// Added to white balance temperature and to saturation at full snow coverage (Snowy ×
        /// Overcast = 1), giving a cooler, greyer image; both scale linearly below that.
        /// </summary>
        private const float SnowTemperature = -12f;
        private const float SnowSaturation = -12f;

        /// <summary>Share of the fog's range kept under full overcast with mist.</summary>
        private const float MistFogStart = 0.6f;
        private const float MistFogEnd = 0.7f;

        /// <summary>How far a lit night sky blooms up from anything that isn't flat black.</summary>
        private const float NightBloomThreshold = 0.8f;
        /// <summary>
        /// Bloom intensity reached at full darkness with the City night setting at 1; Update keeps
        /// the course's own intensity when that is already higher.
        /// </summary>
        private const float NightBloomIntensity = 0.4f;
        /// <summary>
        /// The _course fields hold values measured from the course's own volumes by ReadProfile.
        /// Update adds its offsets to them, so an overlay that outranks the course still starts
        /// from the course's look.
        /// </summary>
        private float _courseBloomIntensity;
        private VolumeProfile _baseProfile;
        private VolumeProfile _courseProfile;
        private float _courseContrast;
        private float _courseSaturation;
        private float _courseExposure;
        private float _courseTemperature;
        private float _courseTint;
        private float _courseVignette;
        /// <summary>
        /// False until the first measurement, and again after EnsureVolumes rebuilds. It forces
        /// ReadCourseIfChanged to measure even when both profiles compare equal to the stored ones,
        /// including both being null.
        /// </summary>
        private bool _courseRead;
        /// <summary>
        /// Matches the value ReadCourseIfChanged resets it to when no profile sets a bloom
        /// threshold.
        /// </summary>
        private float _courseBloomThreshold = 0.9f;

        /// <summary>Smoothed distance to whatever the camera is looking at.</summary>
        private float _focusDistance = 20f;
        /// <summary>
        /// What the camera volume is weighted at. It isn't switched, because switching it on with no profile
        /// overrides and then filling them in takes more than a frame on some machines, and the DOF arrives as a
        /// flickering rectangle while it does.
        ///
        /// Photo mode doesn't close the pause menu, so leaving it must fade back out the way it fades in, or blur
        /// that was placed with the world frozen lingers over the unfrozen one.
        /// </summary>
        private float _dofWeight;

        /// <summary>
        /// Full-light fog colours; Update scales them by LightScale and SceneDarkness before
        /// blending them in.
        /// </summary>
        private static readonly Color SnowFog = new Color(0.92f, 0.95f, 1f);
        private static readonly Color MistFog = new Color(0.6f, 0.74f, 0.86f);
        /// <summary>
        /// Reflection handles to PostProcessingManager's non-public volume fields.
        /// AccessTools.Field gives null when a field isn't found, and ReadCourseIfChanged then
        /// skips that volume.
        /// </summary>
        private static readonly FieldInfo BaseVolumeField = AccessTools.Field(typeof(PostProcessingManager), "baseVolume");
        private static readonly FieldInfo CourseVolumeField = AccessTools.Field(typeof(PostProcessingManager), "courseVolume");

        internal VolumeLayer(EnvironmentController env, PhotoFilter filter)
        {
            _env = env;
            _filter = filter;
        }

        public string Name => "Post-processing";

        /// <summary>
        /// Each call either disables the volumes, leaving them and their profiles allocated, or
        /// recomputes every override from the current biome preset. In VR, the lens effects and
        /// depth of field are held at zero.
        /// </summary>
        public void Apply()
        {
            if (!GameEvents.InHole)
            {
                Restore();
                return;
            }

            Update(_env, PresetStore.ForBiome(GameEvents.CurrentBiome), Vr.IsRunning);
        }

        public void Restore() => Disable();

        private void Update(EnvironmentController env, BiomePreset biome, bool vrComfort)
        {
            // Must come first: every component field used below is null until EnsureVolumes has
            // built the profiles.
            EnsureVolumes();
            // Measured before any override is written, because every grade below is the course
            // value plus an offset.
            ReadCourseIfChanged();

            _main.enabled = true;
            _camera.enabled = true;

            var time = env.Current;
            var strength = Settings.ColorGrading.Value;
            // Snow bleaches the image with flat white: neutral grading's colour comes out of those
            // pixels, so the grading fades away under it. Off when snow itself is off.
            var snow = Mathf.Clamp01(env.Snowy) * Mathf.Clamp01(env.Overcast);

            // Kept active at zero strength when snow or an exposure boost still needs it. Each
            // offset is clamped before scaling by strength, then the sum is clamped to the
            // parameter's range. Example: course contrast 10, biome 15 plus time 10 gives 25,
            // clamped to 20; at strength 0.5 that adds 10, for a result of 20. Exposure gets no
            // outer clamp.
            if (strength > 0f || snow > 0f || Mathf.Abs(env.ExposureBoost) > 0.0001f)
            {
                _color.contrast.Override(Mathf.Clamp(
                    _courseContrast + Mathf.Clamp(biome.contrast + time.contrast, -20f, 20f) * strength,
                    -100f, 100f));
                _color.saturation.Override(Mathf.Clamp(
                    _courseSaturation + Mathf.Clamp(biome.saturation + time.saturation, -25f, 25f) * strength + SnowSaturation * snow,
                    -100f, 100f));
                _color.postExposure.Override(_courseExposure + Mathf.Clamp(biome.exposure + time.exposure, -0.5f, 0.5f) * strength
                                             + env.ExposureBoost);
                _color.active = true;
            }
            else
            {
                // With this component inactive, the course's own colour adjustments apply
                // unchanged beneath it.
                _color.active = false;
            }

            if (strength > 0f || snow > 0f)
            {
                // Unlike the colour adjustments, these offsets aren't clamped before scaling; only
                // the sum is. At strength 0 under full snow, a course temperature of 5 becomes 5 −
                // 12 = −7.
                _white.temperature.Override(Mathf.Clamp(
                    _courseTemperature + (biome.temperature + time.temperature) * strength + SnowTemperature * snow, -100f, 100f));
                _white.tint.Override(Mathf.Clamp(_courseTint + (biome.tint + time.tint) * strength, -100f, 100f));
                _white.active = true;
            }
            else
            {
                _white.active = false;
            }

            var haze = Settings.DistanceHaze.Value;
            var overcast = Mathf.Clamp01(env.Overcast);
            var scale = env.LightScale;
            // Fog is overridden only when something changes it, and only with env.HasScene, so the
            // stock fog values read from the scene are available to start from.
            if ((haze > 0f || overcast > 0f || Mathf.Abs(scale - 1f) > 0.001f) && env.HasScene)
            {
                // Haze blends from the scene's stock range (haze 0) to that range scaled by the
                // biome and time factors (haze 1). Example: stock start 100, biome.fogStart 0.8,
                // fogDistance 1.5 and haze 0.5 give lerp(100, 120, 0.5) = 110.
                var start = Mathf.Lerp(env.StockFogStart, env.StockFogStart * biome.fogStart * time.fogDistance, Mathf.Clamp01(haze));
                var end = Mathf.Lerp(env.StockFogEnd, env.StockFogEnd * biome.fogEnd * time.fogDistance, Mathf.Clamp01(haze));

                // With snow off none of this exists, so the reach and the colour are left exactly as read from the
                // scene instead of being nudged toward a configured level that already equals them.
                var snowLayer = Mathf.Clamp01(env.Snowy);
                var mistLayer = Mathf.Clamp01(env.Misty);
                // Weight left for plain overcast after snow and mist; it is floored at 0 when the
                // two together reach 1.
                var none = 1f - Mathf.Clamp01(snowLayer + mistLayer);
                // Overcast pulls the range in toward a mix of the three shares. At overcast 1 with
                // snow 1 and mist 0, start × 0.85 and end × 0.95; at overcast 0 the range is
                // untouched.
                start *= Mathf.Lerp(1f, OvercastFogStart * none + SnowFogStart * snowLayer + MistFogStart * mistLayer, overcast);
                end *= Mathf.Lerp(1f, OvercastFogEnd * none + SnowFogEnd * snowLayer + MistFogEnd * mistLayer, overcast);

                // The range can reach past what the camera can see, so the scene's own darkness at the horizon can't be
                // where the visible fog ends up coming from.
                start = Mathf.Max(start, 0f);
                // End is kept at least one unit past start, so the fog range is never zero or
                // inverted.
                end = Mathf.Max(end, start + 1f);

                // How far the fog colour moves toward the horizon colour: half the summed biome
                // and time blends, scaled by haze. Example: 0.6 + 0.4 at haze 1 gives 0.5.
                var hueBlend = Mathf.Clamp01((biome.fogColorBlend + time.fogColorBlend) * 0.5f * haze);
                // The scene ground colour paired to this range, taken at the same instant, so no single tint has to cover
                // both the sky and the hills at once.
                var fogColor = env.StockFogColor;
                // The scene's own fog over-darkens the horizon, so the dimming it reads from the lights is applied
                // here too: the range is too far out for GetLightIntensity to have reached the horizon colour.
                fogColor = new Color(fogColor.r * scale, fogColor.g * scale, fogColor.b * scale, fogColor.a);
                fogColor = Color.Lerp(fogColor, env.HorizonColor, hueBlend);

                // Overcast with nothing falling turns the fog grey.
                var gray = fogColor.grayscale * 0.85f;
                // The grey is 85% of the colour's luminance. At full overcast with no snow or
                // mist, the colour moves 70% of the way to it.
                fogColor = Color.Lerp(fogColor, new Color(gray, gray, gray, fogColor.a), 0.7f * overcast * none);

                // Light level for the snow and mist colours: LightScale, falling to 30% of it at
                // full SceneDarkness. Example: scale 1 and darkness 0.5 give 0.65.
                var drawn = scale * Mathf.Lerp(1f, 0.3f, Mathf.Clamp01(env.SceneDarkness));
                var snowColor = SnowFog * drawn;
                // Only the RGB channels are blended toward snow; alpha stays the fog's own.
                snowColor.a = fogColor.a;
                fogColor = Color.Lerp(fogColor, snowColor, SnowFogBlend * overcast * snowLayer);

                var mistColor = MistFog * drawn;
                mistColor.a = fogColor.a;
                fogColor = Color.Lerp(fogColor, mistColor, 0.7f * overcast * mistLayer);

                _fog.fogColor.Override(fogColor);
                _fog.fogStart.Override(start);
                _fog.fogEnd.Override(end);
                _fog.active = true;
            }
            else
            {
                _fog.active = false;
            }

            // sunDown is 1 at or below 20° of elevation and 0 at 60° and above, so the flare runs
            // from full strength low down to 30% overhead. aboveHorizon ramps it from 0 at the
            // horizon to full at 3°, and holds it at 0 with the sun below the horizon.
            var sunDown = 1f - Mathf.InverseLerp(20f, 60f, env.SunElevation);
            var aboveHorizon = Mathf.Clamp01(env.SunElevation / 3f);
            var lit = 1f - Mathf.Clamp01(env.Darkness);
            // Full overcast leaves 20% of the flare.
            var cloudCover = 1f - 0.8f * overcast;
            var flare = vrComfort ? 0f : Settings.LensFlare.Value * time.lensFlare * Mathf.Lerp(0.3f, 1f, sunDown) * aboveHorizon * lit * cloudCover;
            if (flare > 0.001f)
            {
                _flare.intensity.Override(flare);
                // The flare is tinted 60% of the way from white toward the sun's colour.
                _flare.tintColor.Override(Color.Lerp(Color.white, env.SunColor, 0.6f));
                _flare.active = true;
            }
            else
            {
                _flare.active = false;
            }

            // Overriding these sizes the vignette's render targets even at zero, off any preset
            // and with the pass disabled; these weights never reach VR.
            var vignetting = vrComfort ? 0f : 1f;
            // Null when no photo filter is chosen; every preset term below is then zero.
            var preset = _filter.Active;
            var presetStrength = preset != null ? _filter.Strength : 0f;

            // The vignette setting is quartered, so a value of 1 adds 0.25 to the course's own
            // intensity.
            var settingVignette = 0.25f * Settings.Vignette.Value * vignetting;
            var vignetteBase = Mathf.Clamp01(_courseVignette + settingVignette);
            var vignetteTarget = preset != null ? Mathf.Clamp01(preset.vignette) * presetStrength * vignetting : 0f;
            // A preset stronger than the course is built on top of it; one that isn't asks for the
            // course outright, writing lower would only hide it.
            if (vignetteTarget > vignetteBase)
            {
                // Example: course 0.2 with the setting at 0 gives a base of 0.2. A preset vignette
                // of 0.6 at strength 0.5 gives a target of 0.3, which wins and brings its own
                // colour and smoothness.
                _vignette.intensity.Override(vignetteTarget);
                _vignette.color.Override(preset.vignetteColor);
                _vignette.smoothness.Override(Mathf.Clamp(preset.vignetteSmoothness, 0.05f, 1f));
                _vignette.active = true;
            }
            else if (settingVignette > 0.001f)
            {
                // Colour and smoothness overrides are released here, because a preset may have set
                // them on an earlier frame; the raised intensity then uses whatever lies beneath.
                _vignette.intensity.Override(vignetteBase);
                _vignette.color.overrideState = false;
                _vignette.smoothness.overrideState = false;
                _vignette.active = true;
            }
            else
            {
                // With the setting at zero and no stronger preset, the course's vignette shows as
                // it is.
                _vignette.active = false;
            }

            var presetAberration = preset != null ? Mathf.Clamp01(preset.aberration) * presetStrength * vignetting : 0f;
            // The setting and the preset don't add; the larger one is used.
            var aberration = Mathf.Max(Mathf.Clamp01(0.25f * Settings.ChromaticAberration.Value * vignetting), presetAberration);
            if (aberration > 0.001f)
            {
                _aberration.intensity.Override(aberration);
                _aberration.active = true;
            }
            else
            {
                _aberration.active = false;
            }

            var warp = preset != null ? Mathf.Clamp(preset.distortion, -1f, 1f) * presetStrength * vignetting : 0f;
            if (Mathf.Abs(warp) > 0.001f)
            {
                // Pincushion also zooms, or the frame shows past every edge of the image.
                _distortion.intensity.Override(warp);
                // Only a positive warp zooms: 0.4 gives a scale of 1.2, while negative warps keep
                // a scale of 1.
                _distortion.scale.Override(1f + 0.5f * Mathf.Max(0f, warp));
                _distortion.active = true;
            }
            else
            {
                _distortion.active = false;
            }

            var lut = _filter.Lut;
            if (lut != null && presetStrength > 0f)
            {
                _lookup.texture.Override(lut);
                // The lookup's contribution follows the filter strength, so a half-strength filter
                // blends half of the LUT in.
                _lookup.contribution.Override(presetStrength);
                _lookup.active = true;
            }
            else
            {
                _lookup.active = false;
            }

            // Night bloom applies only in the City biome and scales with both darkness and the
            // City night setting.
            var cityNight = GameEvents.CurrentBiome == Biome.City
                ? Mathf.Clamp01(env.Darkness * Settings.CityNight.Value)
                : 0f;
            var authored = preset != null ? Mathf.Clamp01(preset.bloom) * presetStrength : 0f;
            if (cityNight > 0.01f || authored > 0.001f)
            {
                // Moves the course threshold toward 0.8 as city night grows, and never raises it.
                // Example: a course threshold of 0.9 at full city night becomes 0.8.
                var threshold = Mathf.Lerp(_courseBloomThreshold, Mathf.Min(_courseBloomThreshold, NightBloomThreshold), cityNight);
                // A preset without a positive threshold of its own falls back to 0.6.
                var authoredThreshold = preset != null && preset.bloomThreshold > 0f ? preset.bloomThreshold : 0.6f;
                // Only where the grade was authored around a lower bar: threshold and intensity are independent
                // overrides, so moving the intensity alone would leave it below the course's own bar and change
                // nothing — and its own threshold is what makes its sun read as the sun.
                if (authored > 0.001f)
                {
                    // The Min stops this from raising the threshold. Example: from 0.9, a preset
                    // threshold of 0.6 at strength 0.5 gives 0.75.
                    threshold = Mathf.Min(threshold, Mathf.Lerp(threshold, authoredThreshold, presetStrength));
                }
                _bloom.threshold.Override(threshold);
                // The larger of the course's and the night bloom, with the preset's bloom added on
                // top. Example: course 0.3, full city night 0.4 and preset 0.2 give 0.6.
                _bloom.intensity.Override(Mathf.Max(_courseBloomIntensity, NightBloomIntensity * cityNight) + authored);
            }
            else
            {
                // Releasing the overrides while leaving the component active lets the course's own
                // bloom through.
                _bloom.threshold.overrideState = false;
                _bloom.intensity.overrideState = false;
            }

            UpdateDepthOfField(vrComfort);
        }

        /// <summary>
        /// Photo mode's own focal setting, and a tilt shift to go with it. Both are depth of field; they differ
        /// only in their strength, their focal length, and that one of them turns off outside its mode.
        /// </summary>
        private void UpdateDepthOfField(bool vrComfort)
        {
            var strength = 0f;
            var focalLength = 50f;
            var apertureRatio = 5.6f;

            var photoMode = false;
            var photoPause = false;
            // If reading the camera mode throws, both flags stay false and depth of field fades
            // out. The failure is reported through CoreLog only while in a hole.
            try
            {
                photoMode = PhotoCameraModule.Active;
                photoPause = CameraModuleController.CurrentModuleType == CameraModuleType.PhotoPause;
            }
            catch (Exception e)
            {
                if (GameEvents.InHole)
                {
                    CoreLog.FailedOnce("volumes:camera", "Photo mode depth of field and tilt-shift: couldn't read the camera mode", e);
                }
            }

            // Photo mode's values are quoted at full-frame, which is what a player's 50 means for one too; a tilt
            // shift is its own look rather than a strength of that one, and reads best blurring aggressively, so
            // it gets a longer focal length rather than a stop that would be backwards to what one is trying to do.
            if (!vrComfort && photoMode && Settings.PhotoDepthOfField.Value > 0f)
            {
                strength = 1f;
                focalLength = 100f;
                // The aperture is 4 divided by the setting, clamped to f/1–f/32. A setting of 1
                // gives f/4 and 2 gives f/2; higher settings open the aperture and blur more.
                apertureRatio = Mathf.Clamp(4f / Settings.PhotoDepthOfField.Value, 1f, 32f);
            }
            else if (!vrComfort && photoPause && Settings.TiltShift.Value > 0f)
            {
                strength = 1f;
                focalLength = 300f;
                // A setting of 1 gives f/2 at 300 mm, blurring far harder than the photo setting's
                // f/4 at 100 mm.
                apertureRatio = Mathf.Clamp(2f / Settings.TiltShift.Value, 1f, 32f);
            }

            var camera = GameManager.Camera;
            if (strength > 0f && camera != null)
            {
                var t = camera.transform;
                // Focuses on the first hit along the view within 1500 units, on every layer and
                // ignoring triggers; a miss focuses at 200.
                var target = Physics.Raycast(t.position, t.forward, out var hit, 1500f, ~0, QueryTriggerInteraction.Ignore)
                    ? hit.distance
                    : 200f;
                // Smoothing is frame-rate independent and uses unscaled time, so focus still moves
                // while the game is paused. Each second closes about 99.75% of the gap (1 − e⁻⁶).
                // With strength at zero, focus stays where it last was.
                _focusDistance = Mathf.Lerp(_focusDistance, target, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime));
                _dof.focusDistance.Override(Mathf.Max(0.1f, _focusDistance));
                _dof.focalLength.Override(focalLength);
                _dof.aperture.Override(apertureRatio);
            }

            // Coming in and going out both fade over the same time, so the blur never jumps in from one frame to the next.
            _dofWeight = Mathf.MoveTowards(_dofWeight, strength, Time.unscaledDeltaTime / 0.6f);
            _camera.weight = _dofWeight;
            // Depth of field turns inactive only once the weight has reached exactly zero.
            _dof.active = _dofWeight > 0f;

        }
        private void EnsureVolumes()
        {
            // Built on the first call and again after Destroy, or if Unity has destroyed the root;
            // an existing root returns at once.
            if (_root != null)
            {
                return;
            }

            // Kept across scene loads, so every course finds the same root.
            _root = new GameObject("LightGreen volumes") { hideFlags = HideFlags.DontSave };
            UnityEngine.Object.DontDestroyOnLoad(_root);

            // Grading, fog and lens effects: everything but depth of field.
            _mainProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _mainProfile.hideFlags = HideFlags.DontSave;
            _main = _root.AddComponent<Volume>();
            _main.isGlobal = true;
            _main.priority = MainPriority;
            _main.weight = 1f;
            _main.sharedProfile = _mainProfile;

            // Add(false) creates each component with every override off. Update turns a
            // parameter's override on as it writes that parameter.
            _color = _mainProfile.Add<ColorAdjustments>(false);
            _white = _mainProfile.Add<WhiteBalance>(false);
            _flare = _mainProfile.Add<ScreenSpaceLensFlare>(false);
            _fog = _mainProfile.Add<EnvironmentFogOverride>(false);
            _vignette = _mainProfile.Add<Vignette>(false);
            _aberration = _mainProfile.Add<ChromaticAberration>(false);
            _bloom = _mainProfile.Add<Bloom>(false);
            _lookup = _mainProfile.Add<ColorLookup>(false);
            _distortion = _mainProfile.Add<LensDistortion>(false);
            _lookup.active = false;
            _distortion.active = false;

            _cameraProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _cameraProfile.hideFlags = HideFlags.DontSave;
            _camera = _root.AddComponent<Volume>();
            _camera.isGlobal = true;
            _camera.priority = CameraPriority;
            // Starts at weight 0 and stays enabled; only UpdateDepthOfField changes the weight.
            _camera.weight = 0f;
            _camera.sharedProfile = _cameraProfile;
            _dof = _cameraProfile.Add<DepthOfField>(false);
            // Bokeh mode is the one driven by the focus distance, focal length and aperture set
            // each frame.
            _dof.mode.Override(DepthOfFieldMode.Bokeh);

            // A newly built set of volumes has to measure the course again.
            _courseRead = false;
        }

        /// <summary>Measures the course's own volumes lazily, from the instances the game has put in the scene.</summary>
        private void ReadCourseIfChanged()
        {
            // Read before anything short-circuits: the comparison below needs the current profiles.
            VolumeProfile baseProfile = null;
            VolumeProfile courseProfile = null;
            try
            {
                // Only enabled volumes count. The instantiated profile is preferred over the
                // shared asset when one exists.
                if (SingletonBehaviour<PostProcessingManager>.HasInstance && PostProcessingManager.Instance != null)
                {
                    if (BaseVolumeField != null)
                    {
                        var volume = BaseVolumeField.GetValue(PostProcessingManager.Instance) as Volume;
                        if (volume != null && volume.enabled)
                        {
                            baseProfile = volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
                        }
                    }

                    if (CourseVolumeField != null)
                    {
                        var volume = CourseVolumeField.GetValue(PostProcessingManager.Instance) as Volume;
                        if (volume != null && volume.enabled)
                        {
                            courseProfile = volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
                        }
                    }
                }

                // Without an enabled course volume, the hole's own profile, or its course's, is the fallback.
                if (courseProfile == null)
                {
                    // An out-of-range hole index leaves the course profile null, so values then
                    // come from the base profile alone.
                    int hole = CourseManager.CurrentHoleGlobalIndex;
                    IList<HoleData> holes = GameManager.AllCourses.allHoles;
                    if (hole >= 0 && hole < holes.Count && holes[hole] != null)
                    {
                        HoleData data = holes[hole];
                        courseProfile = data.PostProcessingVolumeProfileOverride != null
                            ? data.PostProcessingVolumeProfileOverride
                            : data.ParentCourse != null ? data.ParentCourse.VolumeProfile : null;
                    }
                }

                if (GameEvents.CurrentBiome is Biome.DrivingRange)
                {
                    // The driving range is graded from the base profile alone.
                    courseProfile = null;
                }
            }
            catch (Exception e)
            {
                // On failure the course profile is dropped, but a base profile already read is
                // kept.
                courseProfile = null;
                if (GameEvents.InHole)
                {
                    CoreLog.FailedOnce("volumes:course", "Colour grading: couldn't read the course's own volume profile, so it's graded from neutral", e);
                }
            }

            // Both profiles compare by reference, so while neither changes each frame costs only
            // the field reads above.
            if (_courseRead && courseProfile == _courseProfile && baseProfile == _baseProfile)
            {
                return;
            }

            _baseProfile = baseProfile;
            _courseProfile = courseProfile;
            _courseRead = true;
            // Reset before reading, so no value from a previous course survives into one whose
            // profiles leave it unset.
            _courseContrast = _courseSaturation = _courseExposure = _courseTemperature = _courseTint = _courseVignette = 0f;
            _courseBloomThreshold = 0.9f;
            _courseBloomIntensity = 0f;
            // Base first, course second, so any value the course profile overrides replaces the
            // base's.
            ReadProfile(baseProfile);
            ReadProfile(courseProfile);
        }

        private void ReadProfile(VolumeProfile profile)
        {
            if (profile == null)
            {
                return;
            }

            // Only active components, and parameters with their override on, are taken; anything
            // else keeps its reset value.
            if (profile.TryGet(out Bloom bloom) && bloom.active)
            {
                if (bloom.threshold.overrideState)
                {
                    _courseBloomThreshold = bloom.threshold.value;
                }
                if (bloom.intensity.overrideState)
                {
                    _courseBloomIntensity = bloom.intensity.value;
                }
            }

            if (profile.TryGet(out ColorAdjustments color) && color.active)
            {
                if (color.contrast.overrideState)
                {
                    _courseContrast = color.contrast.value;
                }

                if (color.saturation.overrideState)
                {
                    _courseSaturation = color.saturation.value;
                }

                if (color.postExposure.overrideState)
                {
                    _courseExposure = color.postExposure.value;
                }
            }

            if (profile.TryGet(out WhiteBalance white) && white.active)
            {
                if (white.temperature.overrideState)
                {
                    _courseTemperature = white.temperature.value;
                }

                if (white.tint.overrideState)
                {
                    _courseTint = white.tint.value;
                }
            }

            if (profile.TryGet(out Vignette vignette) && vignette.active && vignette.intensity.overrideState)
            {
                _courseVignette = vignette.intensity.value;
            }
        }

        internal void Disable()
        {
            // Volumes and profiles stay alive for the next Apply. Resetting the weight makes depth
            // of field fade in from zero on return instead of resuming.
            if (_main != null)
            {
                _main.enabled = false;
            }

            if (_camera != null)
            {
                _camera.enabled = false;
            }

            _dofWeight = 0f;
        }

        internal void Destroy()
        {
            // After this, the next Update builds a fresh set through EnsureVolumes.
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }

            DestroyProfile(ref _mainProfile);
            DestroyProfile(ref _cameraProfile);
            _root = null;
        }

        /// <summary>The profile keeps the containers we added; they aren't part of the asset and go with it.</summary>
        private static void DestroyProfile(ref VolumeProfile profile)
        {
            if (profile == null)
            {
                return;
            }

            // The ref parameter clears the caller's field, so a second Destroy finds null and does
            // nothing.
            foreach (var component in profile.components)
            {
                if (component != null)
                {
                    UnityEngine.Object.Destroy(component);
                }
            }

            UnityEngine.Object.Destroy(profile);
            profile = null;
        }
    }
}
