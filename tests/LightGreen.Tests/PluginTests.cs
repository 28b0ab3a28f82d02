// Jobs 1 to 3: the start, the view toggle and the HUD key, through the plugin as the host joins it.
using System.IO;
using System.Linq;
using LightGreen.Systems;
using UnityEngine.InputSystem;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

/// <summary>
/// Each test opens its own HostRun in a using block, so the run is disposed when the test ends. The
/// checks read the run's log text, its config file, and static state such as HudScaler.
/// </summary>
public class PluginTests
{
    [Fact]
    public void Start_binds_the_config_logs_each_hook_and_reads_the_file_back()
    {
        using var run = new HostRun();
        // Every hook reports "[ok]" or "[FAILED]" at start, so the absence of "[FAILED]" means all
        // hooks were applied.
        Assert.Contains("[ok] Hook: Config saves", run.Output);
        Assert.DoesNotContain("[FAILED]", run.Output);
        Assert.Contains("LightGreen 0.5.1 loaded: ", run.Output);
        Assert.Contains(" 17 features.", run.Output);
        string written = File.ReadAllText(run.ConfigFile);
        foreach (var entry in new[] { "ToggleKey = F8", "[TimeOfDay]", "[HUD]" })
            Assert.Contains(entry, written);

        // After a restart the file must be byte-for-byte the same, so the bound config reloads and
        // saves without change.
        run.Restart();
        Assert.Equal(written, File.ReadAllText(run.ConfigFile));
    }

    [Fact]
    public void ToggleKey_steps_the_views_and_Shift_steps_back()
    {
        using var run = new HostRun().Run(Forest, "wait 0.5");
        Assert.Contains("Biome: Forest.", run.Output);
        Assert.True(HudScaler.Active);

        // From on, the first F8 steps to HUD only and the second to off, which clears
        // HudScaler.Active.
        run.Run("F8", "wait 0.2");
        Assert.Contains("] HUD only", run.Output);
        run.Run("F8", "wait 0.2");
        Assert.Contains("] off", run.Output);
        Assert.False(HudScaler.Active);

        // Shift steps the views backward: from off, one press gives HUD only and the second gives
        // on. That is why the last ToggleKey line ends with "on (ToggleKey with Shift)".
        run.Run("Shift+F8", "Shift+F8");
        Assert.EndsWith("on (ToggleKey with Shift)", LogLines(run).Last(l => l.Contains("ToggleKey")));
        Assert.True(HudScaler.Active);
    }

    [Fact]
    public void Keys_change_nothing_while_the_chat_is_open()
    {
        // While the chat is open, F8 must not step the view.
        using var run = new HostRun().Run(Forest, "chat open", "F8", "wait 0.2");
        Assert.DoesNotContain("] HUD only", run.Output);

        run.Run("chat close", "F8", "wait 0.2");
        Assert.Contains("] HUD only", run.Output);
    }

    [Fact]
    public void HudKey_hides_the_HUD_in_place_and_brings_it_back()
    {
        using var run = new HostRun().Run(Forest);
        // The key is rebound after the run has started, so the running plugin picks up the new
        // binding.
        Settings.HudKey.Value = Key.F7;

        run.Run("F7");
        // The HUD key hides the HUD but leaves the view on, so the mode stays "on".
        Assert.EndsWith("on, no HUD (HudKey)", LogLines(run).Last(l => l.Contains("HudKey")));
        Assert.True(HudScaler.HideAll);

        run.Run("F7");
        Assert.EndsWith("] on (HudKey)", LogLines(run).Last(l => l.Contains("HudKey")));
        Assert.False(HudScaler.HideAll);
    }

    /// <summary>
    /// Lines are split on '\n' and then trimmed, which removes any '\r' so EndsWith can match. Only
    /// lines starting with "[Info" are kept.
    /// </summary>
    private static string[] LogLines(HostRun run) =>
        run.Output.Split('\n').Select(l => l.TrimEnd()).Where(l => l.StartsWith("[Info")).ToArray();
}
