using System.Linq;
using LightGreen.Core;
using LightGreen.Presets;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LightGreen.Systems;

/// <summary>
/// Time of day and its atmosphere: the captured scene's sun, sky and fog follow the chosen
/// time or a day cycle that runs by itself. A sun is lit only where the scene has one.
/// </summary>
internal sealed partial class EnvironmentController : IFeature
{
    public string Name => "Time of day";

    private const float HorizonFade = 3f;

    private readonly SkyLook _skyLook = new();
    private Light _sun;
    private Material _skyMaterial;
    private Quaternion _stockSunRotation;
    private Color _stockSunColor;
    private float _stockSunIntensity;
    private bool _captured;
    private int _sceneHandle = -1;
    private bool _hadSun;
    private float _nextSunSearch;
    private bool _sunChanged;
    private TimePreset _from;

    private static readonly int CaptureStep = WorkTiming.Step("Time of day: capture");
    private static readonly int SunSearchStep = WorkTiming.Step("Time of day: sun search");
    private static readonly int BlendStep = WorkTiming.Step("Time of day: blend");
    private static readonly int SunStep = WorkTiming.Step("Time of day: sun");
    private static readonly int SkyStep = WorkTiming.Step("Time of day: sky and ambient");
    private TimePreset _to;
    /// <summary>
    /// -1 means no time is selected, so the next update picks one again.
    /// </summary>
    private TimeOfDay _target = (TimeOfDay)(-1);
    private float _blend = 1f;

    // Where the running day cycle stands, 0..1.
    private float _dayPhase;
    private float _sunScaleApplied = 1f; // what ApplySun last wrote; 1 right after a restore
    private Color _clearSunColor = Color.white;
    private float _clearSunIntensity = 1f;

    /// <summary>
    /// A day that runs itself: one cycle lasts ProgressionMinutes, through the seven main times.
    /// </summary>
    private static readonly TimeOfDay[] DayCycle =
    {
        TimeOfDay.Dawn, TimeOfDay.Morning, TimeOfDay.Noon,
        TimeOfDay.GoldenHour, TimeOfDay.Sunset, TimeOfDay.BlueHour, TimeOfDay.Night,
    };

    private static readonly Color SnowSunTint = new(0.9f, 0.95f, 1f);

    // Brightness beyond this goes to exposure instead of the lights.
    private const float MaxLightBrightening = 1.5f;
    // How much of the sun is kept under overcast, snow and mist.
    private const float OvercastSun = 0.45f;
    private const float SnowSun = 0.85f;
    private const float MistSun = 0.7f;
    public void Apply()
    {
        if (!GameEvents.InHole)
        {
            Restore();
            return;
        }
        Update();
    }

    internal TimePreset Current { get; private set; } = new();
    internal UnityEngine.Light Sun => _sun;
    internal Color SunColor { get; private set; } = Color.white;
    internal float SunElevation { get; private set; } = 45f;
    internal Vector3 SunDirection { get; private set; } = Vector3.up; // toward the sun
    internal Color StockFogColor { get; private set; } = Color.grey;
    internal float StockFogStart { get; private set; }
    internal float StockFogEnd { get; private set; } = 600f;
    internal Color HorizonColor => _skyLook.HorizonColor;
    internal bool SunMoved => _sunChanged;
    internal bool HasScene => _captured;

    /// <summary>
    /// How dark the scene is, 0..1: the larger of the time's own night value and what the
    /// sun's light leaves dark.
    /// </summary>
    internal float Darkness
    {
        get
        {
            bool sunLive = _sun != null && _sun.isActiveAndEnabled;
            // Once the sun has been changed, its clear-sky values count rather than what is lit.
            return sunLive
                ? DarknessOf(_sunChanged ? _clearSunColor : _sun.color,
                    _sunChanged ? _clearSunIntensity : _sun.intensity, true)
                : DarknessOf(Color.black, 0f, false);
        }
    }

    /// <summary>
    /// The darkness judged from the sun as it is lit in the scene, with this controller's own
    /// scaling taken out.
    /// </summary>
    internal float SceneDarkness
    {
        get
        {
            bool haveSun = _sun != null && _sun.isActiveAndEnabled;
            return DarknessOf(haveSun ? _sun.color : Color.black,
                haveSun ? _sun.intensity / _sunScaleApplied : 0f, haveSun);
        }
    }

    private float DarknessOf(Color sunColor, float sunIntensity, bool hasSun)
    {
        // Without a sun the scene counts as dark; otherwise the sun's luminance decides,
        // never below the time's own night value.
        float floorDark = Mathf.Clamp01(Current.night);
        float sunDark = 1f;
        if (hasSun)
        {
            var c = sunColor * sunIntensity;
            // Rec. 709 luma weights.
            float luma = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            // A luma of 0.55 or more counts as fully lit, and 0.2 or less as fully dark. A luma of
            // 0.375 gives 0.5.
            sunDark = Mathf.Clamp01((0.55f - luma) / 0.35f);
        }
        return Mathf.Max(floorDark, sunDark);
    }

    private void SetBrightness(float darkness)
    {
        float day = Mathf.Max(0f, Settings.DayBrightness.Value);
        float night = Mathf.Max(0f, Settings.NightBrightness.Value);
        // Day 1, night 3 and darkness 0.5 give brightness 2. The lights take 1.5 of it, and the
        // rest becomes log2(2 / 1.5) ≈ 0.415 stops of exposure.
        Brightness = Mathf.Lerp(day, night, Mathf.Clamp01(darkness));
        LightScale = Mathf.Min(Brightness, MaxLightBrightening);
        ExposureBoost = Brightness > LightScale && LightScale > 0f ? Mathf.Log(Brightness / LightScale, 2f) : 0f;
    }

    internal float Brightness { get; private set; } = 1f;
    internal float LightScale { get; private set; } = 1f;

    /// <summary>Everything above the light scale is applied as exposure instead of by scaling lights.</summary>
    internal float ExposureBoost { get; private set; }
    /// <summary>
    /// Anything within 0.001 of 1 counts as no scaling.
    /// </summary>
    internal static bool Unscaled(float scale) => Mathf.Abs(scale - 1f) < 0.001f;

    internal float Overcast { get; private set; }
    internal float Snowy { get; private set; }
    internal float Misty { get; private set; }
    internal void SetWeatherSky(float overcast, float snowy, float misty)
    {
        Overcast = overcast;
        Snowy = snowy;
        Misty = misty;
    }
    internal void Update()
    {
        long t = WorkTiming.Now;
        // Capture runs first, because everything after it reads the captured scene. The time is
        // blended before the sun and sky read Current.
        CaptureIfNewScene();
        t = WorkTiming.Lap(CaptureStep, t);
        if (!_captured)
        {
            return;
        }
        UpdateTime();
        t = WorkTiming.Lap(BlendStep, t);
        ApplySun();
        t = WorkTiming.Lap(SunStep, t);
        _skyLook.Apply(this);
        WorkTiming.Lap(SkyStep, t);
    }

    /// <summary>
    /// The next update selects the time again from the reloaded presets.
    /// </summary>
    internal void OnPresetsReloaded() => _target = (TimeOfDay)(-1);

    // --- capture ---------------------------------------------------------

    private static Light FindSun()
    {
        // The lighting settings' sun when it is live; otherwise the brightest active
        // directional light, if the scene has one.
        if (RenderSettings.sun != null && RenderSettings.sun.isActiveAndEnabled)
        {
            return RenderSettings.sun;
        }

        long t = WorkTiming.Now;
        // The full light search runs only when the lighting settings' sun is not live, and it is
        // timed.
        var found = Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
            .Where(l => l.type == LightType.Directional && l.isActiveAndEnabled)
            .OrderByDescending(l => l.intensity)
            .FirstOrDefault();
        WorkTiming.Lap(SunSearchStep, t);
        return found;
    }

    /// <summary>
    /// Re-reads the world whenever the scene, its sky or its sun changes.
    /// </summary>
    private void CaptureIfNewScene()
    {
        int handle = (int)SceneManager.GetActiveScene().handle;
        var skybox = RenderSettings.skybox;
        // A sun that was found and has since been destroyed forces a full recapture.
        bool lostLight = _hadSun && _sun == null;

        if (_captured && handle == _sceneHandle && skybox == _skyMaterial && !lostLight)
        {
            // Scene unchanged: only the cheap search for a scene that adds its sun later runs.
            if (!_hadSun && Time.unscaledTime >= _nextSunSearch)
            {
                _nextSunSearch = Time.unscaledTime + 1f;
                CaptureSun(FindSun());
            }
            return;
        }

        // The previous scene's sun and sky are put back before their references are dropped.
        Restore(); // forget whatever the previous scene had
        _sceneHandle = handle;
        _skyMaterial = skybox;
        CaptureSun(FindSun());
        _nextSunSearch = Time.unscaledTime + 1f;
        StockFogColor = RenderSettings.fogColor;
        StockFogStart = RenderSettings.fogStartDistance;
        StockFogEnd = RenderSettings.fogEndDistance;
        _skyLook.Capture(skybox, StockFogColor);
        _captured = true;
        _target = (TimeOfDay)(-1);
        Plugin.LogChange("hole:lighting",
            $"Scene lighting captured: sun {(_sun != null ? _sun.name : "not found yet")}, " +
            $"sky {(_skyMaterial != null ? _skyMaterial.name : "none")}, " +
            $"fog {StockFogStart:0}-{StockFogEnd:0} m.");
    }

    private void CaptureSun(Light sun)
    {
        if (sun == null)
        {
            return;
        }
        _sun = sun;
        _hadSun = true;
        // The stock values are recorded so RestoreSun can put them back.
        _stockSunRotation = sun.transform.rotation;
        _stockSunColor = sun.color;
        _stockSunIntensity = sun.intensity;
    }

    // --- time ------------------------------------------------------------

    private readonly TimePreset _blended = new();

    private void UpdateTime()
    {
        float day = Settings.ProgressionMinutes.Value;
        if (day > 0f)
        {
            // A 24-minute day is 1440 s per cycle, and each of the seven sections lasts about
            // 205.7 s. The phase wraps at 1.
            _dayPhase = (_dayPhase + Time.deltaTime / (day * 60f)) % 1f;
            float cycle = _dayPhase * DayCycle.Length;
            // The modulo keeps the index in range should cycle round up to the full length.
            int section = Mathf.FloorToInt(cycle) % DayCycle.Length;
            float amount = Mathf.SmoothStep(0f, 1f, cycle - Mathf.Floor(cycle));
            Current = TimePreset.Lerp(PresetStore.ForTime(DayCycle[section]),
                PresetStore.ForTime(DayCycle[(section + 1) % DayCycle.Length]), amount, _blended);
            _target = (TimeOfDay)(-1); // the manual time below starts fresh once the cycle stops
            return;
        }
        var time = Settings.Time.Value;
        if (time != _target)
        {
            // The first selection, with no previous blend, jumps straight to the chosen time.
            bool instant = _target == (TimeOfDay)(-1) && _from == null;
            // The shared blend buffer is overwritten by the blend itself, so a transition that
            // starts from it starts from a copy.
            _from = instant ? PresetStore.ForTime(time)
                : ReferenceEquals(Current, _blended) ? TimePreset.Lerp(Current, Current, 0f) : Current;
            _to = PresetStore.ForTime(time);
            _target = time;
            _blend = instant ? 1f : 0f;
        }
        float seconds = Settings.TransitionSeconds.Value;
        // Zero or negative seconds make every change instant.
        _blend = seconds <= 0f ? 1f : Mathf.Min(1f, _blend + Time.deltaTime / seconds);

        // At a finished blend Current is the preset itself, not the shared buffer.
        Current = _blend >= 1f ? _to : TimePreset.Lerp(_from, _to, Mathf.SmoothStep(0f, 1f, _blend), _blended);
    }

    internal static void StepTime()
    {
        // Steps through the values by number and wraps after the last, so TimeOfDay must run
        // 0..n-1 without gaps.
        int next = ((int)Settings.Time.Value + 1) % System.Enum.GetValues(typeof(TimeOfDay)).Length;
        Settings.Time.Value = (TimeOfDay)next;
    }

    // --- apply -----------------------------------------------------------

    /// <summary>
    /// The scene's own sun, put back - only when it was changed.
    /// </summary>
    private void RestoreSun()
    {
        if (_sun == null || !_sunChanged)
        {
            return;
        }
        _sun.transform.rotation = _stockSunRotation;
        _sun.color = _stockSunColor;
        _sun.intensity = _stockSunIntensity;
        // Back to scale 1 so SceneDarkness does not divide by a stale scale.
        _sunScaleApplied = 1f;
        _sunChanged = false;
    }

    public void Restore()
    {
        // The brightness values reset even when no scene was captured.
        Brightness = LightScale = 1f;
        ExposureBoost = 0f;
        _sunScaleApplied = 1f;
        if (!_captured)
        {
            return;
        }

        // The sky is told whether its scene is still the active one.
        RestoreSun();
        _skyLook.Restore((int)SceneManager.GetActiveScene().handle == _sceneHandle);

        _captured = false;
        _hadSun = false;
        _sun = null;
        _skyMaterial = null;
        _sceneHandle = -1;
    }
}
