/*
 * Finds materials by a renderer sweep spread over frames, keeps their stock values in a
 * MaterialEdits, and rewrites them from the current biome, time preset and sun. Scan adds toon and
 * water materials as they turn up and terrain materials once a sweep ends, then asks for a full
 * apply. Apply builds a Values snapshot and writes only when it differs from the last one, at most
 * once every 0.1 s unless forced. Rescan resets the scan clock. Restore puts stock values back,
 * empties every list and asks for a fresh sweep.
 */
using System;
using System.Collections.Generic;
using LightGreen.Core;
using LightGreen.Presets;
using UnityEngine;

namespace LightGreen.Systems
{
    /// <summary>
    /// Tints the toon shader's cel shade colours toward the biome's shade tint, tunes water
    /// materials' specular, colour and fresnel to the current sun and horizon, and raises terrain
    /// glitter. Stock values are kept so everything can be put back.
    ///
    /// Materials are found by an incremental renderer sweep: every three seconds for the first
    /// four scans after a rescan, every ten thereafter. Because a completed sweep inventories every
    /// material in the scene, other features can use it instead of walking the scene themselves.
    /// </summary>
    internal sealed class MaterialTuner : IFeature, IMapAware
    {
        private const string ToonShader = "Custom/ToonShader";
        private const string WaterShader = "Water 2.0";

        private readonly EnvironmentController _env;
        private readonly MaterialEdits _edits = new MaterialEdits();
        private readonly List<Material> _toon = new List<Material>();
        private readonly List<Material> _water = new List<Material>();
        private readonly List<Material> _terrain = new List<Material>();
        // Every material the sweep has seen; shared through KnownMaterials.
        private readonly HashSet<Material> _known = new HashSet<Material>();
        private readonly List<Material> _shared = new List<Material>();
        private readonly ObjectSweep<Renderer> _sweep = new ObjectSweep<Renderer>();
        /// <summary>
        /// Counts of materials added during the current sweep only; reset when a sweep starts, and
        /// used to tell whether it found anything new.
        /// </summary>
        private int _sweepToon;
        private int _sweepWater;
        private float _nextScan;
        private float _nextApply;
        private bool _slowScanLogged;
        /// <summary>
        /// How many sweeps have started since the last Rescan; the first four are spaced 3 s apart,
        /// later ones 10 s.
        /// </summary>
        private int _scansSinceRescan;
        /// <summary>
        /// Bypasses both the unchanged-values check and the 0.1 s throttle in Apply; starts true so
        /// the first apply always writes.
        /// </summary>
        private bool _forceApply = true;
        /// <summary>
        /// −100 acts as "no finished sweep" for HasSharedSweep, which needs a non-negative end
        /// time.
        /// </summary>
        private float _lastSweepEnd = -100f;
        private bool _announce;
        /// <summary>
        /// The snapshot last written to the materials; compared with the new one so a static view
        /// costs no writes.
        /// </summary>
        private Values _applied;

        /// <summary>Called for every new material the sweep finds.</summary>
        internal Action<Material> OnMaterialSeen;

        internal MaterialTuner(EnvironmentController env)
        {
            _env = env;
        }

        public string Name => "Materials";
        internal bool Sweeping => _sweep.Running;

        /// <summary>
        /// True while a sweep runs or when one finished within the last 16 seconds.
        /// </summary>
        internal bool HasSharedSweep => _sweep.Running ||
            (_lastSweepEnd >= 0f && Time.unscaledTime - _lastSweepEnd < 16f);

        /// <summary>
        /// Every material the sweep has seen (see <see cref="HasSharedSweep"/>).
        /// </summary>
        internal IReadOnlyCollection<Material> KnownMaterials => _known;

        /// <summary>
        /// Puts every tuned material back and drops them, ahead of a new biome's scene.
        /// </summary>
        internal void Forget()
        {
            // Restore already returns materials to stock and requests a rescan; this also re-arms
            // the once-per-map slow-scan warning.
            Restore();
            _slowScanLogged = false;
        }

        public void OnBiomeChanged()
        {
            Forget();
            Rescan(announce: true);
        }

        public void OnHoleChanged() => Rescan();

        /// <summary>
        /// Ask for a fresh sweep: the rescan clock (3 s for the first four scans, then 10 s) is
        /// reset.
        /// </summary>
        internal void Rescan(bool announce = false)
        {
            // Zeroing _nextScan makes the next Apply in a hole start a sweep at once, and the
            // sentinel hides the old sweep from other features.
            _lastSweepEnd = -100f;
            _nextScan = 0f;
            _scansSinceRescan = 0;
            // OR-ed in so a later plain rescan cannot cancel a pending announcement.
            _announce |= announce;
        }

        public void Apply()
        {
            if (!GameEvents.InHole)
            {
                // Outside a hole every material goes back to stock.
                Restore();
                return;
            }

            long findStart = WorkTiming.Now;
            // A running sweep is continued every Apply, whatever the clock, until it ends.
            if (_sweep.Running || Time.unscaledTime >= _nextScan)
                Scan();
            WorkTiming.Lap(FindStep, findStart);

            BiomePreset biome = PresetStore.ForBiome(GameEvents.CurrentBiome);
            TimePreset time = _env.Current;
            float tintAmount = Settings.ShadowTint.Value;
            float waterAmount = Settings.WaterTuning.Value;
            // Glints scale with the setting, the biome's glints and a halving in VR: setting 1 and
            // biome 0.8 give 0.8 on a flat screen and 0.4 in VR.
            float glints = Settings.IceGlints.Value * biome.glints * (Vr.IsRunning ? 0.5f : 1f);

            // Every value below is a pure function of the environment snapshot, so on a static
            // view the struct matches last frame's and the whole pass stops.
            Color sun = _env.SunColor;
            // Dividing by the largest channel makes that channel 1: a sun of (2, 1, 0.5) becomes
            // (1, 0.5, 0.25). The 0.001 floor keeps a black sun from dividing by zero.
            float peak = Mathf.Max(0.001f, Mathf.Max(sun.r, Mathf.Max(sun.g, sun.b)));
            // The sun's hue at full brightness: its saturation is kept while its brightness is
            // bounded.
            var sunHue = new Color(sun.r / peak, sun.g / peak, sun.b / peak, 1f);

            var val = new Values
            {
                ShadeTint = biome.shadeTint,
                ShadeStrength = Mathf.Clamp01(biome.shadeTintStrength * tintAmount),
                Specular = sunHue * (biome.waterSpecular * waterAmount),
                WaterTint = sunHue,
                WaterFresnel = _env.HorizonColor,
                WaterBlend = Mathf.Clamp01(time.waterTint * waterAmount),
                Glints = glints
            };

            // Equal values return before the throttle; changed values wait until 0.1 s has passed
            // since the last write.
            if (!_forceApply && val.Same(_applied))
                return;
            if (!_forceApply && Time.unscaledTime < _nextApply)
                return;
            _nextApply = Time.unscaledTime + 0.1f;
            _forceApply = false;
            _applied = val;

            long tuneStart = WorkTiming.Now;
            foreach (Material m in _toon)
                if (m != null) ApplyToon(m, val);
            foreach (Material m in _water)
                if (m != null) ApplyWater(m, val);
            foreach (Material m in _terrain)
                if (m != null) ApplyTerrain(m, val);
            WorkTiming.Lap(TuneStep, tuneStart);
        }

        private void Scan()
        {
            if (!_sweep.Running)
            {
                // The interval is counted from the start of a sweep: after a rescan, sweeps begin
                // at 0, 3, 6 and 9 s, then 10 s apart.
                _nextScan = Time.unscaledTime + (_scansSinceRescan++ < 4 ? 3f : 10f);
                // Destroyed materials are pruned only between sweeps, so the lists stay stable
                // while a sweep is adding to them.
                _edits.ForgetDestroyed();
                _known.RemoveWhere(m => m == null);
                _toon.RemoveAll(m => m == null);
                _water.RemoveAll(m => m == null);
                _terrain.RemoveAll(m => m == null);
                _sweepToon = _sweepWater = 0;
                _sweep.Start(FindObjectsInactive.Include);
            }

            // The sweep is split between BeginFrame and EndFrame, and Next yields renderers until
            // this frame's share is done.
            _sweep.BeginFrame();
            while (_sweep.Next(out Renderer r))
            {
                r.GetSharedMaterials(_shared);
                foreach (Material m in _shared)
                {
                    // HashSet.Add returns false for a material already seen, so each material is
                    // classified and announced once until the set is cleared.
                    if (m == null || !_known.Add(m)) continue;
                    OnMaterialSeen?.Invoke(m);
                    Shader sh = m.shader;
                    if (sh == null) continue;
                    string shaderName = sh.name;
                    if (shaderName == ToonShader)
                    {
                        // Player materials share this shader and are left as they are.
                        if (IsPlayerMaterial(m)) continue;
                        AdoptToon(m);
                        _toon.Add(m);
                        _sweepToon++;
                    }
                    else if (shaderName == WaterShader)
                    {
                        // Self-lit fluids are left as authored.
                        if (IsSelfLitFluid(m)) continue;
                        AdoptWater(m);
                        _water.Add(m);
                        _sweepWater++;
                    }
                }
            }
            _shared.Clear();
            // Everything below runs only when EndFrame reports the sweep as finished, which is
            // also when KnownMaterials counts as a complete inventory.
            if (!_sweep.EndFrame())
                return;
            _lastSweepEnd = Time.unscaledTime;

            bool changed = false;
            // Terrain materials are not reached through renderers, so they are collected from the
            // active terrains once per finished sweep; only those with _GlitterStrength are kept.
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                Material m = terrain != null ? terrain.materialTemplate : null;
                if (m == null || _terrain.Contains(m)) continue;
                if (!m.HasProperty("_GlitterStrength")) continue;
                if (!_edits.IsTracked(m)) _edits.AdoptFloat(m, "_GlitterStrength");
                _terrain.Add(m);
                changed = true;
            }

            // The summary is logged only when a sweep found new toon or water materials, so an
            // announcement can wait through sweeps that add nothing.
            if (_sweepToon + _sweepWater > 0)
            {
                changed = true;
                if (_announce)
                {
                    _announce = false;
                    Plugin.Log.LogInfo($"Materials tuned: {_toon.Count} toon, {_water.Count} water, {_terrain.Count} terrain " +
                                       $"(looked through {_sweep.Count} renderers in {_sweep.TotalMs:0.0} ms over {_sweep.Frames} frames).");
                }
            }
            if (changed) _forceApply = true;
            // Once per map: the flag is reset only by Forget.
            if (!_slowScanLogged && _sweep.TotalMs > 8d)
            {
                _slowScanLogged = true;
                Plugin.Log.LogWarning($"Materials: looking for new materials took {_sweep.TotalMs:0.0} ms over {_sweep.Frames} frames " +
                                      $"({_sweep.Count} renderers, {_known.Count} materials). Logged once per map.");
            }
        }

        private void AdoptToon(Material m)
        {
            // A material already tracked keeps its first stock values, so a material found again
            // after clearing is not re-read with tuned colours as stock.
            if (_edits.IsTracked(m)) return;
            _edits.AdoptColor(m, "_1st_ShadeColor");
            _edits.AdoptColor(m, "_2nd_ShadeColor");
        }

        private void AdoptWater(Material m)
        {
            if (_edits.IsTracked(m)) return;
            _edits.AdoptColor(m, "_SpecularColor");
            _edits.AdoptColor(m, "_Color");
            _edits.AdoptColor(m, "_FresnelColor");
        }

        /// <summary>
        /// Tints both cel shade colours toward the biome's shade tint, keeping each one's own
        /// brightness.
        /// </summary>
        private void ApplyToon(Material m, Values v)
        {
            TintShade(m, "_1st_ShadeColor", v);
            TintShade(m, "_2nd_ShadeColor", v);
        }

        /// <summary>
        /// Player materials use camera fade. Those that also use alpha cutoff are told apart by
        /// their name.
        /// </summary>
        private static bool IsPlayerMaterial(Material m)
        {
            // Without camera fade a material is never treated as a player material. With fade and
            // no alpha cutoff it always is. With both, only names starting with Eyes, Eyebrows,
            // Mouth or Cheeks count.
            if (!m.IsKeywordEnabled("_CAMERAFADE_ON")) return false;
            if (!m.IsKeywordEnabled("_ALPHACUTOFFENABLE_ON")) return true;
            string name = m.name;
            return name.StartsWith("Eyes", StringComparison.Ordinal) ||
                   name.StartsWith("Eyebrows", StringComparison.Ordinal) ||
                   name.StartsWith("Mouth", StringComparison.Ordinal) ||
                   name.StartsWith("Cheeks", StringComparison.Ordinal);
        }

        private void TintShade(Material m, string property, Values v)
        {
            if (!m.HasProperty(property)) return;
            Color original = _edits.StockColor(m, property);
            if (v.ShadeStrength <= 0f)
            {
                _edits.SetColor(m, property, original);
                return;
            }
            // The tint is rescaled to the stock colour's luminance before blending. Grey 0.4
            // against a tint of (0.2, 0.3, 0.6), luminance about 0.30, scales the tint by 1.33 to
            // about (0.27, 0.40, 0.80), and ShadeStrength then picks how far to move toward it.
            float originalLum = Luminance(original);
            float targetLum = Mathf.Max(0.001f, Luminance(v.ShadeTint));
            Color scaled = v.ShadeTint * (originalLum / targetLum);
            Color tinted = Color.Lerp(original, scaled, v.ShadeStrength);
            tinted.a = original.a;
            _edits.SetColor(m, property, tinted);
        }

        /// <summary>
        /// Fluids with lava bubbles, or that ignore the scene light, light themselves and are left
        /// alone.
        /// </summary>
        private static bool IsSelfLitFluid(Material m)
        {
            return (m.HasProperty("_LavaBubbleEnabled") && m.GetFloat("_LavaBubbleEnabled") > 0.5f) ||
                   (m.HasProperty("_SceneLightInfluence") && m.GetFloat("_SceneLightInfluence") <= 0.001f);
        }

        private void ApplyWater(Material m, Values v)
        {
            // _SpecularColor is an additive term: the sun's hue is added on top of the stock value.
            if (m.HasProperty("_SpecularColor"))
            {
                Color original = _edits.StockColor(m, "_SpecularColor");
                // Always built from the stock value, never the current one, so repeated applies do
                // not accumulate.
                Color target = original + v.Specular;
                target.a = original.a;
                _edits.SetColor(m, "_SpecularColor", target);
            }
            if (m.HasProperty("_Color"))
            {
                Color original = _edits.StockColor(m, "_Color");
                // Multiplying by the sun hue can only darken or keep each channel, since its
                // largest channel is 1; WaterBlend sets how much of that applies.
                Color target = Color.Lerp(original, original * v.WaterTint, v.WaterBlend);
                target.a = original.a;
                _edits.SetColor(m, "_Color", target);
            }
            if (m.HasProperty("_FresnelColor"))
            {
                Color original = _edits.StockColor(m, "_FresnelColor");
                // Fresnel moves toward the horizon colour at half the blend used for the body
                // colour.
                Color target = Color.Lerp(original, v.WaterFresnel, v.WaterBlend * 0.5f);
                target.a = original.a;
                _edits.SetColor(m, "_FresnelColor", target);
            }
        }

        private void ApplyTerrain(Material m, Values v)
        {
            float stock = _edits.StockFloat(m, "_GlitterStrength");
            // Glints multiply the stock strength: stock 0.5 with glints 0.4 gives 0.7. Max keeps
            // the result from dropping below stock.
            _edits.SetFloat(m, "_GlitterStrength", v.Glints > 0f ? Mathf.Max(stock, stock * (1f + v.Glints)) : stock);
        }

        /// <summary>
        /// Rec. 709 luma weights on the channels as given.
        /// </summary>
        private static float Luminance(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        public void Restore()
        {
            // Read before Stop so a sweep that was interrupted still leads to a rescan.
            bool hadWork = _sweep.Running;
            _sweep.Stop();
            if (_edits.Count == 0 && _toon.Count == 0 && _water.Count == 0 && _terrain.Count == 0 &&
                _known.Count == 0)
            {
                // A sweep cut short still needs a fresh one as soon as a hole is back.
                if (hadWork) Rescan();
                return;
            }
            _edits.Restore();
            _toon.Clear();
            _water.Clear();
            _terrain.Clear();
            _known.Clear();
            // Cleared together with _forceApply so the next hole rewrites every newly found
            // material, even if the values match the old snapshot.
            _applied = default;
            _forceApply = true;
            Rescan();
        }

        private static readonly int FindStep = WorkTiming.Step("Materials: find");
        private static readonly int TuneStep = WorkTiming.Step("Materials: tune");

        private struct Values
        {
            internal Color ShadeTint;
            internal float ShadeStrength;
            internal Color Specular;
            internal Color WaterTint;
            internal Color WaterFresnel;
            internal float WaterBlend;
            internal float Glints;

            /// <summary>
            /// Scalars match within 0.001 and colours within 0.002 summed over channels, so tiny
            /// drifts in the environment do not trigger a rewrite.
            /// </summary>
            internal bool Same(Values o) =>
                Close(ShadeTint, o.ShadeTint) && Mathf.Abs(ShadeStrength - o.ShadeStrength) < 0.001f &&
                Close(Specular, o.Specular) && Close(WaterTint, o.WaterTint) && Close(WaterFresnel, o.WaterFresnel) &&
                Mathf.Abs(WaterBlend - o.WaterBlend) < 0.001f && Mathf.Abs(Glints - o.Glints) < 0.001f;

            /// <summary>
            /// The four channel differences are summed, so one channel alone can move just under
            /// 0.002 before the colours count as different.
            /// </summary>
            private static bool Close(Color a, Color b) =>
                Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) < 0.002f;
        }
    }
}
