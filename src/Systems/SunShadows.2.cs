using System.Collections.Generic;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace LightGreen.Systems;

// Raises the main light's shadow map resolution and shadow distance on the active pipeline
// asset while in a hole, rescaling the cascade splits, and puts the stock values back
// everywhere else.
internal sealed class SunShadows : IFeature
{
    public string Name => "Sun shadows";

    /// <summary>
    /// Stock is kept per asset, so each pipeline asset that was touched gets its own values back.
    /// </summary>
    private readonly Dictionary<UniversalRenderPipelineAsset, Stock> _stock =
        new Dictionary<UniversalRenderPipelineAsset, Stock>();

    private UniversalRenderPipelineAsset _appliedTo;
    private int _appliedResolution = -1;
    /// <summary>
    /// This is the resolution actually written after the raise, not the setting. The game-applied
    /// check compares against it.
    /// </summary>
    private int _appliedResolutionValue = -1;
    private float _appliedDistance = -1f;

    private sealed class Stock
    {
        internal int Resolution;
        internal float Distance;
        internal float Split2;
        internal Vector2 Split3;
        internal Vector3 Split4;
    }

    public void Apply()
    {
        if (!GameEvents.InHole)
        {
            Restore();
            return;
        }
        Update();
    }

    // Called after the game has applied its own settings. Unless the asset still holds the
    // resolution this class wrote, the game's new value becomes the stock one, and the next
    // update applies again.
    internal void OnGameApplied()
    {
        UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
        if (asset != null && _stock.TryGetValue(asset, out Stock stock)
            && (asset != _appliedTo || asset.mainLightShadowmapResolution != _appliedResolutionValue))
        {
            stock.Resolution = asset.mainLightShadowmapResolution;
        }
        // Clearing this makes the next update pass its early return and apply again.
        _appliedTo = null;
    }

    private void Update()
    {
        UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
        if (asset == null) return;
        int resolution = Settings.SunShadowResolution.Value;
        float distance = Settings.SunShadowDistance.Value;
        if (asset == _appliedTo && resolution == _appliedResolution
            && Mathf.Approximately(distance, _appliedDistance)) return;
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
        // Only a raise.
        asset.mainLightShadowmapResolution = resolution > 0
            ? Mathf.Max(resolution, stock.Resolution) : stock.Resolution;
        // Only a raise as well.
        if (distance > 0f && distance > stock.Distance)
        {
            asset.shadowDistance = distance;
            // The cascades are split fractions of that distance, so they are scaled by the
            // ratio to keep the near cascades near their stock range; the outer two scale
            // by its square root. Each is clamped to a sane range.
            float scale = stock.Distance / distance;
            asset.cascade2Split = Mathf.Clamp(stock.Split2 * scale, 0.02f, 0.9f);
            asset.cascade3Split = new Vector2(
                Mathf.Clamp(stock.Split3.x * scale, 0.02f, 0.45f),
                Mathf.Clamp(stock.Split3.y * scale, 0.05f, 0.9f));
            asset.cascade4Split = new Vector3(
                Mathf.Clamp(stock.Split4.x * scale, 0.02f, 0.3f),
                Mathf.Clamp(stock.Split4.y * Mathf.Sqrt(scale), 0.05f, 0.6f),
                Mathf.Clamp(stock.Split4.z * Mathf.Sqrt(scale), 0.1f, 0.9f));
        }
        else
        {
            // A distance setting at or below stock puts back the stock distance and splits.
            RestoreSplits(asset, stock);
        }
        if (_appliedTo != asset || resolution != _appliedResolution
            || !Mathf.Approximately(distance, _appliedDistance))
        {
            Plugin.LogChange("shadows:" + asset.name,
                $"Sun shadows on {asset.name}: {asset.mainLightShadowmapResolution} px, {asset.shadowDistance:0} m "
                + $"(game: {stock.Resolution} px, {stock.Distance:0} m).");
        }
        _appliedTo = asset;
        _appliedResolution = resolution;
        _appliedResolutionValue = asset.mainLightShadowmapResolution;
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
        // Stock is cleared afterwards, so the next hole reads the values present then as stock.
        if (_stock.Count == 0) return;
        foreach (KeyValuePair<UniversalRenderPipelineAsset, Stock> entry in _stock)
        {
            // An asset destroyed since capture compares equal to null and is skipped.
            if (entry.Key == null) continue;
            entry.Key.mainLightShadowmapResolution = entry.Value.Resolution;
            RestoreSplits(entry.Key, entry.Value);
        }
        _stock.Clear();
        _appliedTo = null;
        _appliedResolution = -1;
        _appliedDistance = -1f;
    }
}
