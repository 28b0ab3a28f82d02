// Job 7, the photo filter: FilterKey steps the filters, and a .cube's colour table reaches the ColorLookup.
// Then the rules the table rests on: the strip layout and stages of LutBuilder, and the clamps of FilterStore.ToSpec.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LightGreen.Core;
using LightGreen.Presets;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

public class PhotoFilterTests
{
    [Fact]
    public void FilterKey_steps_the_filters_and_a_cube_s_table_reaches_the_ColorLookup()
    {
        // Beside the stock filters: a .cube that swaps red and blue, and a broken .cube.
        using var run = new HostRun(config =>
        {
            Directory.CreateDirectory(Path.Combine(config, "LightGreen.filters"));
            File.WriteAllText(Path.Combine(config, "LightGreen.filters", "Swap.cube"),
                "TITLE \"Swap\"\nLUT_3D_SIZE 2\n0 0 0\n0 0 1\n0 1 0\n0 1 1\n1 0 0\n1 0 1\n1 1 0\n1 1 1\n");
            File.WriteAllText(Path.Combine(config, "LightGreen.filters", "Broken.cube"), "LUT_3D_SIZE 2\n0 0 0\n1 1\n");
        }).Run(Forest, "F11");
        Assert.Contains("Photo filter: Mono (FilterKey).", run.Output);
        Until(run, "Photo filter: Mono (32³ colour table).");
        Assert.True(Lookup().active);

        // Back from Mono: None, then round to the last, Swap.
        run.Run("Shift+F11", "Shift+F11");
        Assert.Contains("Photo filter: Swap (FilterKey with Shift).", run.Output);
        Until(run, "Photo filter: Swap (32³ colour table).");
        Assert.Equal(new Color(0f, 0f, 1f), Red());
        run.Run("Shift+F11");
        Until(run, "Photo filter: Broken (32³ colour table).");
        Assert.Contains("couldn't read Broken.cube (line 3: expected three numbers (r g b), found \"1 1\"); using the filter without it.", run.Output);
        Assert.Equal(new Color(1f, 0f, 0f), Red());

        // An unknown name in the .cfg, once the key's delayed save is done; the key then starts from None.
        run.Run("wait 2");
        File.WriteAllText(run.ConfigFile, File.ReadAllText(run.ConfigFile).Replace("Filter = Broken", "Filter = Nope"));
        Until(run, "Photo filter \"Nope\" isn't in LightGreen.filters.json or the LightGreen.filters folder; showing none.");
        Assert.False(Lookup().active);
        run.Run("F11");
        Assert.Contains("Photo filter: Mono (FilterKey).", run.Output.Substring(run.Output.LastIndexOf("showing none.")));
    }

    [Fact]
    public void Fill_lays_the_table_out_as_green_rows_of_blue_blocks_of_red_runs()
    {
        var strip = new Rgb[4 * 4 * 4];
        LutBuilder.Fill(new FilterSpec(), 4, strip);
        // The point r=1, g=2, b=3 at 2*16 + 3*4 + 1; a neutral spec leaves it as it is.
        Rgb point = strip[45];
        Assert.Equal((1 / 3f, 2 / 3f, 1f), (point.R, point.G, point.B));
        Assert.Throws<ArgumentException>(() => LutBuilder.Fill(new FilterSpec(), 4, new Rgb[63]));
    }

    [Fact]
    public void Each_stage_changes_a_colour_as_its_comment_says()
    {
        Rgb Apply(FilterSpec spec, float r, float g, float b) => LutBuilder.Apply(spec, new Rgb(r, g, b));
        void Same(Rgb c, float r, float g, float b)
        {
            Assert.Equal(r, c.R, 3);
            Assert.Equal(g, c.G, 3);
            Assert.Equal(b, c.B, 3);
        }

        Same(Apply(new FilterSpec { ChannelMixer = new float[8] }, 0.2f, 0.4f, 0.6f), 0.2f, 0.4f, 0.6f);   // not nine: ignored
        Same(Apply(new FilterSpec { Warmth = 1f, Tint = 1f }, 0.5f, 0.5f, 0.5f), 0.575f, 0.44f, 0.425f);
        Same(Apply(new FilterSpec { Contrast = 1f }, 0.7f, 0.5f, 0.3f), 0.9f, 0.5f, 0.1f);                // pivots on 0.5
        Same(Apply(new FilterSpec { Saturation = -1f }, 1f, 0f, 0f), 0.2126f, 0.2126f, 0.2126f);           // grey at luminance
        // The red curve reads what the master curve gave: 0.25 → 0.5 → 1.
        var doubled = Curve.FromPairs(new[] { 0f, 0f, 0.5f, 1f });
        Same(Apply(new FilterSpec { Master = doubled, Red = doubled }, 0.25f, 0.25f, 0.25f), 1f, 0.5f, 0.5f);
        // Mid grey split colours change nothing; black shadows darken by soft light: 0.1 → 0.01.
        Same(Apply(new FilterSpec { SplitShadows = new Rgb(0.5f, 0.5f, 0.5f), SplitHighlights = new Rgb(0.5f, 0.5f, 0.5f), SplitStrength = 1f }, 0.2f, 0.2f, 0.2f), 0.2f, 0.2f, 0.2f);
        Same(Apply(new FilterSpec { SplitHighlights = new Rgb(1f, 1f, 1f), SplitStrength = 1f }, 0.1f, 0.1f, 0.1f), 0.01f, 0.01f, 0.01f);
        // Luminance 0.75 on three stops lies halfway between the second and the third.
        Same(Apply(new FilterSpec { Gradient = new[] { new Rgb(0f, 0f, 0f), new Rgb(1f, 0f, 0f), new Rgb(1f, 1f, 0f) }, GradientStrength = 1f }, 0.75f, 0.75f, 0.75f), 1f, 0.5f, 0f);
        Same(Apply(new FilterSpec { Fade = 0.2f }, 0f, 1f, 0.5f), 0.2f, 1f, 0.6f);
        Same(Apply(new FilterSpec { Posterize = 4 }, 0.4f, 0.9f, 0f), 1 / 3f, 1f, 0f);
    }

    [Fact]
    public void ToSpec_keeps_each_value_in_its_range_and_drops_what_cannot_be_used()
    {
        FilterSpec spec = FilterStore.ToSpec(new PhotoFilterPreset
        {
            channelMixer = new[] { 1f, 0f, 0f, 0f, float.NaN, 0f, 0f, 0f, 1f },
            warmth = 3f,
            contrast = float.PositiveInfinity,
            fade = -1f,
            splitHighlights = new Color(2f, -1f, 0.5f),
            gradient = new[] { new Color(1f, 0f, 0f) },
            posterize = 100,
        }, null);
        Assert.Null(spec.ChannelMixer);
        Assert.Equal((1f, 0f, 0f), (spec.Warmth, spec.Contrast, spec.Fade));
        Assert.Equal((1f, 0f, 0.5f), (spec.SplitHighlights.R, spec.SplitHighlights.G, spec.SplitHighlights.B));
        Assert.Null(spec.Gradient);
        Assert.Equal(64, spec.Posterize);
        Assert.Equal(0, FilterStore.ToSpec(new PhotoFilterPreset { posterize = 1 }, null).Posterize);
    }

    /// <summary>
    /// Runs frames until the text shows: the table and the .cube reads are worked out off the game
    /// thread, in real time, while the host's frames run as fast as they can.
    /// </summary>
    private static void Until(HostRun run, string text)
    {
        var clock = Stopwatch.StartNew();
        while (!run.Output.Contains(text) && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            run.Run("wait 0.1");
            Thread.Sleep(10);
        }
        Assert.Contains(text, run.Output);
    }

    /// <summary>The ColorLookup of LightGreen's own volume.</summary>
    private static ColorLookup Lookup() =>
        UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)
            .Single(v => v.name == "LightGreen volumes" && v.sharedProfile.Has<ColorLookup>())
            .sharedProfile.components.OfType<ColorLookup>().Single();

    /// <summary>The table's colour for pure red.</summary>
    private static Color Red() => Table().GetPixel(Table().height - 1, 0);

    private static Texture2D Table() => (Texture2D)Lookup().texture.value;
}
