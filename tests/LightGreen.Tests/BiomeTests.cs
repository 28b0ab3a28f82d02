// Job 24: biome and hole changes reach the features and the HUD; the biome read from the scene paths.
using System;
using System.Collections.Generic;
using System.Reflection;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

/// <summary>
/// Checks that scene paths map to biomes and that biome and hole changes reach features and the
/// HUD. The first test runs the example host and uses reflection to add a Probe to the plugin's
/// private FeatureHost, so the Probe counts the calls the plugin makes. The other tests call
/// BiomeDetection and FeatureHost directly. SceneManager and Settings are static, so state carries
/// from one test to the next; HostRun turns off parallel runs.
/// </summary>
public class BiomeTests
{
    [Fact]
    public void Biome_and_hole_changes_reach_the_features_and_the_HUD()
    {
        using var run = new HostRun();
        // A speed-boost size of 50 is what later shows up as a scale of 0.5 on the new piece.
        Settings.Hud[(int)HudPart.SpeedBoost].Value = 50;
        run.Run(Forest);
        var probe = new Probe();
        ((FeatureHost)typeof(Plugin).GetField("_features", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run.Host.Plugin)).Add(probe);

        // Leaving the forest for the snow: None in between, as the old scene unloads first.
        run.Run(Snow, "wait 7");
        Assert.Contains("Biome: Snow.", run.Output);
        // The probe was added after the forest loaded, so it counts only the two changes this load
        // makes: to None, then to Snow.
        Assert.Equal(2, probe.Biomes);

        // A piece the game shows after the HUD's scans have ended is sized on the next hole.
        var boost = new GameObject("New Boost", typeof(RectTransform)).AddComponent<SpeedBoostWheelUi>().transform;
        boost.SetParent(GameplayScreenspaceUiCanvas.Instance.transform, false);
        run.Run("wait 1");
        // The wait alone leaves the piece at its starting scale of 1.
        Assert.Equal(1f, boost.localScale.x);
        run.Run("hole");
        Assert.Equal(1, probe.Holes);
        // A size of 50 gives a scale of 0.5, checked to five decimal places.
        Assert.Equal(0.5f, boost.localScale.x, 5);
    }

    [Theory]
    [InlineData("Assets/Scenes/Driving Range.unity", nameof(Biome.DrivingRange))]
    [InlineData("Assets/Scenes/Holes/City/City 2.unity", nameof(Biome.City))]
    [InlineData("Assets/Scenes/Holes/Lava/Lava 1.unity", nameof(Biome.Unknown))]
    [InlineData("Assets/Scenes/Holes/Snow", nameof(Biome.None))]
    [InlineData("Assets/Scenes/Menu.unity", nameof(Biome.None))]
    public void The_biome_comes_from_the_scene_path(string path, string biome) =>
        Assert.Equal(biome, BiomeDetection.FromScenePath(path).ToString());

    [Fact]
    public void A_hole_scene_wins_over_the_driving_range_loaded_before_it()
    {
        // The Single load clears earlier scenes, and the Additive load keeps the driving range
        // loaded next to the snow hole.
        SceneManager.LoadScene("Assets/Scenes/Driving range.unity");
        SceneManager.LoadScene("Assets/Scenes/Holes/Snow/Snow 1.unity", LoadSceneMode.Additive);
        Assert.Equal(Biome.Snow, BiomeDetection.FromLoadedScenes());
        // Loading Menu in Single mode unloads both scenes, so later tests don't start with them
        // loaded.
        SceneManager.LoadScene("Assets/Scenes/Menu.unity");
    }

    [Fact]
    public void A_feature_that_throws_on_a_map_change_is_put_back_and_left_out_from_then_on()
    {
        var features = new FeatureHost();
        var broken = new Probe { Throws = true };
        var fine = new Probe();
        features.Add(broken);
        features.Add(fine);

        // The broken probe throws here. After that it gets one Restore and no Apply or
        // OnHoleChanged, while the fine probe still gets every call.
        features.OnBiomeChanged();
        features.Apply();
        features.OnHoleChanged();
        Assert.Equal((1, 1, 0, 0), (broken.Biomes, broken.Restores, broken.Applies, broken.Holes));
        Assert.Equal((1, 1, 1), (fine.Biomes, fine.Applies, fine.Holes));
    }

    /// <summary>
    /// Counts each call it receives. When Throws is set, OnBiomeChanged throws after counting, so
    /// the failing call is counted too.
    /// </summary>
    private sealed class Probe : IFeature, IMapAware
    {
        internal bool Throws;
        internal int Applies, Restores, Biomes, Holes;

        public string Name => "Probe";
        public void Apply() => Applies++;
        public void Restore() => Restores++;

        public void OnBiomeChanged()
        {
            Biomes++;
            if (Throws) throw new InvalidOperationException("probe");
        }

        public void OnHoleChanged() => Holes++;
    }
}
