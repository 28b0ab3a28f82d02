/*
 * Capture must run first to bind the skydome material, the fog fallback and the baseline ambient
 * probe. Apply then runs ApplySky before ApplyAmbient, because ApplySky leaves the sky and horizon
 * brightness deltas in fields that ApplyAmbient reads. ApplySky layers its writes in a fixed
 * order: the environment blend from the stock colours, then weather grey and tints, cloud cutoff,
 * city glow, stars, moon, scatter, light scaling and sun direction. Each helper skips properties
 * the material lacks and writes through _sky, and Restore hands those edits back and drops the
 * material.
 */
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LightGreen.Systems;

// Blends the skydome toward the environment's colours, greys and tints it under weather,
// drives the stars and the night moon disc, and rewrites the ambient probe from the change
// in sky and horizon brightness. The horizon colour is read back from the material after
// every pass, falling back to the fog colour where the sky has none.
internal sealed class SkyLook
{
    private const float OvercastSkyGrey = 0.7f;
    private const float SnowSkyBlend = 0.9f;
    private const float MistSkyBlend = 0.6f;
    private const float MoonSize = 0.092f;
    private const float GameMoonCycle = 0.381f;
    private const float GameMoonScatter = 0.329f;
    private const float MoonRise = 6.0f;
    private const float OvercastCloudCutoff = 0.45f;
    private const float CityGlowBlend = 0.25f;
    private static readonly Color SnowSkyTop = new Color(0.62f, 0.76f, 0.97f);
    private static readonly Color SnowSkyHorizon = new Color(0.90f, 0.95f, 1.00f);
    private static readonly Color SnowSkyGlow = new Color(0.95f, 0.97f, 1.00f);
    private static readonly Color MistSkyTop = new Color(0.55f, 0.72f, 0.86f);
    private static readonly Color MistSkyHorizon = new Color(0.70f, 0.82f, 0.90f);
    private static readonly Color MistSkyGlow = new Color(0.85f, 0.92f, 0.95f);
    private static readonly Color GameMoonGlow = new Color(0.028f, 0.046f, 0.052f, 1f);
    private static readonly Color CityGlow = new Color(0.45f, 0.26f, 0.13f);
    /// <summary>
    /// Every material write goes through this instance. Blend and BlendFloat start from its stock
    /// reads, so each pass begins again from the stock values rather than from the previous pass's
    /// result.
    /// </summary>
    private readonly MaterialEdits _sky = new MaterialEdits();

    private Material _material;
    private Color _fogColor = Color.grey;

    internal Color HorizonColor { get; private set; } = Color.grey;

    internal void Capture(Material sky, Color fogColor)
    {
        _material = sky;
        _fogColor = fogColor;
        // This is the baseline that ApplyAmbient adds to until the probe is first changed.
        _stockProbe = RenderSettings.ambientProbe;
        HorizonColor = sky != null && sky.HasProperty("_HorizonColor")
            ? sky.GetColor("_HorizonColor")
            : fogColor;
    }

    internal void Apply(EnvironmentController env)
    {
        ApplySky(env);
        ApplyAmbient(env);
    }

    private void ApplySky(EnvironmentController env)
    {
        Material sky = _material;
        if (sky == null)
        {
            // Zeroing the deltas means ApplyAmbient sees no sky change, so it can still reach its
            // neutral case.
            _skyBrightnessDelta = _horizonBrightnessDelta = 0f;
            return;
        }
        float blend = Mathf.Clamp01(env.Current.skyBlend);
        Blend(sky, "_SkyColor", env.Current.skyColor, blend);
        Blend(sky, "_HorizonColor", env.Current.horizonColor, blend);
        Blend(sky, "_SunGradientColor", env.Current.sunGlowColor, blend);
        float overcast = Mathf.Clamp01(env.Overcast);
        if (overcast > 0f)
        {
            // Greys go first, snow re-tints them, mist is applied last.
            float snowy = Mathf.Clamp01(env.Snowy);
            float misty = Mathf.Clamp01(env.Misty);
            // Snow and mist take the place of plain grey. For example, overcast 1 with snowy 0.3
            // and misty 0 gives a lift of 0.7 × 0.7 = 0.49, and once snowy + misty reaches 1 the
            // lift is 0.
            float lift = OvercastSkyGrey * overcast * (1f - Mathf.Clamp01(snowy + misty));
            Grey(sky, "_SkyColor", lift);
            Grey(sky, "_HorizonColor", lift);
            Grey(sky, "_SunGradientColor", lift);
            // For example, overcast 0.5 with snowy 1 gives a snow tint weight of 0.9 × 0.5 = 0.45.
            float snow = SnowSkyBlend * overcast * snowy;
            if (snow > 0f)
            {
                // This dims the tint target as darkness rises: darkness 0 keeps it at full
                // strength and darkness 1 scales it to 0.25.
                float cityGlow = Mathf.Lerp(1f, CityGlowBlend, Mathf.Clamp01(env.Darkness));
                Tint(sky, "_SkyColor", SnowSkyTop * cityGlow, snow);
                Tint(sky, "_HorizonColor", SnowSkyHorizon * cityGlow, snow);
                Tint(sky, "_SunGradientColor", SnowSkyGlow * cityGlow, snow);
            }
            float mist = MistSkyBlend * overcast * misty;
            if (mist > 0f)
            {
                // Mist carries a cool tint.
                float cityGlow = Mathf.Lerp(1f, CityGlowBlend, Mathf.Clamp01(env.Darkness));
                Tint(sky, "_SkyColor", MistSkyTop * cityGlow, mist);
                Tint(sky, "_HorizonColor", MistSkyHorizon * cityGlow, mist);
                Tint(sky, "_SunGradientColor", MistSkyGlow * cityGlow, mist);
            }
        }
        // Mist halves how far the cloud cutoff moves.
        float cutoff = overcast * (1f - 0.5f * Mathf.Clamp01(env.Misty));
        // For example, overcast 1 with misty 1 gives 0.5, which moves _Cutoff halfway from its
        // stock value toward 0.45; with no overcast, _Cutoff is written back at stock.
        BlendFloat(sky, "_Cutoff", OvercastCloudCutoff, cutoff);
        // In the city, darkness carries a warm skyglow into the horizon so the roofline
        // stands against it.
        if (GameEvents.CurrentBiome == Biome.City)
        {
            // Both factors are clamped, so the glow weight is at most 0.25. Weights of 0.001 or
            // below skip the tint.
            float glow = CityGlowBlend * Mathf.Clamp01(env.Darkness) * Mathf.Clamp01(Settings.CityNight.Value);
            if (glow > 0.001f) Tint(sky, "_HorizonColor", CityGlow, glow);
        }
        float night = Mathf.Clamp01(env.Current.night);
        // Stars stay off up to night 0.4 and reach full at night 1, easing in between. For
        // example, night 0.7 gives InverseLerp 0.5, and SmoothStep turns that into 0.5.
        float starBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 1f, night));
        // Full overcast leaves only 0.1 of the star exposure; the scatter intensity below uses the
        // same factor.
        float starWeather = 1f - SnowSkyBlend * overcast;
        if (sky.HasProperty("_StarsExposure"))
        {
            float stock = _sky.StockFloat(sky, "_StarsExposure");
            float stars = Mathf.Lerp(stock, 1f, starBlend)
                          * Mathf.Max(0f, Settings.Stars.Value)
                          * starWeather;
            // A negative Stars setting counts as zero.
            _sky.SetFloat(sky, "_StarsExposure", stock > 0f || starBlend > 0f ? stars : stock);
        }
        // With the moved sun below the horizon the disc turns into the moon.
        _moonUp = env.SunMoved && env.Sun != null && env.Current.sunWeight > 0f && env.SunElevation < 0f;
        // The moon fades in as the sun sinks. An elevation of −3 gives SmoothStep(0.5) = 0.5, and
        // −6 or lower gives 1.
        float moon = _moonUp
            ? Mathf.SmoothStep(0f, 1f, -env.SunElevation / MoonRise)
            : 0f;
        if (sky.HasProperty("_SunSize"))
        {
            // While the moon is up, the disc grows from 0 to MoonSize with the fade; otherwise the
            // stock size is written back.
            _sky.SetFloat(sky, "_SunSize", _moonUp
                ? MoonSize * moon
                : _sky.StockFloat(sky, "_SunSize"));
        }
        // With moon at 0, both floats return to their stock values.
        BlendFloat(sky, "_MoonCycle", GameMoonCycle, moon);
        BlendFloat(sky, "_LightFuzziness", GameMoonScatter, moon);
        if (moon > 0f && sky.HasProperty("_SunGradientColor"))
        {
            _sky.SetColor(sky, "_SunGradientColor",
                          Color.Lerp(sky.GetColor("_SunGradientColor"), GameMoonGlow, moon));
        }
        // Night turns the scatter down unless the moon is up, and weather scales it down.
        if (sky.HasProperty("_SunScatterIntensity"))
        {
            // The multiplier is 1 by day and falls to 0.2 at full night with no moon, and a full
            // moon fade brings it back to 1. For example, night 1 with moon 0 and overcast 0.5
            // gives 0.2 × 0.55 = 0.11 of stock.
            _sky.SetFloat(sky, "_SunScatterIntensity",
                          _sky.StockFloat(sky, "_SunScatterIntensity")
                          * Mathf.Lerp(Mathf.Lerp(1f, 0.2f, night), 1f, moon)
                          * starWeather);
        }
        // The deltas are taken before the LightScale pass below, and ApplyAmbient applies
        // LightScale itself through its scale factor.
        _skyBrightnessDelta = BrightnessDelta(sky, "_SkyColor");
        _horizonBrightnessDelta = BrightnessDelta(sky, "_HorizonColor");
        if (!EnvironmentController.Unscaled(env.LightScale))
        {
            Scale(sky, "_SkyColor", env.LightScale);
            Scale(sky, "_HorizonColor", env.LightScale);
            Scale(sky, "_SunGradientColor", env.LightScale);
        }
        // The sky's sun direction follows the moved sun, or points at the moon opposite it.
        if (sky.HasProperty("_SunDirection") && env.Sun != null)
        {
            Vector4 stock = _sky.StockVector(sky, "_SunDirection");
            // While the moon is up, the direction points opposite the sun transform's forward
            // vector; otherwise it uses env.SunDirection.
            Vector3 moonward = _moonUp
                ? -env.Sun.transform.forward
                : env.SunDirection;
            // The stock w component is always kept, and if the sun has not moved the whole stock
            // vector is written back.
            _sky.SetVector(sky, "_SunDirection", env.SunMoved
                ? new Vector4(moonward.x, moonward.y, moonward.z, stock.w)
                : stock);
        }
        // This is read after scaling, so callers see the colour actually written, or the fog
        // colour if the material has no horizon property.
        HorizonColor = sky.HasProperty("_HorizonColor") ? sky.GetColor("_HorizonColor") : _fogColor;
    }

    private void Scale(Material sky, string property, float scale)
    {
        if (!sky.HasProperty(property)) return;
        Color c = sky.GetColor(property);
        // Only RGB is scaled and alpha is kept. This reads the live colour, so it acts on
        // everything written earlier in the pass.
        _sky.SetColor(sky, property, new Color(c.r * scale, c.g * scale, c.b * scale, c.a));
    }

    // Moves the live colour toward a dimmed grey of itself as 'amount' rises.
    private void Grey(Material sky, string property, float amount)
    {
        if (!sky.HasProperty(property)) return;
        Color c = sky.GetColor(property);
        // The grey target is the colour's greyscale times 0.9, so 0.5 becomes 0.45, which darkens
        // the sky slightly as well as draining it.
        float g = c.grayscale * SnowSkyBlend;
        Color grey = Color.Lerp(c, new Color(g, g, g, c.a), amount);
        _sky.SetColor(sky, property, grey);
    }

    private void Tint(Material sky, string property, Color target, float amount)
    {
        if (!sky.HasProperty(property)) return;
        Color c = sky.GetColor(property);
        // This lerps from the live colour, so each tint layers on the grey and on any earlier tint
        // from the same pass. Alpha is left as it was.
        Color whitened = Color.Lerp(c, target, amount);
        whitened.a = c.a;
        _sky.SetColor(sky, property, whitened);
    }

    private void BlendFloat(Material sky, string property, float target, float blend)
    {
        if (!sky.HasProperty(property)) return;
        // A blend of 0 writes the stock value back, which is how weather and moon effects fade
        // out.
        _sky.SetFloat(sky, property, Mathf.Lerp(_sky.StockFloat(sky, property), target, blend));
    }

    private void Blend(Material sky, string property, Color target, float blend)
    {
        if (!sky.HasProperty(property)) return;
        Color stock = _sky.StockColor(sky, property);
        Color value = Color.Lerp(stock, target, blend);
        // Alpha always stays at the stock value, whatever the target's alpha.
        value.a = stock.a;
        _sky.SetColor(sky, property, value);
    }

    // The ambient probe is the stock probe plus a hemisphere drawn from the sky and horizon
    // brightness changes, then tinted and scaled. When nothing differs from stock, the
    // stock probe is put back.
    private bool _ambientChanged;
    private SphericalHarmonicsL2 _stockProbe;
    /// <summary>
    /// This caches the last inputs written, so ApplyAmbient can skip rebuilding the probe when
    /// nothing has changed.
    /// </summary>
    private Vector4 _lastSkyKey;
    /// <summary>
    /// Unscaled time after which an unchanged, non-stock probe is written again.
    /// </summary>
    private float _nextAmbientRefresh;
    private float _skyBrightnessDelta;
    private float _horizonBrightnessDelta;
    private bool _moonUp;
    private const float AmbientFromSky = 0.5f;

    private void ApplyAmbient(EnvironmentController env)
    {
        // While the probe is untouched, any outside change to it becomes the new baseline; once
        // this class has written the probe, its own result is never taken as stock.
        if (!_ambientChanged) _stockProbe = RenderSettings.ambientProbe;
        // Deltas are floored at −0.2, which limits how far a darkened sky can pull the ambient
        // down.
        float sky = Mathf.Max(_skyBrightnessDelta, -0.2f);
        float horizon = Mathf.Max(_horizonBrightnessDelta, -0.2f);
        float scale = Mathf.Max(0f, env.Current.ambientIntensity) * env.LightScale;
        Color tint = env.Current.ambientTint;
        // The tint is folded into one number with weights 1, 3.1 and 7.3, so the key only has to
        // compare four values.
        Vector4 key = new Vector4(sky, horizon, scale,
                                  tint.r + tint.g * 3.1f + tint.b * 7.3f);
        // When the inputs are unchanged, the call returns at once if the probe is still stock. If
        // the probe has been modified, it returns only until the 2‑second refresh comes due, so a
        // modified probe is rewritten at least that often.
        if ((key - _lastSkyKey).sqrMagnitude < 1e-8f
            && (!_ambientChanged || Time.unscaledTime < _nextAmbientRefresh))
        {
            return;
        }
        _lastSkyKey = key;
        _nextAmbientRefresh = Time.unscaledTime + 2f;
        // Neutral means no sky or horizon change, a scale of 1 and a white tint.
        bool neutral = Mathf.Abs(sky) < 0.0001f && Mathf.Abs(horizon) < 0.0001f
                       && Mathf.Approximately(scale, 1f)
                       && tint.r > 0.999f && tint.g > 0.999f && tint.b > 0.999f;
        if (neutral)
        {
            if (_ambientChanged) RenderSettings.ambientProbe = _stockProbe;
            _ambientChanged = false;
            return;
        }
        var drawn = new SphericalHarmonicsL2();
        drawn.Clear();
        // For example, sky 0.2 and horizon 0.1 add a uniform grey of 0.05 and a further 0.05
        // lighting from straight up.
        drawn.AddAmbientLight(Grey(horizon * AmbientFromSky));
        drawn.AddDirectionalLight(Vector3.up, Grey((sky - horizon) * AmbientFromSky), 1f);
        SphericalHarmonicsL2 blended = _stockProbe + drawn;
        float r = scale * Mathf.Max(0f, tint.r);
        float g = scale * Mathf.Max(0f, tint.g);
        float b = scale * Mathf.Max(0f, tint.b);
        // An L2 probe has 9 coefficients per colour channel, with rows 0 to 2 for red, green and
        // blue. The stock part is scaled too, so the tint and scale apply to the whole probe.
        for (int band = 0; band < 9; band++)
        {
            blended[0, band] *= r;
            blended[1, band] *= g;
            blended[2, band] *= b;
        }
        RenderSettings.ambientProbe = blended;
        _ambientChanged = true;
    }

    private float BrightnessDelta(Material sky, string property)
    {
        if (!sky.HasProperty(property)) return 0f;
        return Luminance(sky.GetColor(property))
               - Luminance(_sky.StockColor(sky, property));
    }

    private static float Luminance(Color c)
    {
        // These are the Rec. 709 luminance weights.
        return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
    }

    private static Color Grey(float v)
    {
        return new Color(v, v, v, 0f);
    }

    internal void Restore(bool sameScene)
    {
        _sky.Restore();
        // On a scene change the saved probe is not written back; the flag is still cleared.
        if (sameScene && _ambientChanged) RenderSettings.ambientProbe = _stockProbe;
        _ambientChanged = false;
        // Clearing the key forces the next pass to compare against zero rather than against stale
        // inputs.
        _lastSkyKey = Vector4.zero;
        _material = null;
    }
}
