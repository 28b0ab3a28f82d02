/*
 * Rebuilds the skybox material and the scene's ambient probe from the environment's state on each
 * Apply call, once Capture has supplied the material and the fog colour. ApplySky runs first. It
 * rebuilds the three sky colours from their stock values and then greys, tints and scales them. It
 * also sets clouds, stars, the disc's size, phase, scatter and direction, and records how far the
 * sky top and the horizon moved in luminance. ApplyAmbient then reads those two deltas and
 * rebuilds the probe from the stock probe it saved. Every material write goes through one
 * MaterialEdits instance, and Restore has it put the stock values back.
 */
using System;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LightGreen.Systems
{
    // The look of the sky above the course. The skybox material's colours,
    // clouds, stars, and sun and moon disc are set from the environment's
    // current state: its time of day, weather and biome. Each value is set
    // against the stock value the material was captured with. The ambient
    // probe follows how much brighter or darker the sky came out.
    //
    // The look is rebuilt when one of its inputs changes, and also every two
    // seconds.
    internal sealed class SkyLook
    {
        /// <summary>
        /// The horizon colour as last written, with the light scale included, or the fog colour
        /// when the material has no _HorizonColor.
        /// </summary>
        internal Color HorizonColor { get; private set; } = Color.grey;

        /// <summary>
        /// Supplies the stock values through StockFloat, StockColor and StockVector. Every material
        /// write in this class goes through it, and Restore calls its Restore.
        /// </summary>
        private readonly MaterialEdits _sky = new MaterialEdits();
        /// <summary>
        /// Null until Capture and again after Restore. While it is null, ApplySky only zeroes the
        /// brightness deltas.
        /// </summary>
        private Material _material;
        /// <summary>
        /// Used for HorizonColor when the material has no _HorizonColor.
        /// </summary>
        private Color _fogColor = Color.grey;

        // The ambient probe as the game left it, and whether it has been changed
        private SphericalHarmonicsL2 _stockProbe;
        private bool _ambientChanged;
        /// <summary>
        /// The inputs the probe was last built from: top delta, horizon delta, ambient scale and a
        /// folded tint value.
        /// </summary>
        private Vector4 _lastSkyKey;
        /// <summary>
        /// Unscaled time after which a changed probe is rebuilt even if its key has not moved.
        /// </summary>
        private float _nextAmbientRefresh;

        // What the sky's look was last built from, and when it is next rebuilt
        // even if nothing has changed
        private SkyState _lastSkyState;
        private bool _hasSkyState;
        private float _nextSkyRefresh;

        // How much the skybox came up and down against stock - the ambient
        // probe follows this
        private float _skyBrightnessDelta;
        private float _horizonBrightnessDelta;

        // Whether the moon is up on this look
        private bool _moonUp;

        // How much of the sky's brightness change reaches the ambient light
        private const float AmbientFromSky = 0.5f;

        // Weights of the overcast, snow and mist skies
        private const float OvercastSkyGrey = 0.7f;
        private const float SnowSkyBlend = 0.9f;
        private const float MistSkyBlend = 0.6f;

        // The game's own sun and moon discs
        private const float GameSunSize = 0.033f;
        private const float GameSunMoonCycle = 0f;
        private const float GameSunScatter = 0.2f;
        /// <summary>
        /// Used only while the moon is up, scaled by how far it has risen.
        /// </summary>
        private const float MoonSize = 0.092f;
        private const float GameMoonCycle = 0.381f;
        private const float GameMoonScatter = 0.329f;

        // The sun elevation over which the moon comes up and the sun disc sets
        private const float MoonRise = 6f;
        /// <summary>
        /// Below this elevation the moved sun's disc shrinks, and at 0 or lower it is gone.
        /// </summary>
        private const float SunRise = 1.5f;

        /// <summary>
        /// The cloud cutoff a fully overcast sky is taken down to. A stock cutoff that is already
        /// lower is kept.
        /// </summary>
        private const float OvercastCloudCutoff = 0.45f;
        /// <summary>
        /// Also the light scale that the snow and mist palettes fall to at full darkness.
        /// </summary>
        private const float CityGlowBlend = 0.25f;

        /// <summary>
        /// Must run before Apply for each new sky material. It reads the current probe as stock and
        /// clears the saved state, so the next ApplySky rebuilds the look.
        /// </summary>
        internal void Capture(Material sky, Color fogColor)
        {
            _material = sky;
            _fogColor = fogColor;
            _stockProbe = RenderSettings.ambientProbe;
            _hasSkyState = false;

            HorizonColor = sky != null && sky.HasProperty("_HorizonColor")
                ? sky.GetColor("_HorizonColor") : fogColor;
        }

        /// <summary>
        /// The sky goes first, because ApplyAmbient reads the brightness deltas that ApplySky
        /// leaves behind.
        /// </summary>
        internal void Apply(EnvironmentController env)
        {
            ApplySky(env);
            ApplyAmbient(env);
        }

        private void ApplySky(EnvironmentController env)
        {
            Material m = _material;
            if (m == null)
            {
                _skyBrightnessDelta = _horizonBrightnessDelta = 0f;
                return;
            }

            // Darkness is stored clamped, so the state compares on the value that is actually
            // used.
            float darkness = Mathf.Clamp01(env.Darkness);

            // Everything the look is built from
            SkyState state = new SkyState
            {
                SkyBlend = env.Current.skyBlend,
                SkyColor = env.Current.skyColor,
                HorizonColor = env.Current.horizonColor,
                SunGlowColor = env.Current.sunGlowColor,
                Night = env.Current.night,
                SunWeight = env.Current.sunWeight,
                Overcast = env.Overcast,
                Snowy = env.Snowy,
                Misty = env.Misty,
                Darkness = darkness,
                LightScale = env.LightScale,
                Biome = GameEvents.CurrentBiome,
                CityNight = Settings.CityNight.Value,
                Stars = Settings.Stars.Value,
                SunMoved = env.SunMoved,
                HasSun = env.Sun != null,
                SunElevation = env.SunElevation,
                SunDirection = env.SunDirection,
                PresetSunDirection = env.PresetSunDirection,
                MoonDirection = env.MoonDirection
            };

            // The look is rebuilt when any of it changes, and every two
            // seconds regardless.
            if (_hasSkyState && state.Equals(_lastSkyState) && Time.unscaledTime < _nextSkyRefresh)
            {
                return;
            }
            _lastSkyState = state;
            _hasSkyState = true;
            _nextSkyRefresh = Time.unscaledTime + 2f;

            // Blend starts from the stock colour, so these three calls reset the colours on every
            // rebuild. The greying, tinting and scaling after them read the material's current
            // colour, and without this reset they would stack up across rebuilds.
            float skyBlend = Mathf.Clamp01(state.SkyBlend);
            Blend(m, "_SkyColor", state.SkyColor, skyBlend);
            Blend(m, "_HorizonColor", state.HorizonColor, skyBlend);
            Blend(m, "_SunGradientColor", state.SunGlowColor, skyBlend);

            float overcast = Mathf.Clamp01(state.Overcast);

            // An overcast sky is greyed. Where snow or mist cover the course,
            // it is greyed less and tinted toward their own palettes instead.
            // Those palettes are dimmed toward night.
            if (overcast > 0f)
            {
                float snow = Mathf.Clamp01(state.Snowy);
                float mist = Mathf.Clamp01(state.Misty);
                // Snow and mist take the grey away between them. For example, overcast 1 with snow
                // 0.4 and no mist gives 0.7 × 0.6 = 0.42 grey and a snow tint of 0.9 × 0.4 = 0.36.
                float grey = OvercastSkyGrey * overcast * (1f - Mathf.Clamp01(snow + mist));
                Grey(m, "_SkyColor", grey);
                Grey(m, "_HorizonColor", grey);
                Grey(m, "_SunGradientColor", grey);

                float snowBlend = SnowSkyBlend * overcast * snow;
                if (snowBlend > 0f)
                {
                    // At darkness 1 the palette is scaled to 0.25 of its day brightness.
                    float lightScale = Mathf.Lerp(1f, CityGlowBlend, darkness);
                    Tint(m, "_SkyColor", SnowSkyTop * lightScale, snowBlend);
                    Tint(m, "_HorizonColor", SnowSkyHorizon * lightScale, snowBlend);
                    Tint(m, "_SunGradientColor", SnowSkyGlow * lightScale, snowBlend);
                }

                float mistBlend = MistSkyBlend * overcast * mist;
                if (mistBlend > 0f)
                {
                    float lightScale = Mathf.Lerp(1f, CityGlowBlend, darkness);
                    Tint(m, "_SkyColor", MistSkyTop * lightScale, mistBlend);
                    Tint(m, "_HorizonColor", MistSkyHorizon * lightScale, mistBlend);
                    Tint(m, "_SunGradientColor", MistSkyGlow * lightScale, mistBlend);
                }
            }

            // Mist halves how much of the overcast reaches the clouds. With a stock cutoff of 0.6,
            // a fully overcast clear sky gets 0.45, and a fully overcast, fully misty one gets
            // 0.525.
            float cloudAmount = overcast * (1f - 0.5f * Mathf.Clamp01(state.Misty));

            if (m.HasProperty("_Cutoff"))
            {
                float stockCutoff = _sky.StockFloat(m, "_Cutoff");
                _sky.SetFloat(m, "_Cutoff", Mathf.Lerp(stockCutoff, Mathf.Min(stockCutoff, OvercastCloudCutoff), cloudAmount));
            }

            if (state.Biome == Biome.City)
            {
                // On a fully dark city night with the setting at 1, the horizon is tinted a
                // quarter of the way to the glow.
                float weight = CityGlowBlend * darkness * Mathf.Clamp01(state.CityNight);
                if (weight > 0.001f)
                {
                    Tint(m, "_HorizonColor", CityGlow, weight);
                }
            }

            float night = Mathf.Clamp01(state.Night);
            float sun = Mathf.Clamp01(state.SunWeight);

            // The stars come in over the later part of the night and are
            // dimmed under an overcast sky.
            float skyNight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 1f, night));
            // This factor also dims the sun scatter, and a fully overcast sky keeps 0.1 of both.
            // At night 0.7, skyNight is SmoothStep of 0.5, which is 0.5.
            float starWeather = 1f - SnowSkyBlend * overcast;
            if (m.HasProperty("_StarsExposure"))
            {
                float stockStars = _sky.StockFloat(m, "_StarsExposure");
                // The stars move from stock toward skyNight by the sun weight, then are scaled by
                // the stars setting and by starWeather.
                float stars = Mathf.Lerp(stockStars, skyNight, sun) * Mathf.Max(0f, state.Stars) * starWeather;
                // A sky with no stock stars keeps none until skyNight rises above zero.
                _sky.SetFloat(m, "_StarsExposure", stockStars > 0f || skyNight > 0f ? stars : stockStars);
            }

            // The moon is up while the moved sun is below the horizon, and it
            // comes up over MoonRise of the sun's elevation.
            _moonUp = state.SunMoved && state.HasSun && sun > 0f && state.SunElevation < 0f;

            // At a sun elevation of -3 the moon is SmoothStep(0.5) = 0.5 of the way up, times the
            // sun weight. From -6 down it is fully up.
            float moonNight = _moonUp
                ? Mathf.SmoothStep(0f, 1f, -state.SunElevation / MoonRise) * sun : 0f;

            // How much of the game's own sun disc takes the place of the stock one
            float sunDay = !_moonUp && state.SunMoved && state.HasSun ? sun : 0f;

            if (m.HasProperty("_SunSize"))
            {
                float stockSun = _sky.StockFloat(m, "_SunSize");

                float sunSize;
                if (_moonUp)
                {
                    sunSize = MoonSize * moonNight;
                }
                else
                {
                    // The disc shrinks away as the sun sets below SunRise.
                    float day = Mathf.Lerp(stockSun, GameSunSize, sunDay);
                    // Only the moved sun shrinks. At an elevation of 0.75 the disc is
                    // SmoothStep(0.5), which is half its day size, and at 0 or below it has no
                    // size.
                    sunSize = state.SunMoved && sun > 0f && state.SunElevation < SunRise
                        ? day * Mathf.SmoothStep(0f, 1f, Mathf.Max(0f, state.SunElevation) / SunRise)
                        : day;
                }

                _sky.SetFloat(m, "_SunSize", sunSize);
            }

            // The disc's phase and fuzziness: the game's moon at night and
            // the game's sun by day.
            if (_moonUp)
            {
                // BlendFloat starts from stock each time, so the moon and sun settings never stack
                // on earlier rebuilds.
                BlendFloat(m, "_MoonCycle", GameMoonCycle, moonNight);
                BlendFloat(m, "_LightFuzziness", GameMoonScatter, moonNight);
            }
            else
            {
                BlendFloat(m, "_MoonCycle", GameSunMoonCycle, sunDay);
                BlendFloat(m, "_LightFuzziness", GameSunScatter, sunDay);
            }

            // The moon's own glow around the disc.
            if (moonNight > 0f && m.HasProperty("_SunGradientColor"))
            {
                // The glow is read after the blend, grey and tints above, so the moon's glow is
                // laid over the weather's colour.
                _sky.SetColor(m, "_SunGradientColor",
                    Color.Lerp(m.GetColor("_SunGradientColor"), MoonGlow, moonNight));
            }

            // The sun's scatter drops with the night, comes back with the
            // moon, and is dimmed under an overcast sky.
            if (m.HasProperty("_SunScatterIntensity"))
            {
                // With night at 1 and no moon the factor is 0.2, and a fully risen moon brings it
                // back to 1.
                _sky.SetFloat(m, "_SunScatterIntensity",
                    _sky.StockFloat(m, "_SunScatterIntensity")
                    * Mathf.Lerp(Mathf.Lerp(1f, 0.2f, night), 1f, moonNight)
                    * starWeather);
            }

            // How much the sky came up or down against stock, before the
            // light scale is applied.
            _skyBrightnessDelta = BrightnessDelta(m, "_SkyColor");
            _horizonBrightnessDelta = BrightnessDelta(m, "_HorizonColor");

            // Scaling comes after the deltas are taken. The probe gets the light scale once,
            // through its own ambient factor, and not a second time through the deltas.
            if (!EnvironmentController.Unscaled(state.LightScale))
            {
                Scale(m, "_SkyColor", state.LightScale);
                Scale(m, "_HorizonColor", state.LightScale);
                Scale(m, "_SunGradientColor", state.LightScale);
            }

            // The disc's direction. It is the moon's direction while the moon
            // is up. Otherwise it turns from the stock direction to the preset
            // sun's direction as the sun weight comes up.
            if (m.HasProperty("_SunDirection") && state.HasSun)
            {
                // The stock direction is the start of the turn, and it is also what is written
                // back when the sun has not moved or has no weight.
                Vector4 stock = _sky.StockVector(m, "_SunDirection");
                if (sun > 0f && state.SunMoved)
                {
                    Vector3 landed = _moonUp ? state.MoonDirection : state.PresetSunDirection;

                    Vector3 dir;
                    // With a partial sun weight the disc turns part way from stock. The moon, or a
                    // full sun weight, takes the target direction outright.
                    if (!_moonUp && sun < 1f)
                    {
                        Vector3 from = new Vector3(stock.x, stock.y, stock.z);
                        // A stock direction of near-zero length cannot be normalised, so the
                        // target is used directly.
                        dir = from.sqrMagnitude > 1e-6f
                            ? Vector3.Slerp(from.normalized, landed, sun)
                            : landed;
                    }
                    else
                    {
                        dir = landed;
                    }

                    // The stock w component is kept.
                    _sky.SetVector(m, "_SunDirection", new Vector4(dir.x, dir.y, dir.z, stock.w));
                }
                else
                {
                    _sky.SetVector(m, "_SunDirection", stock);
                }
            }

            // Read after scaling, so HorizonColor carries the light scale.
            HorizonColor = m.HasProperty("_HorizonColor") ? m.GetColor("_HorizonColor") : _fogColor;
        }

        /// <summary>
        /// Multiplies the current colour, not the stock one, so it relies on the rebuild from stock
        /// having run first. Alpha is kept.
        /// </summary>
        private void Scale(Material sky, string property, float scale)
        {
            if (!sky.HasProperty(property)) return;
            Color c = sky.GetColor(property);
            _sky.SetColor(sky, property, new Color(c.r * scale, c.g * scale, c.b * scale, c.a));
        }

        private void Grey(Material sky, string property, float amount)
        {
            if (!sky.HasProperty(property)) return;
            Color c = sky.GetColor(property);
            // The grey target is the colour's grayscale times 0.9, so full greying lands a tenth
            // below that grayscale.
            float y = c.grayscale * SnowSkyBlend;
            _sky.SetColor(sky, property, Color.Lerp(c, new Color(y, y, y, c.a), amount));
        }

        // Moves a sky colour toward a weather's palette and keeps its alpha.
        private void Tint(Material sky, string property, Color target, float amount)
        {
            if (!sky.HasProperty(property)) return;
            Color c = sky.GetColor(property);
            Color blended = Color.Lerp(c, target, amount);
            blended.a = c.a;
            _sky.SetColor(sky, property, blended);
        }

        // A float blended from its stock value toward a target.
        private void BlendFloat(Material sky, string property, float target, float blend)
        {
            if (!sky.HasProperty(property)) return;
            _sky.SetFloat(sky, property, Mathf.Lerp(_sky.StockFloat(sky, property), target, blend));
        }

        // A colour blended from its stock value toward a target, keeping the
        // stock alpha.
        private void Blend(Material sky, string property, Color target, float blend)
        {
            if (!sky.HasProperty(property)) return;
            Color c = _sky.StockColor(sky, property);
            Color blended = Color.Lerp(c, target, blend);
            blended.a = c.a;
            _sky.SetColor(sky, property, blended);
        }

        // The ambient probe follows how much the sky came up or down. It is
        // scaled by the environment's ambient intensity and tint.
        private void ApplyAmbient(EnvironmentController env)
        {
            // Until this class changes the probe, the game's current probe is taken as stock on
            // every call, so changes the game makes in the meantime are kept.
            if (!_ambientChanged)
                _stockProbe = RenderSettings.ambientProbe;

            // How much the skybox came up and down, relative to stock - never
            // taken down by more than 0.2.
            float topDelta = Mathf.Max(_skyBrightnessDelta, -0.2f);
            float horizonDelta = Mathf.Max(_horizonBrightnessDelta, -0.2f);

            // A negative ambient intensity counts as zero.
            float ambient = Mathf.Max(0f, env.Current.ambientIntensity) * env.LightScale;
            Color tint = env.Current.ambientTint;

            // The probe is rebuilt when any of this changes. While it is
            // changed, it is also rebuilt every two seconds.
            Vector4 key = new Vector4(topDelta, horizonDelta, ambient, tint.r + tint.g * 3.1f + tint.b * 7.3f);
            // The tint enters the key as one weighted sum, so a change in any channel moves it. An
            // unchanged key returns at once while the stock probe is in place, and otherwise until
            // the two-second refresh comes due.
            if ((key - _lastSkyKey).sqrMagnitude < 1e-8f)
            {
                if (!_ambientChanged || Time.unscaledTime < _nextAmbientRefresh)
                {
                    return;
                }
            }

            _lastSkyKey = key;
            _nextAmbientRefresh = Time.unscaledTime + 2f;

            // When nothing has moved, the stock probe is used.
            bool unchanged = Mathf.Abs(topDelta) < 1e-4f && Mathf.Abs(horizonDelta) < 1e-4f
                           && Mathf.Approximately(ambient, 1f)
                           && tint.r > 0.999f && tint.g > 0.999f && tint.b > 0.999f;

            // With everything at rest the saved stock probe goes back once, and later calls read
            // the game's probe again.
            if (unchanged)
            {
                if (_ambientChanged) RenderSettings.ambientProbe = _stockProbe;
                _ambientChanged = false;
                return;
            }

            // The sky's own light. The horizon's change is added all around,
            // and the top's change on top of it comes from above.
            SphericalHarmonicsL2 skyLight = new SphericalHarmonicsL2();
            skyLight.Clear();
            skyLight.AddAmbientLight(Grey(horizonDelta * AmbientFromSky));
            // For a horizon delta of 0.1 and a top delta of 0.3, a grey of 0.05 is added all round
            // and 0.1 more comes from straight up.
            skyLight.AddDirectionalLight(Vector3.up, Grey((topDelta - horizonDelta) * AmbientFromSky), 1f);

            // Both the stock probe and the added sky light are scaled by the ambient intensity,
            // the light scale and the tint.
            SphericalHarmonicsL2 probe = _stockProbe + skyLight;
            float r = ambient * Mathf.Max(0f, tint.r);
            float g = ambient * Mathf.Max(0f, tint.g);
            float b = ambient * Mathf.Max(0f, tint.b);
            // Rows 0 to 2 are the red, green and blue channels, each with nine coefficients.
            for (int i = 0; i < 9; i++)
            {
                probe[0, i] *= r;
                probe[1, i] *= g;
                probe[2, i] *= b;
            }

            RenderSettings.ambientProbe = probe;
            _ambientChanged = true;
        }

        /// <summary>
        /// The luminance of the current colour minus that of the stock colour, or zero when the
        /// material lacks the property.
        /// </summary>
        private float BrightnessDelta(Material sky, string property)
        {
            if (!sky.HasProperty(property)) return 0f;
            return Luminance(sky.GetColor(property)) - Luminance(_sky.StockColor(sky, property));
        }

        private static float Luminance(Color c) { return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b; }
        private static Color Grey(float v) { return new Color(v, v, v, 0f); }

        /// <summary>
        /// Puts every material edit back and forgets the material, so Apply leaves the sky alone
        /// until the next Capture. When sameScene is false, the probe is left to the new scene.
        /// </summary>
        internal void Restore(bool sameScene)
        {
            _sky.Restore();

            // The stock probe belongs to the scene it was read in, so it is
            // put back only there.
            if (sameScene && _ambientChanged) RenderSettings.ambientProbe = _stockProbe;

            // The probe now counts as the game's own, so the next calls read it again as stock.
            _ambientChanged = false;
            _lastSkyKey = Vector4.zero;

            _hasSkyState = false;
            _material = null;
        }

        /// <summary>
        /// Day palettes for snow and mist. ApplySky dims them toward 0.25 with darkness before
        /// tinting.
        /// </summary>
        private static readonly Color SnowSkyTop = new Color(0.62f, 0.76f, 0.97f);
        private static readonly Color SnowSkyHorizon = new Color(0.90f, 0.95f, 1.00f);
        private static readonly Color SnowSkyGlow = new Color(0.95f, 0.97f, 1.00f);
        private static readonly Color MistSkyTop = new Color(0.55f, 0.72f, 0.86f);
        private static readonly Color MistSkyHorizon = new Color(0.70f, 0.82f, 0.90f);
        private static readonly Color MistSkyGlow = new Color(0.85f, 0.92f, 0.95f);
        /// <summary>
        /// Laid over the sun glow colour as the moon rises.
        /// </summary>
        private static readonly Color MoonGlow = new Color(0.028f, 0.046f, 0.052f);

        // The warm glow of a city's lights on the night horizon
        private static readonly Color CityGlow = new Color(0.45f, 0.26f, 0.13f);

        /// <summary>
        /// Everything ApplySky reads from the environment and the settings, kept so that an
        /// unchanged state can skip the rebuild.
        /// </summary>
        private struct SkyState : IEquatable<SkyState>
        {
            internal float SkyBlend;
            internal Color SkyColor, HorizonColor, SunGlowColor;
            internal float Night, SunWeight, Overcast, Snowy, Misty;
            internal float Darkness, LightScale;
            internal Biome Biome;
            internal float CityNight;
            internal float Stars;
            internal bool SunMoved, HasSun;
            internal float SunElevation;
            internal Vector3 SunDirection, PresetSunDirection, MoonDirection;

            public bool Equals(SkyState o)
            {
                // Exact comparisons, so any change to an input, however small, rebuilds the look.
                return SkyBlend == o.SkyBlend && SkyColor == o.SkyColor && HorizonColor == o.HorizonColor
                    && SunGlowColor == o.SunGlowColor && Night == o.Night && SunWeight == o.SunWeight
                    && Overcast == o.Overcast && Snowy == o.Snowy && Misty == o.Misty
                    && Darkness == o.Darkness && LightScale == o.LightScale
                    && Biome == o.Biome && CityNight == o.CityNight && Stars == o.Stars
                    && SunMoved == o.SunMoved && HasSun == o.HasSun && SunElevation == o.SunElevation
                    && SunDirection == o.SunDirection
                    && PresetSunDirection == o.PresetSunDirection && MoonDirection == o.MoonDirection;
            }
        }
    }
}
