using System;
using System.Collections.Generic;
using UnityEngine;
using LightGreen.Core;
using LightGreen.Presets;

namespace LightGreen.Systems
{
    /// <summary>
    /// Tunes the colours of the game's toon, water and terrain materials -- the shade tint, the
    /// water's specular, tint and Fresnel, terrain glitter -- and keeps a list of the materials that
    /// use them. Finding them is a scene sweep, so it only runs when something changed (a new
    /// biome, a new hole) and every few seconds after that.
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
        /// <summary>
        /// Holds every material already looked at, matched or not, so each one is checked once
        /// until Restore clears the set.
        /// </summary>
        private readonly HashSet<Material> _known = new HashSet<Material>();
        /// <summary>
        /// A reused buffer for GetSharedMaterials, so no new list is allocated per renderer.
        /// </summary>
        private readonly List<Material> _shared = new List<Material>();
        private readonly ObjectSweep<Renderer> _sweep = new ObjectSweep<Renderer>();
        private int _sweepToon;
        private int _sweepWater;
        private bool _forceApply = true;
        private float _nextScan;
        private float _nextApply;
        private bool _slowScanLogged;
        private int _scansSinceRescan;
        private bool _announce;
        /// <summary>
        /// The last values actually pushed. Apply compares against these, so a change held back by
        /// the throttle is still pending on the next frame.
        /// </summary>
        private Values _applied;

        private struct Values
        {
            public Color ShadeTint;
            public float ShadeStrength;
            public Color Specular;
            public Color WaterTint;
            public Color WaterFresnel;
            public float WaterBlend;
            public float Glints;

            /// <summary>
            /// Floats match within 0.001. Colours match when their four channel differences sum to
            /// under 0.002.
            /// </summary>
            public bool Same(Values o) =>
                Close(ShadeTint, o.ShadeTint) &&
                Mathf.Abs(ShadeStrength - o.ShadeStrength) < 0.001f &&
                Close(Specular, o.Specular) &&
                Close(WaterTint, o.WaterTint) &&
                Close(WaterFresnel, o.WaterFresnel) &&
                Mathf.Abs(WaterBlend - o.WaterBlend) < 0.001f &&
                Mathf.Abs(Glints - o.Glints) < 0.001f;

            private static bool Close(Color a, Color b) =>
                Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) < 0.002f;
        }

        internal MaterialTuner(EnvironmentController env) { _env = env; }

        public string Name => "Materials";

        internal void Forget()
        {
            Restore();
            // Rearms the slow-scan warning, so it can log once more for the new map.
            _slowScanLogged = false;
        }

        public void OnBiomeChanged()
        {
            Forget();
            // A biome change drops every edit and logs the next finished sweep. A hole change
            // keeps the edits and only rescans.
            Rescan(announce: true);
        }

        public void OnHoleChanged() { Rescan(); }

        internal void Rescan(bool announce = false)
        {
            // Zero makes the next Apply start a sweep at once. _announce is OR-ed, so a plain
            // rescan never cancels a pending announcement.
            _nextScan = 0f;
            _scansSinceRescan = 0;
            _announce |= announce;
        }

        public void Apply()
        {
            if (!GameEvents.InHole) { Restore(); return; }

            // Finding the materials walks every renderer in the scene looking at its shader. Done
            // all at once that is a definite stutter, so it takes a few frames' worth per call and
            // the colours are pushed once it has gone all the way round.
            long stepStarted = WorkTiming.Now;
            if (_sweep.Running || Time.unscaledTime >= _nextScan) Scan();
            WorkTiming.Lap(FindStep, stepStarted);

            BiomePreset biome = PresetStore.ForBiome(GameEvents.CurrentBiome);
            TimePreset time = _env.Current;

            float shadowStrength = Settings.ShadowTint.Value;
            float waterStrength = Settings.WaterTuning.Value;
            float glints = Settings.IceGlints.Value * biome.glints * (Vr.IsRunning ? 0.5f : 1f);

            // Bring the sun colour over at unit brightness so only its hue tints the materials.
            Color sunColor = _env.SunColor;
            // The 0.001 floor avoids dividing by zero for a black sun. A sun of (2, 1.6, 1)
            // becomes (1, 0.8, 0.5).
            float top = Mathf.Max(0.001f, Mathf.Max(sunColor.r, Mathf.Max(sunColor.g, sunColor.b)));
            Color sunHue = new Color(sunColor.r / top, sunColor.g / top, sunColor.b / top, 1f);

            var values = new Values
            {
                ShadeTint = biome.shadeTint,
                ShadeStrength = Mathf.Clamp01(biome.shadeTintStrength * shadowStrength),
                Specular = sunHue * (biome.waterSpecular * waterStrength),
                WaterTint = sunHue,
                WaterFresnel = _env.HorizonColor,
                WaterBlend = Mathf.Clamp01(time.waterTint * waterStrength),
                Glints = glints
            };

            // _forceApply bypasses both the sameness check and the throttle. A real change is
            // pushed at most ten times a second.
            if (!_forceApply && values.Same(_applied)) return;
            // Colours can change every frame while the game fades between times of day. Restyling
            // hundreds of materials every frame is both expensive and pointless.
            if (!_forceApply && Time.unscaledTime < _nextApply) return;
            _nextApply = Time.unscaledTime + 0.1f;
            _forceApply = false;
            _applied = values;

            stepStarted = WorkTiming.Now;
            for (int i = 0; i < _toon.Count; i++)
                if (_toon[i] != null) ApplyToon(_toon[i], values);

            for (int i = 0; i < _water.Count; i++)
                if (_water[i] != null) ApplyWater(_water[i], values);

            for (int i = 0; i < _terrain.Count; i++)
                if (_terrain[i] != null) ApplyTerrain(_terrain[i], values);
            WorkTiming.Lap(TuneStep, stepStarted);
        }

        private void Scan()
        {
            // After a rescan the scene is checked every few seconds for a while, then less often.
            if (!_sweep.Running)
            {
                // Counted from the start of a sweep: the first ten sweeps after a rescan come 3 s
                // apart, and later ones 10 s apart.
                _nextScan = Time.unscaledTime + (_scansSinceRescan++ < 10 ? 3f : 10f);
                // Destroyed Unity objects compare equal to null, so these lines drop materials
                // unloaded since the last sweep.
                _edits.ForgetDestroyed();
                _known.RemoveWhere(m => m == null);
                _toon.RemoveAll(m => m == null);
                _water.RemoveAll(m => m == null);
                _terrain.RemoveAll(m => m == null);
                _sweepToon = 0;
                _sweepWater = 0;
                // The sweep is spread over several frames rather than done at once, so walking every
                // renderer's materials does not hitch a busy scene.
                _sweep.Start(FindObjectsInactive.Include);
            }

            _sweep.BeginFrame();
            while (_sweep.Next(out Renderer renderer))
            {
                renderer.GetSharedMaterials(_shared);
                for (int m = 0; m < _shared.Count; m++)
                {
                    Material mat = _shared[m];
                    // Null or already seen means skip. A material without a shader still enters
                    // the known set and is never looked at again.
                    if (mat == null || !_known.Add(mat)) continue;
                    Shader shader = mat.shader;
                    if (shader == null) continue;

                    string name = shader.name;
                    // Shaders are matched by exact name.
                    if (name == ToonShader)
                    {
                        AdoptToon(mat);
                        _toon.Add(mat);
                        _sweepToon++;
                    }
                    else if (name == WaterShader)
                    {
                        AdoptWater(mat);
                        _water.Add(mat);
                        _sweepWater++;
                    }
                }
            }
            _shared.Clear();
            // Everything below runs only on the frame the sweep reports finished.
            if (!_sweep.EndFrame()) return;

            bool changed = false;
            // Terrain materials come from the active terrains rather than the renderer sweep. Only
            // those exposing _GlitterStrength are kept.
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                Material mat = terrain != null ? terrain.materialTemplate : null;
                if (mat == null || _terrain.Contains(mat)) continue;
                if (!mat.HasProperty("_GlitterStrength")) continue;
                if (!_edits.IsTracked(mat)) _edits.AdoptFloat(mat, "_GlitterStrength");
                _terrain.Add(mat);
                changed = true;
            }

            if (_sweepToon + _sweepWater > 0)
            {
                changed = true;
                if (_announce)
                {
                    _announce = false;
                    Plugin.Log.LogInfo(
                        string.Format(
                            "Materials tuned: {0} toon, {1} water, {2} terrain ",
                            _toon.Count, _water.Count, _terrain.Count) +
                        string.Format(
                            "(looked through {0} renderers in {1:0.0} ms over {2} frames).",
                            _sweep.Count, _sweep.TotalMs, _sweep.Frames));
                }
            }
            // Any newly found material forces the next push even when the values are unchanged, so
            // it gets tuned at once.
            if (changed) _forceApply = true;

            // Warns once when a sweep's total time passes 8 ms; Forget rearms the warning.
            if (!_slowScanLogged && _sweep.TotalMs > 8d)
            {
                _slowScanLogged = true;
                Plugin.Log.LogWarning(
                    string.Format(
                        "Materials: looking for new materials took {0:0.0} ms over {1} frames ",
                        _sweep.TotalMs, _sweep.Frames) +
                    string.Format(
                        "({0} renderers, {1} materials). Logged once per map.", _sweep.Count, _known.Count));
            }
        }

        private void AdoptToon(Material m)
        {
            // A tracked material keeps the stock colours recorded when it was first adopted.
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

        private void ApplyToon(Material m, Values v)
        {
            // Player materials keep their stock shade colours so the figure does not take on the tint.
            Values values = v;
            // Zero strength makes TintShade put back the stock colour.
            if (IsPlayerMaterial(m)) values.ShadeStrength = 0f;

            TintShade(m, "_1st_ShadeColor", values);
            TintShade(m, "_2nd_ShadeColor", values);
        }

        // Player materials have camera fade on; of those with alpha cutoff enabled,
        // only the face parts count.
        private bool IsPlayerMaterial(Material m)
        {
            // Keywords are read from the recorded stock state, not the live material.
            if (!_edits.StockKeyword(m, "_CAMERAFADE_ON")) return false;
            if (!_edits.StockKeyword(m, "_ALPHACUTOFFENABLE_ON")) return true;
            string name = m.name;
            return name.StartsWith("Eyes", StringComparison.Ordinal) ||
                   name.StartsWith("Eyebrows", StringComparison.Ordinal) ||
                   name.StartsWith("Mouth", StringComparison.Ordinal) ||
                   name.StartsWith("Cheeks", StringComparison.Ordinal);
        }

        private void TintShade(Material m, string property, Values v)
        {
            if (!m.HasProperty(property)) return;
            // Each push starts from the stock colour, so repeated pushes never compound.
            Color shade = _edits.StockColor(m, property);

            if (v.ShadeStrength <= 0f) { _edits.SetColor(m, property, shade); return; }

            // Keep the shade's own brightness so material contrast survives, but steer its hue.
            float lum = Luminance(shade);
            // These are the Rec. 709 luma weights. For grey 0.4 and tint (0.5, 0.6, 1): the tint's
            // luminance is about 0.608, the tinted colour about (0.33, 0.39, 0.66), and at
            // strength 0.5 the result is about (0.36, 0.40, 0.53).
            float tintLum = Mathf.Max(0.001f, Luminance(v.ShadeTint));
            Color tinted = v.ShadeTint * (lum / tintLum);

            Color result = Color.Lerp(shade, tinted, v.ShadeStrength);
            result.a = shade.a;
            _edits.SetColor(m, property, result);
        }

        private void ApplyWater(Material m, Values v)
        {
            if (m.HasProperty("_SpecularColor"))
            {
                Color original = _edits.StockColor(m, "_SpecularColor");
                // Specular is added on top of the stock value, and the stock alpha is kept.
                Color result = original + v.Specular;
                result.a = original.a;
                _edits.SetColor(m, "_SpecularColor", result);
            }

            // The water colour is tinted toward the sun's hue by the water blend.
            if (m.HasProperty("_Color"))
            {
                Color original = _edits.StockColor(m, "_Color");
                // At blend 1 the colour becomes the stock colour times the sun hue; at 0 it stays
                // stock.
                Color result = Color.Lerp(original, original * v.WaterTint, v.WaterBlend);
                result.a = original.a;
                _edits.SetColor(m, "_Color", result);
            }

            // The Fresnel colour moves toward the horizon colour at half the water blend.
            if (m.HasProperty("_FresnelColor"))
            {
                Color original = _edits.StockColor(m, "_FresnelColor");
                Color result = Color.Lerp(original, v.WaterFresnel, v.WaterBlend * 0.5f);
                result.a = original.a;
                _edits.SetColor(m, "_FresnelColor", result);
            }
        }

        private void ApplyTerrain(Material m, Values v)
        {
            // Glitter strength only ever goes up from its stock value.
            float stock = _edits.StockFloat(m, "_GlitterStrength");
            // A stock value of 0.5 with glints 0.6 becomes 0.8. For a negative stock value the
            // product is lower, so Max keeps the stock value.
            _edits.SetFloat(m, "_GlitterStrength", v.Glints > 0f ? Mathf.Max(stock, stock * (1f + v.Glints)) : stock);
        }

        private static float Luminance(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        public void Restore()
        {
            bool wasScanning = _sweep.Running;
            _sweep.Stop();
            if (_edits.Count == 0 && _toon.Count == 0 && _water.Count == 0 && _terrain.Count == 0 && _known.Count == 0)
            {
                // With nothing tracked, only an interrupted sweep needs a rescan, so it starts
                // over on the next Apply.
                if (wasScanning) Rescan();
                return;
            }
            // Stock values go back before the lists are dropped. Clearing _applied and forcing the
            // next push mean the next sweep's materials are tuned at once.
            _edits.Restore();
            _toon.Clear();
            _water.Clear();
            _terrain.Clear();
            _known.Clear();
            _applied = default;
            _forceApply = true;
            Rescan();
        }

        private static readonly int FindStep = WorkTiming.Step("Materials: find");
        private static readonly int TuneStep = WorkTiming.Step("Materials: tune");
    }
}
