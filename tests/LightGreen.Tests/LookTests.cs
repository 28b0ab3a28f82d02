// Jobs 12 to 16: the post-processing volumes, the materials, the sun's shadows, the grass and ambient occlusion,
// through the plugin as the host joins it.
using System.Linq;
using HTraceAO.Rendering.URP.Infrastructure;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

/// <summary>
/// Checks the plugin's changes to the look of a hole, and that loading the menu undoes them.
/// Covered are the priority-2000 volume's colour grading, toon and terrain material values, the URP
/// main light's shadow resolution and distance, the grass draw, and the HTrace ambient occlusion
/// volume and the depth it is given. Values are read from scene objects and from the run's output
/// text.
/// </summary>
public class LookTests
{
    [Fact]
    public void Volumes_grade_on_top_of_the_course_in_a_hole_and_switch_off_outside()
    {
        using var run = new HostRun().Run(Forest, "wait 0.2");
        // The overlay volume is picked out by its priority of 2000; Single fails unless exactly
        // one volume has it.
        Volume main = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Single(v => v.priority == 2000f);
        Assert.True(main.enabled);
        Assert.True(main.sharedProfile.TryGet(out ColorAdjustments color));
        // The course's own contrast is 10; the overlay adds the biome's and the time's offset to it.
        Assert.True(color.contrast.overrideState && color.contrast.value > 10f);

        run.Run(Menu, "wait 0.1");
        Assert.False(main.enabled);
    }

    [Fact]
    public void Materials_are_tuned_in_a_hole_and_put_back_outside()
    {
        using var run = new HostRun().Run(Snow, "wait 0.2");
        Material toon = Renderer("Tree").sharedMaterial, terrain = Object.FindAnyObjectByType<Terrain>().materialTemplate;
        Assert.Contains("Materials tuned: ", run.Output);
        // 0.45, 0.5, 0.4 is the shade colour the menu puts back, so any other value means the
        // tuning ran.
        Assert.NotEqual(new Color(0.45f, 0.5f, 0.4f), toon.GetColor("_1st_ShadeColor"));
        Assert.True(terrain.GetFloat("_GlitterStrength") > 0.5f);

        run.Run(Menu, "wait 0.1");
        Assert.Equal(new Color(0.45f, 0.5f, 0.4f), toon.GetColor("_1st_ShadeColor"));
        Assert.Equal(0.5f, terrain.GetFloat("_GlitterStrength"));
    }

    [Fact]
    public void Sun_shadows_are_raised_in_a_hole_again_after_the_game_applies_its_settings_and_put_back_outside()
    {
        using var run = new HostRun().Run(Forest, "wait 0.2");
        UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
        Assert.Equal(4096, asset.mainLightShadowmapResolution);
        Assert.Equal(200f, asset.shadowDistance);

        // "graphics 1024" makes the game apply its own settings at 1024 px, and the plugin must
        // raise the resolution again and log the game's values beside its own.
        run.Run("graphics 1024", "wait 0.1");
        Assert.Equal(4096, asset.mainLightShadowmapResolution);
        Assert.Contains("4096 px, 200 m (game: 1024 px, 50 m)", run.Output);

        // The game's last resolution is what goes back.
        run.Run(Menu, "wait 0.1");
        // The values restored are the game's last ones, 1024 px and 50 m, not those from before
        // the settings change.
        Assert.Equal(1024, asset.mainLightShadowmapResolution);
        Assert.Equal(50f, asset.shadowDistance);
    }

    [Fact]
    public void Sun_shadows_never_go_below_the_games_resolution()
    {
        using var run = new HostRun();
        Settings.SunShadowResolution.Value = 1024;
        run.Run(Forest, "wait 0.1");
        // Asking for 1024 still leaves 2048, so a setting below the game's own value in this scene
        // does not lower it.
        Assert.Equal(2048, UniversalRenderPipeline.asset.mainLightShadowmapResolution);
    }

    [Fact]
    public void Grass_off_skips_the_grass_batch_draw_until_it_is_on_again()
    {
        using var run = new HostRun().Run(Forest, "grass");
        TerrainGrassRenderer grass = Object.FindAnyObjectByType<TerrainGrassRenderer>();
        // Each "grass" command draws once, and renderedBatches counts the draws that went through.
        Assert.Equal(1, grass.renderedBatches);

        Settings.Grass.Value = false;
        run.Run("wait 0.1", "grass");
        // With the grass off the count stays at 1, so that draw was skipped.
        Assert.Equal(1, grass.renderedBatches);
        Assert.Contains("Grass: hidden (Shading.Grass = false).", run.Output);

        Settings.Grass.Value = true;
        run.Run("wait 0.1", "grass");
        // With the grass on again, the next draw counts.
        Assert.Equal(2, grass.renderedBatches);
    }

    [Fact]
    public void Ambient_occlusion_turns_the_HTrace_volume_on_and_hands_its_pass_the_depth_without_grass()
    {
        // The "show" commands write diagnostic lines to the output, which the asserts below
        // search.
        using var run = new HostRun().Run(Forest, "grass", "ao", "show ao", "show grass");
        Volume volume = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Single(v => v.sharedProfile.Has<HTraceAOVolume>());
        Assert.True(volume.enabled);
        Assert.Contains("Ambient occlusion: worked out without the grass blades.", run.Output);
        Assert.Contains("the GBuffer pass read another depth, the camera depth after it is its own, 1 passes drawn", run.Output);
        // While ambient occlusion is on, the grass material's render queue is 2137; once it is
        // off, the queue is back at 2000.
        Assert.Contains("material Grass queue 2137", run.Output);

        // A value of 0 turns ambient occlusion off, disabling the volume.
        Settings.AmbientOcclusion.Value = 0f;
        run.Run("wait 0.1", "show grass");
        Assert.False(volume.enabled);
        Assert.Contains("material Grass queue 2000", run.Output);
    }

    [Fact]
    public void Ambient_occlusion_keeps_the_camera_depth_while_the_grass_is_hidden()
    {
        using var run = new HostRun().Run(Forest);
        // With the grass hidden there are no blades to leave out, so the GBuffer pass reads the
        // camera depth itself.
        Settings.Grass.Value = false;
        run.Run("wait 0.1", "grass", "ao", "show ao");
        Assert.Contains("the GBuffer pass read the camera depth", run.Output);
    }

    /// <summary>
    /// Single fails unless exactly one renderer has the name.
    /// </summary>
    private static Renderer Renderer(string name) =>
        Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Single(r => r.name == name);
}
