// Jobs 8 and 9: the presets file, and the filters file with its folder of .cube files, through the plugin as
// the host joins it.
using System.IO;
using System.Linq;
using LightGreen.Core;
using LightGreen.Presets;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

/// <summary>
/// These tests edit the JSON files on disk while the run continues, then wait past the reload to
/// see the effect.
/// </summary>
public class PresetFilesTests
{
    [Fact]
    public void Presets_file_is_written_read_back_and_an_edit_while_running_changes_the_look()
    {
        using var run = new HostRun();
        string path = Path.Combine(run.Host.ConfigFolder, "LightGreen.presets.json");
        string written = File.ReadAllText(path);
        // On first start the presets file holds exactly the serialized defaults.
        Assert.Equal(Json.Serialize(DefaultPresets.Create()), written);

        run.Restart();
        run.Run(Snow, "wait 0.5");
        Assert.Equal(written, File.ReadAllText(path));
        // The restart read the existing file, since the write notice appears only once in the
        // output.
        Assert.Single(run.Output.Split('\n'), l => l.Contains("Wrote the default presets"));
        float saturation = Grading().saturation.value;

        // Snow's saturation goes up by 10 and is written back. Waiting 1.1 s gives the running
        // plugin time to notice the change and reload.
        PresetFile edited = Read<PresetFile>(written);
        edited.biomes.Single(b => b.biome == "Snow").saturation += 10f;
        File.WriteAllText(path, Json.Serialize(edited));
        run.Run("wait 1.1");

        Assert.Contains("Presets reloaded.", run.Output);
        // The volume's saturation follows the edit exactly, from the read value to that value plus
        // 10.
        Assert.Equal(saturation + 10f, Grading().saturation.value);
    }

    [Fact]
    public void A_file_of_an_older_version_is_kept_as_a_backup_and_rewritten()
    {
        string old = Json.Serialize(new PresetFile { version = 5, biomes = new[] { new BiomePreset { biome = "Snow", saturation = 9f } } });
        // The callback writes into the config folder before the plugin starts, so the first start
        // finds a version 5 file.
        using var run = new HostRun(config =>
        {
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "LightGreen.presets.json"), old);
        });
        string path = Path.Combine(run.Host.ConfigFolder, "LightGreen.presets.json");

        // The old text is kept under path + ".v5.bak". The file is rewritten with defaults, so
        // Snow has the default 2 and not the old 9.
        Assert.Equal(old, File.ReadAllText(path + ".v5.bak"));
        Assert.Equal(Json.Serialize(DefaultPresets.Create()), File.ReadAllText(path));
        Assert.Equal(2f, PresetStore.ForBiome(Biome.Snow).saturation);
    }

    [Fact]
    public void A_broken_edit_is_logged_and_the_last_good_presets_stay()
    {
        using var run = new HostRun().Run(Snow, "wait 0.5");
        string path = Path.Combine(run.Host.ConfigFolder, "LightGreen.presets.json");
        float saturation = Grading().saturation.value;

        // The JSON is cut off before its closing "] }". The text is 65 characters long, so the
        // error is reported at column 66, one past the end.
        File.WriteAllText(path, "{ \"version\": 6, \"biomes\": [ { \"biome\": \"Snow\", \"saturation\": 30 }");
        run.Run("wait 1.1");

        Assert.Contains("Couldn't reload the presets (line 1, column 66: expected ',' or ']' after a list item, found the end of the text); keeping the previous ones.", run.Output);
        // A failed reload leaves both the stored Snow preset and the volume's saturation as they
        // were.
        Assert.Equal(2f, PresetStore.ForBiome(Biome.Snow).saturation);
        Assert.Equal(saturation, Grading().saturation.value);
    }

    [Fact]
    public void Filters_file_and_cube_folder_are_written_read_and_reloaded_and_the_cfg_list_follows()
    {
        using var run = new HostRun();
        string path = Path.Combine(run.Host.ConfigFolder, "LightGreen.filters.json");
        string folder = Path.Combine(run.Host.ConfigFolder, "LightGreen.filters");
        string written = File.ReadAllText(path);
        Assert.Equal(Json.Serialize(DefaultFilters.Create()), written);
        // The folder of .cube files is created empty beside the filters file.
        Assert.Empty(Directory.GetFileSystemEntries(folder));

        FilterFile edited = Read<FilterFile>(written);
        edited.filters[0].name = "Sepia Dream";
        File.WriteAllText(path, Json.Serialize(edited));
        // LUT_3D_SIZE 2 needs 2 × 2 × 2 = 8 colour rows, hence eight identical lines.
        File.WriteAllText(Path.Combine(folder, "Moody.cube"), "LUT_3D_SIZE 2\n" + string.Concat(Enumerable.Repeat("0.5 0.5 0.5\n", 8)));
        // The folder is looked through on a worker thread, and its answer is taken at a later frame.
        for (int i = 0; i < 20 && !FilterStore.Names.Contains("Moody"); i++) run.Run("wait 0.5");

        Assert.Contains("Photo filters reloaded: ", run.Output);
        string choices = File.ReadLines(run.ConfigFile).First(l => l.StartsWith("# Acceptable values: None, "));
        // In the cfg's list of choices, None comes first, then the JSON filters in file order (the
        // renamed one first), and the .cube files last.
        Assert.StartsWith("# Acceptable values: None, Sepia Dream, ", choices);
        Assert.EndsWith(", Moody", choices);

        run.Restart();
        // After a restart the names are the JSON filters in order, followed by Moody from the
        // folder.
        Assert.Equal(edited.filters.Select(f => f.name).Append("Moody"), FilterStore.Names);
    }

    /// <summary>
    /// Parses the text and converts the tree to T, so a test can change fields and serialize it
    /// again.
    /// </summary>
    private static T Read<T>(string text) => (T)Json.FromTree(typeof(T), Json.Parse(text), "");

    /// <summary>The grading of LightGreen's own volume.</summary>
    private static ColorAdjustments Grading()
    {
        // Several objects may carry this name, so only the one whose profile has ColorAdjustments
        // is taken, and Single requires exactly one.
        Volume volume = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Single(v => v.gameObject.name == "LightGreen volumes" && v.sharedProfile.Has<ColorAdjustments>());
        volume.sharedProfile.TryGet(out ColorAdjustments grading);
        return grading;
    }
}
