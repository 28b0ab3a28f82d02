/*
 * Raises the main light's shadow resolution and distance on the active URP asset while
 * GameEvents.InHole holds, and undoes this otherwise. Apply is the entry point: outside a hole it
 * calls Restore, and inside one it calls Update. Update saves each asset's stock values the first
 * time it sees that asset, and it writes only when the asset or the settings differ from the last
 * write. OnGameApplied takes the game's new resolution as stock and forces the next Update to
 * write again. Restore writes every saved stock value back and then forgets it.
 */
using System.Collections.Generic;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace LightGreen.Systems
{
    // The sun's shadows while a hole is played. The main light's shadow map
    // is raised to the set resolution and never lowered below the game's.
    // The shadow distance is raised to the set distance. The cascade splits
    // are shifted with it, so the closest cascade keeps about the ground it
    // covered before. Everything is put back once the hole is over.
    internal sealed class SunShadows : IFeature
    {
        /// <summary>
        /// Keyed by asset because the active asset can change. An entry stays until Restore.
        /// </summary>
        private readonly Dictionary<UniversalRenderPipelineAsset, Stock> _stock =
            new Dictionary<UniversalRenderPipelineAsset, Stock>();
        private UniversalRenderPipelineAsset _appliedTo;
        /// <summary>
        /// -1 means nothing has been applied, so the first Update never takes the early return.
        /// </summary>
        private int _appliedResolution = -1;
        private float _appliedDistance = -1f;

        public string Name => "Sun shadows";

        public void Apply()
        {
            if (!GameEvents.InHole)
            {
                Restore();
                return;
            }

            Update();
        }

        // The game has applied its own render settings. The resolution it set
        // becomes its stock, and the next update applies everything again.
        internal void OnGameApplied()
        {
            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            // Stock is a class, so setting its Resolution changes the saved entry itself. Only the
            // resolution is taken again; the distance and splits keep the values first saved.
            if (asset != null && asset.supportsMainLightShadows && _stock.TryGetValue(asset, out Stock stock))
            {
                stock.Resolution = asset.mainLightShadowmapResolution;
            }

            // Clearing this defeats the early return in Update, so the next update during a hole
            // writes over the game's values again.
            _appliedTo = null;
        }

        private void Update()
        {
            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            if (asset == null)
            {
                return;
            }

            int resolution = Settings.SunShadowResolution.Value;
            float distance = Settings.SunShadowDistance.Value;
            // Same asset and the same settings as last time, so the asset already holds them.
            if (asset == _appliedTo && resolution == _appliedResolution
                && Mathf.Approximately(distance, _appliedDistance))
            {
                return;
            }

            // Stock is read only the first time an asset is seen, before anything is written to
            // it.
            if (!_stock.TryGetValue(asset, out Stock stock))
            {
                stock = new Stock
                {
                    Resolution = asset.mainLightShadowmapResolution,
                    Distance = asset.shadowDistance,
                    Split2 = asset.cascade2Split,
                    Split3 = asset.cascade3Split,
                    Split4 = asset.cascade4Split
                };
                _stock[asset] = stock;
            }

            // 0 is the off switch. The map is never set below the game's own
            // resolution.
            asset.mainLightShadowmapResolution = resolution > 0
                ? Mathf.Max(resolution, stock.Resolution) : stock.Resolution;

            // Spreading the cascades over a wider distance changes the texel
            // density in every cascade. The cascade splits are shifted so the
            // closest cascade stays about what the stock shadow distance made it.
            if (distance > 0f && distance > stock.Distance)
            {
                asset.shadowDistance = distance;
                // For a stock distance of 50 and a set distance of 150 the scale is 1/3, so a
                // stock cascade2Split of 0.25 becomes about 0.083.
                float scale = stock.Distance / distance;
                asset.cascade2Split = Mathf.Clamp(stock.Split2 * scale, 0.02f, 0.9f);
                asset.cascade3Split = new Vector2(
                    Mathf.Clamp(stock.Split3.x * scale, 0.02f, 0.45f),
                    Mathf.Clamp(stock.Split3.y * scale, 0.05f, 0.9f));
                // The outer two of the four splits shrink by the square root of the scale, so they
                // move in less than the first. For example, 0.3 × 0.577 ≈ 0.17 at a scale of 1/3.
                asset.cascade4Split = new Vector3(
                    Mathf.Clamp(stock.Split4.x * scale, 0.02f, 0.3f),
                    Mathf.Clamp(stock.Split4.y * Mathf.Sqrt(scale), 0.05f, 0.6f),
                    Mathf.Clamp(stock.Split4.z * Mathf.Sqrt(scale), 0.1f, 0.9f));
            }
            else
            {
                // A distance of 0, or one no greater than stock, puts the stock distance and
                // splits back.
                RestoreSplits(asset, stock);
            }

            // The change is logged when the asset or the settings change.
            if (_appliedTo != asset || resolution != _appliedResolution
                || !Mathf.Approximately(distance, _appliedDistance))
            {
                // Reports the values actually written next to the stock ones.
                Plugin.LogChange("shadows:" + asset.name,
                    $"Sun shadows on {asset.name}: {asset.mainLightShadowmapResolution} px, "
                    + $"{asset.shadowDistance:0} m " + $"(game: {stock.Resolution} px, {stock.Distance:0} m).");
            }

            _appliedTo = asset;
            _appliedResolution = resolution;
            _appliedDistance = distance;
        }

        private static void RestoreSplits(UniversalRenderPipelineAsset asset, Stock stock)
        {
            asset.shadowDistance = stock.Distance;
            asset.cascade2Split = stock.Split2;
            asset.cascade3Split = stock.Split3;
            asset.cascade4Split = stock.Split4;
        }

        public void Restore()
        {
            if (_stock.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<UniversalRenderPipelineAsset, Stock> pair in _stock)
            {
                // A destroyed asset compares equal to null under Unity's rules, so it is skipped.
                if (pair.Key == null)
                {
                    continue;
                }

                pair.Key.mainLightShadowmapResolution = pair.Value.Resolution;
                RestoreSplits(pair.Key, pair.Value);
            }

            // With the stock gone, the next hole saves the game's values afresh. The applied
            // markers go back to -1 so that Update writes again.
            _stock.Clear();
            _appliedTo = null;
            _appliedResolution = -1;
            _appliedDistance = -1f;
        }
        /// <summary>
        /// A reference type, so OnGameApplied can update an entry in place.
        /// </summary>
        private sealed class Stock
        {
            public int Resolution;
            public float Distance;
            public float Split2;
            public Vector2 Split3;
            public Vector3 Split4;
        }
    }
}
