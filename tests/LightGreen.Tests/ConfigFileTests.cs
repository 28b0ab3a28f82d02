// Job 10: the config file: one delayed save after keys, outside edits merged or reloaded, failed saves
// retried, through the plugin as the host joins it.
using System;
using System.IO;
using System.Linq;
using LightGreen.Presets;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

/// <summary>
/// Runs the plugin through HostRun and checks the config file on disk. Keys trigger a single
/// delayed save, a file edit is either merged into a pending save or reloaded, and failed saves are
/// retried. Timing comes from the host's wait commands. The checks compare file write times, file
/// text and printed output. F9 steps the time of day: one press gives Dawn and two give Morning.
/// </summary>
public class ConfigFileTests
{
    [Fact]
    public void A_burst_of_keys_is_saved_once_half_a_second_after_the_last()
    {
        using var run = new HostRun().Run(Forest, "wait 1");
        DateTime before = File.GetLastWriteTimeUtc(run.ConfigFile);

        run.Run("F9", "wait 0.3", "F9", "wait 0.3", "F11", "wait 0.4");
        // The keys come at 0, 0.3 and 0.6 seconds, and each one restarts the half-second delay.
        // Only 0.4 seconds have passed since the last key, so nothing is written yet.
        Assert.Equal(before, File.GetLastWriteTimeUtc(run.ConfigFile));

        // Now 0.6 seconds have passed since the last key, past the delay, so the one save has
        // landed.
        run.Run("wait 0.2");
        DateTime saved = File.GetLastWriteTimeUtc(run.ConfigFile);
        Assert.NotEqual(before, saved);
        string text = File.ReadAllText(run.ConfigFile);
        Assert.Contains("Time = Morning", text);
        Assert.Contains($"Filter = {Settings.Filter.Value}", text);

        // With no new keys, no further save happens.
        run.Run("wait 1");
        Assert.Equal(saved, File.GetLastWriteTimeUtc(run.ConfigFile));
    }

    [Fact]
    public void A_value_edited_in_the_file_while_a_save_is_pending_is_kept()
    {
        // F9 leaves a save pending. The edit lands before the save, so the written file keeps both
        // values and no reload is reported.
        using var run = new HostRun().Run(Forest, "wait 1", "F9", "edit Filters.Strength = 0.5", "wait 1");
        string text = File.ReadAllText(run.ConfigFile);
        Assert.Contains("Time = Dawn", text);
        Assert.Contains("Strength = 0.5", text);
        Assert.Equal((TimeOfDay.Dawn, 0.5f), (Settings.Time.Value, Settings.FilterStrength.Value));
        Assert.DoesNotContain("Config reloaded.", run.Output);
    }

    [Fact]
    public void An_edit_while_nothing_is_pending_is_reloaded()
    {
        using var run = new HostRun().Run(Forest, "wait 1.5", "edit TimeOfDay.Time = Night", "wait 1.1");
        Assert.Contains("Config reloaded.", run.Output);
        Assert.Equal(TimeOfDay.Night, Settings.Time.Value);
    }

    [Fact]
    public void A_failed_save_is_retried_up_to_five_times_then_dropped()
    {
        using var run = new HostRun().Run(Forest, "wait 1", "F9");
        // Another program holds the file: two saves fail, the third goes through once it is let go.
        using (Hold(run)) run.Run("wait 1.2");
        run.Run("wait 0.5");
        Assert.Equal(2, Retries(run.Output));
        Assert.Contains("Time = Dawn", File.ReadAllText(run.ConfigFile));

        // Only output after this point is counted, so the retries from the first round are left
        // out.
        int start = run.Output.Length;
        run.Run("F9");
        using (Hold(run)) run.Run("wait 3.5");
        run.Run("wait 1");
        string after = run.Output.Substring(start);
        Assert.Equal(5, Retries(after));
        Assert.Contains("Couldn't save the config file: System.IO.IOException", after);
        // Dropped from the file, kept in the game.
        Assert.Contains("Time = Dawn", File.ReadAllText(run.ConfigFile));
        Assert.Equal(TimeOfDay.Morning, Settings.Time.Value);
    }

    private static FileStream Hold(HostRun run) =>
        new FileStream(run.ConfigFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// Each retry prints one line that contains this text.
    /// </summary>
    private static int Retries(string output) => output.Split('\n').Count(l => l.Contains("); retrying ("));
}
