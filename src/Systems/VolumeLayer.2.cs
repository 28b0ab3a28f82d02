using System;
using LightGreen.Core;
using LightGreen.Presets;
using Game.Rendering.Fog;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LightGreen.Systems;

/// <summary>
/// The whole-image look (URP volumes): colour grading, the distance fog, the lens flare, the photo
/// filters, the vignette, night bloom and the focus blur. <see cref="Disable"/> turns the volumes off.
/// </summary>
internal sealed class VolumeLayer : IFeature
{
    /// <summary>
    /// A high priority, so this volume's overrides take precedence over the scene's lower-priority
    /// volumes in the URP blend.
    /// </summary>
    private const float MainPriority = 2000f;       // our global grading
    /// <summary>
    /// One above the grading, so on equal parameters the depth-of-field profile wins.
    /// </summary>
    private const float CameraPriority = 2001f;     // our own depth-of-field profile, above the grading

    private readonly EnvironmentController _env;
    private readonly PhotoFilter _filter;

    // A global volume for the grading and the effects, and a second one for our own depth of field.
    private GameObject _root;
    private Volume _main, _camera;
    private VolumeProfile _mainProfile, _cameraProfile;
    private ColorAdjustments _color;
    private WhiteBalance _white;
    private ScreenSpaceLensFlare _flare;
    private EnvironmentFogOverride _fog;
    private static readonly Color SnowFog = new Color(0.92f, 0.95f, 1f);   // the cold white the fog is drawn toward under snow
    private static readonly Color MistFog = new Color(0.6f, 0.74f, 0.86f);   // the pearl tint the fog is drawn toward under mist
    /// <summary>
    /// Fog distance multipliers at full overcast, split by the snow and mist shares. With no snow
    /// or mist, a stock band of 100 to 400 becomes 50 to 240.
    /// </summary>
    private const float OvercastFogStart = 0.5f;
    private const float OvercastFogEnd = 0.6f;
    private const float SnowFogStart = 0.85f;
    private const float SnowFogEnd = 0.95f;
    private const float SnowFogBlend = 0.9f;
    private const float SnowTemperature = -12f;
    private const float SnowSaturation = -12f;
    private const float MistFogStart = 0.6f;
    private const float MistFogEnd = 0.7f;
    private Vignette _vignette;
    private ChromaticAberration _aberration;
    private Bloom _bloom;
    private ColorLookup _lookup;
    private LensDistortion _distortion;
    private DepthOfField _dof;

    private const float NightBloomThreshold = 0.8f;   // the threshold the city's night pushes bloom down to, at full strength
    private const float NightBloomIntensity = 0.4f;   // the bloom the city's night gets at full strength

    // The course's own bloom intensity, read with its grading.
    private float _courseBloomIntensity;
    private float _dofWeight;   // the depth-of-field volume's weight, eased in and out

    // What the playing course's profile sets, read once per profile change (see ReadCourseIfChanged):
    // our grading is added on top of it.
    private float _courseBloomThreshold = 0.9f;   // a modest floor for before the course has been read
    private VolumeProfile _courseProfile;
    private float _courseContrast, _courseSaturation, _courseExposure, _courseTemperature, _courseTint, _courseVignette;
    private bool _courseRead;
    private float _focusDistance = 20f;   // eased, so a distance that jumps frame to frame doesn't rack the focus

    internal VolumeLayer(EnvironmentController env, PhotoFilter filter)
    {
        _env = env;
        _filter = filter;
    }

    public string Name => "Post-processing";

    public void Apply()
    {
        // Not in a hole: leave the scene to take its own course.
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
        // Order matters here. EnsureVolumes clears _courseRead when it builds, which forces the
        // course read below to run again after a rebuild.
        EnsureVolumes();
        ReadCourseIfChanged();

        _main.enabled = true;
        _camera.enabled = true;

        var timePreset = env.Current;
        // Scales only the biome's and hour's shift. The course's own values always pass through
        // unscaled.
        float depth = Settings.ColorGrading.Value;

        // The grading is whatever the course itself grades the scene with, plus the biome's and the
        // hour's own shift, scaled by the colour grading setting.
        _color.contrast.Override(Mathf.Clamp(_courseContrast + Mathf.Clamp(biome.contrast + timePreset.contrast, -20, 20) * depth, -100, 100));
        // Snowfall greys the picture down and cools it.
        float snowFall = Mathf.Clamp01(env.Overcast) * Mathf.Clamp01(env.Snowy);
        // At full overcast and full snow, snowFall is 1, so the saturation drops by 12 on top of
        // the rest.
        _color.saturation.Override(Mathf.Clamp(_courseSaturation + Mathf.Clamp(biome.saturation + timePreset.saturation, -25, 25) * depth
            + SnowSaturation * snowFall, -100, 100));
        // Exposure has no outer clamp, and ExposureBoost is added outside the colour grading
        // scale.
        _color.postExposure.Override(_courseExposure + Mathf.Clamp(biome.exposure + timePreset.exposure, -0.5f, 0.5f) * depth + env.ExposureBoost);
        // The whole-image warmth or cool, layered on the course's own.
        _white.temperature.Override(Mathf.Clamp(_courseTemperature
            + (biome.temperature + timePreset.temperature) * depth
            + SnowTemperature * snowFall, -100, 100));
        _white.tint.Override(Mathf.Clamp(_courseTint + (biome.tint + timePreset.tint) * depth, -100, 100));

        // Scene distance haze: the stock fog pushed closer with the time preset's multiplier and the
        // biome's own recipe, then pulled in further by the overcast, so every scene goes murky when
        // the weather does.
        float haze = Settings.DistanceHaze.Value;
        float overcast = Mathf.Clamp01(env.Overcast);
        float dim = env.LightScale;  // the hour's own light scale
        // The fog is only overridden when something differs from stock. Otherwise it is switched
        // off and the scene's own fog stands.
        if (haze > 0 || overcast > 0 || Mathf.Abs(dim - 1) > 0.001f)
        {
            if (env.HasScene)
            {
                // At haze 1, a biome fogStart of 0.8 with a fogDistance of 0.5 gives stock × 0.4.
                // Haze 0.5 lands halfway between that and stock.
                float start = Mathf.Lerp(env.StockFogStart, env.StockFogStart * biome.fogStart * timePreset.fogDistance, Mathf.Clamp01(haze));
                float end = Mathf.Lerp(env.StockFogEnd, env.StockFogEnd * biome.fogEnd * timePreset.fogDistance, Mathf.Clamp01(haze));
                float snow = Mathf.Clamp01(env.Snowy), mist = Mathf.Clamp01(env.Misty);
                // The share left to plain overcast. At full snow it is 0, so only the snow
                // multipliers apply.
                float neither = 1 - Mathf.Clamp01(snow + mist);
                // Plain overcast at 0.5 gives Lerp(1, 0.5, 0.5) = 0.75 × start. Full overcast with
                // full snow gives 0.85 × start.
                start *= Mathf.Lerp(1f, OvercastFogStart * neither + SnowFogStart * snow + MistFogStart * mist, overcast);
                end *= Mathf.Lerp(1f, OvercastFogEnd * neither + SnowFogEnd * snow + MistFogEnd * mist, overcast);
                start = Mathf.Max(start, 0f);
                // The end is kept at least one unit past the start.
                end = Mathf.Max(end, start + 1f);  // refuse a collapsed band

                // The fog colour, dimmed by the hour's light scale and blended toward the horizon colour,
                // then greyed under plain overcast, and drawn toward white under snow or pearl under mist.
                float blend = Mathf.Clamp01((biome.fogColorBlend + timePreset.fogColorBlend) * 0.5f * haze);
                Color fogColor = env.StockFogColor;
                // The alpha is kept, so dimming only darkens the colour.
                fogColor = new Color(fogColor.r * dim, fogColor.g * dim, fogColor.b * dim, fogColor.a);
                Color fog = Color.Lerp(fogColor, env.HorizonColor, blend);
                float grey = fog.grayscale * 0.85f;
                // Greys toward 85% of the luminance, by at most 70% under full plain overcast.
                fog = Color.Lerp(fog, new Color(grey, grey, grey, fog.a), 0.7f * overcast * neither);
                // The scene's darkness dims the snow and mist colours, so a night scene's fog doesn't come out like a lit overcast day.
                float snowScale = dim * Mathf.Lerp(1f, 0.3f, Mathf.Clamp01(env.SceneDarkness));
                // Takes the fog's alpha, so the lerp shifts only the colour.
                Color snowColor = SnowFog * snowScale; snowColor.a = fog.a;
                fog = Color.Lerp(fog, snowColor, SnowFogBlend * overcast * snow);
                Color mistColor = MistFog * snowScale; mistColor.a = fog.a;
                fog = Color.Lerp(fog, mistColor, 0.7f * overcast * mist);
                _fog.fogColor.Override(fog);
                _fog.fogStart.Override(start);
                _fog.fogEnd.Override(end);
                _fog.active = true;
            }
            else
            {
                _fog.active = false;
            }
        }
        else
        {
            _fog.active = false;
        }

        // Lens flare: weaker with the sun high, fading out toward the horizon, off in comfort mode.
        float sunDown = 1 - Mathf.InverseLerp(20f, 60f, env.SunElevation);
        // 0 at or below the horizon, full from 3 up. An elevation of 1.5 gives 0.5.
        float notOnHorizon = Mathf.Clamp01(env.SunElevation / 3f);
        float flareIntensity = vrComfort ? 0 : Settings.LensFlare.Value * timePreset.lensFlare * Mathf.Lerp(0.3f, 1f, sunDown) * notOnHorizon;
        _flare.intensity.Override(flareIntensity);
        _flare.tintColor.Override(Color.Lerp(Color.white, env.SunColor, 0.6f));

        // The photo filter's own vignette and aberration, plus the depth of field and our tilt-shift below, are held back in comfort mode like the rest: vignette and aberration read as painted window edges in a headset, tilt-shift is the worst offender there.
        float filterVignette = vrComfort ? 0 : 1;

        // Vignette and chromatic aberration: the stronger of the photo filter's and the settings' own;
        // the vignette takes the filter's colour and smoothness when the filter's is the stronger one.
        var filter = _filter.Active;
        float filterStrength = filter != null ? _filter.Strength : 0f;
        // The course's vignette plus a quarter of the setting.
        float vignetteValue = Mathf.Clamp01(_courseVignette + 0.25f * Settings.Vignette.Value * filterVignette);
        float vignetteFilter = filter != null ? Mathf.Clamp01(filter.vignette) * filterStrength * filterVignette : 0f;
        // Only true when a filter exists, because vignetteValue is never below 0. That makes
        // filter non-null inside this branch.
        if (vignetteFilter > vignetteValue)
        {
            _vignette.intensity.Override(vignetteFilter);
            _vignette.color.Override(filter.vignetteColor);
            _vignette.smoothness.Override(Mathf.Clamp(filter.vignetteSmoothness, 0.05f, 1));
        }
        else
        {
            _vignette.intensity.Override(vignetteValue);
            // Releasing the overrides lets lower-priority volumes, such as the course's, supply
            // the colour and smoothness.
            _vignette.color.overrideState = false;
            _vignette.smoothness.overrideState = false;
        }
        float aberrationFilter = filter != null ? Mathf.Clamp01(filter.aberration) * filterStrength * filterVignette : 0f;
        _aberration.intensity.Override(Mathf.Max(Mathf.Clamp01(0.25f * Settings.ChromaticAberration.Value * filterVignette), aberrationFilter));

        // Lens distortion: the photo filter's own bend, held back in comfort mode like aberration and
        // vignette.
        float distortionAmount = filter != null ? Mathf.Clamp(filter.distortion, -1f, 1f) * filterStrength * filterVignette : 0f;
        // A bend this close to zero is switched off rather than left active.
        if (Mathf.Abs(distortionAmount) > 0.001f)
        {
            _distortion.intensity.Override(distortionAmount);
            // Only a positive bend scales up. An intensity of 0.4 gives a scale of 1.2, and a
            // negative bend leaves it at 1.
            _distortion.scale.Override(1f + 0.5f * Mathf.Max(0f, distortionAmount));
            _distortion.active = true;
        }
        else
        {
            _distortion.active = false;
        }

        // The filter's LUT, blended over the picture at the filter's strength; with no filter the
        // lookup is switched off.
        var lut = _filter.Lut;
        if (lut != null && filterStrength > 0f)
        {
            _lookup.texture.Override(lut);
            _lookup.contribution.Override(filterStrength);
            _lookup.active = true;
        }
        else
        {
            _lookup.active = false;
        }

        // Night: in the city, bloom comes up with the darkness, and the photo filter adds its own.
        float nightBloom = GameEvents.CurrentBiome == Biome.City ? Mathf.Clamp01(env.Darkness * Settings.CityNight.Value) : 0;
        float filterBloom = filter != null ? Mathf.Clamp01(filter.bloom) * filterStrength : 0f;
        if (nightBloom > 0.01f || filterBloom > 0.001f)
        {
            // The night lowers the threshold toward ours, never above the course's own.
            float threshold = Mathf.Lerp(_courseBloomThreshold, Mathf.Min(_courseBloomThreshold, NightBloomThreshold), nightBloom);
            // The filter's own threshold (0.6 where it sets none) pulls it lower at the filter's strength.
            float filterThreshold = filter != null && filter.bloomThreshold > 0f ? filter.bloomThreshold : 0.6f;
            // The Min means the filter can only lower the threshold, never raise it.
            if (filterBloom > 0.001f) threshold = Mathf.Min(threshold, Mathf.Lerp(threshold, filterThreshold, filterStrength));
            _bloom.threshold.Override(threshold);
            // The course's own intensity, or the night's where that is stronger, plus the filter's.
            _bloom.intensity.Override(Mathf.Max(_courseBloomIntensity, NightBloomIntensity * nightBloom) + filterBloom);
        }
        else
        {
            // Released so the course's own bloom applies untouched.
            _bloom.threshold.overrideState = false;
            _bloom.intensity.overrideState = false;
        }

        UpdateDepthOfField(vrComfort);
    }

    /// <summary>
    /// Depth of field on our own volume: in photo mode, or with the tilt-shift camera module, the focus
    /// follows what the camera looks at, and the volume's weight eases in and out.
    /// </summary>
    private void UpdateDepthOfField(bool vrComfort)
    {
        // Named vignette, but it is the target weight of the depth-of-field volume: 0 or 1.
        float vignette = 0f;
        float focalLength = 50;
        float aperture = 5.6f;
        bool photo = false, tiltShift = false;
        // If the camera mode can't be read, both flags stay false and the depth of field eases
        // out. The failure is logged once, and only in a hole.
        try
        {
            photo = PhotoCameraModule.Active;
            tiltShift = CameraModuleController.CurrentModuleType == CameraModuleType.TiltShift;
        }
        catch (Exception e)
        {
            if (GameEvents.InHole) CoreLog.FailedOnce("volumes:camera",
                "Photo mode depth of field and tilt-shift: couldn't read the camera mode", e);
        }

        // Photo mode wins over tilt-shift when both are on.
        if (!vrComfort && photo && Settings.PhotoDepthOfField.Value > 0)
        {
            vignette = 1f;
            focalLength = 100;
            // A setting of 1 gives f/4 and 2 gives f/2. Small settings hit the f/32 cap.
            aperture = Mathf.Clamp(4f / Settings.PhotoDepthOfField.Value, 1f, 32f);
        }
        else if (!vrComfort && tiltShift && Settings.TiltShift.Value > 0)
        {
            vignette = 1f;
            focalLength = 300;
            aperture = Mathf.Clamp(2f / Settings.TiltShift.Value, 1f, 32f);
        }

        var cam = GameManager.Camera;
        if (vignette > 0 && cam != null)
        {
            var t = cam.transform;
            // Hits all layers but ignores triggers. A miss focuses at 200.
            float distance = Physics.Raycast(t.position, t.forward, out var hit, 1500f, -1, QueryTriggerInteraction.Ignore) ? hit.distance : 200f;
            // An ease that doesn't depend on frame rate, on unscaled time so it still runs with
            // time stopped. At 60 fps it moves about 9.5% of the gap per frame.
            _focusDistance = Mathf.Lerp(_focusDistance, distance, 1 - Mathf.Exp(-6 * Time.unscaledDeltaTime));
            // The focus distance is kept above zero.
            _dof.focusDistance.Override(Mathf.Max(0.1f, _focusDistance));
            _dof.focalLength.Override(focalLength);
            _dof.aperture.Override(aperture);
        }

        // A full fade in or out takes 0.6 s of unscaled time.
        _dofWeight = Mathf.MoveTowards(_dofWeight, vignette, Time.unscaledDeltaTime / 0.6f);
        _camera.weight = _dofWeight;
        _dof.active = _dofWeight > 0;
    }

    /// <summary>
    /// Builds the two global volumes once, each with its own profile: the grading and effects, and the
    /// depth of field above it.
    /// </summary>
    private void EnsureVolumes()
    {
        // Built once. Destroy nulls _root, so the next call builds the volumes again.
        if (_root != null) return;

        // Survives scene loads and is never saved with a scene.
        _root = new GameObject("LightGreen volumes") { hideFlags = HideFlags.DontSave };
        UnityEngine.Object.DontDestroyOnLoad(_root);

        _mainProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        _mainProfile.hideFlags = HideFlags.DontSave;
        _main = _root.AddComponent<Volume>();
        _main.isGlobal = true;
        _main.priority = MainPriority;
        _main.weight = 1.0f;
        _main.sharedProfile = _mainProfile;
        // Added with every override off, so only the parameters set through Override take effect.
        _color = _mainProfile.Add<ColorAdjustments>(false);
        _white = _mainProfile.Add<WhiteBalance>(false);
        _flare = _mainProfile.Add<ScreenSpaceLensFlare>(false);
        _fog = _mainProfile.Add<EnvironmentFogOverride>(false);
        _vignette = _mainProfile.Add<Vignette>(false);
        _aberration = _mainProfile.Add<ChromaticAberration>(false);
        _bloom = _mainProfile.Add<Bloom>(false);   // on our own profile, so the scene's own asset is never written to
        _lookup = _mainProfile.Add<ColorLookup>(false);
        _distortion = _mainProfile.Add<LensDistortion>(false);
        // Off until a filter supplies a LUT or a bend.
        _lookup.active = false;
        _distortion.active = false;

        _cameraProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        _cameraProfile.hideFlags = HideFlags.DontSave;
        _camera = _root.AddComponent<Volume>();
        _camera.isGlobal = true;
        _camera.priority = CameraPriority;
        _camera.weight = 0f;   // eased in by UpdateDepthOfField
        _camera.sharedProfile = _cameraProfile;
        _dof = _cameraProfile.Add<DepthOfField>(false);
        _dof.mode.Override(DepthOfFieldMode.Bokeh);

        _courseRead = false;
    }

    /// <summary>
    /// Re-reads the playing course's own profile whenever it changes: only what we add to, and only
    /// where the course overrides it.
    /// </summary>
    private void ReadCourseIfChanged()
    {
        VolumeProfile course = null;
        try
        {
            int index = CourseManager.CurrentHoleGlobalIndex;
            var holes = GameManager.AllCourses.allHoles;
            // The cast uses Unity's equality, which also reports destroyed objects as null.
            if (index >= 0 && index < holes.Count && (UnityEngine.Object)holes[index] != null
                && (UnityEngine.Object)holes[index].ParentCourse != null)
                course = holes[index].ParentCourse.VolumeProfile;
            // The driving range has no course profile to borrow.
            if (GameEvents.CurrentBiome == Biome.DrivingRange) course = null;
        }
        catch (Exception e)
        {
            // A failure counts as no profile, so the grading starts from neutral.
            course = null;
            if (GameEvents.InHole) CoreLog.FailedOnce("volumes:course",
                "Colour grading: couldn't read the course's own volume profile, so it's graded from neutral", e);
        }
        // A reference comparison, so the same profile is read only once, including null after the
        // first read.
        if (_courseRead && course == _courseProfile) return;
        _courseProfile = course;
        _courseRead = true;

        // Reset first, so anything the new profile doesn't override goes back to neutral.
        _courseContrast = _courseSaturation = _courseExposure = _courseTemperature = _courseTint = _courseVignette = 0f;
        _courseBloomThreshold = 0.9f;
        _courseBloomIntensity = 0f;
        if (course == null) return;
        if (course.TryGet(out Bloom bloom) && bloom.active)
        {
            // Only values the course actually overrides are taken. The rest keep their neutral
            // defaults.
            if (bloom.threshold.overrideState) _courseBloomThreshold = bloom.threshold.value;
            if (bloom.intensity.overrideState) _courseBloomIntensity = bloom.intensity.value;
        }
        if (course.TryGet(out ColorAdjustments adjustments) && adjustments.active)
        {
            if (adjustments.contrast.overrideState) _courseContrast = adjustments.contrast.value;
            if (adjustments.saturation.overrideState) _courseSaturation = adjustments.saturation.value;
            if (adjustments.postExposure.overrideState) _courseExposure = adjustments.postExposure.value;
        }
        if (course.TryGet(out WhiteBalance white) && white.active)
        {
            if (white.temperature.overrideState) _courseTemperature = white.temperature.value;
            if (white.tint.overrideState) _courseTint = white.tint.value;
        }
        if (course.TryGet(out Vignette vignette) && vignette.active && vignette.intensity.overrideState)
            _courseVignette = vignette.intensity.value;
    }

    /// <summary>
    /// Everything off: both volumes disabled and the depth-of-field weight reset.
    /// </summary>
    internal void Disable()
    {
        // Disable keeps the objects for the next hole. Destroy is what frees them.
        if (_main != null) _main.enabled = false;
        if (_camera != null) _camera.enabled = false;
        // Reset so the depth of field eases in afresh next time.
        _dofWeight = 0f;
    }

    internal void Destroy()
    {
        // The profiles are assets, not components of _root, so each needs its own Destroy.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        if (_mainProfile != null) UnityEngine.Object.Destroy(_mainProfile);
        if (_cameraProfile != null) UnityEngine.Object.Destroy(_cameraProfile);
        // Clearing _root lets EnsureVolumes rebuild everything.
        _root = null;
    }
}
