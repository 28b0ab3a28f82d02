// Job 4: the HUD.* sizes on the HUD pieces, markers, name tags and pop-up words; the no-HUD views hide them all.
using System.Linq;
using LightGreen.Core;
using LightGreen.Systems;
using UnityEngine;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

/// <summary>
/// Checks HUD sizing through a hosted run and through HudMath's own helpers. The first test sets
/// each HudPart's percent before the scene loads, reads the localScale.x of the matching objects,
/// then presses F8 to step through the views and checks what hides and what comes back. The
/// theories pin HudMath.Scale, Edge and Same with a few worked cases, and Tolerance lets float
/// sequences be compared with a small gap.
/// </summary>
public class HudTests
{
    [Fact]
    public void HUD_settings_size_each_part_and_the_no_HUD_views_hide_all_but_a_notice()
    {
        using var run = new HostRun();
        // Chat 50 should give 0.5, name tags 0 should give HudMath.Hidden, hole marker 70 should
        // give 0.7 and pop-up words 40 should give 0.4; the scoreboard has no setting here and
        // should stay at 1.
        foreach (var (part, size) in new[] { (HudPart.Chat, 50), (HudPart.NameTags, 0), (HudPart.HoleMarker, 70), (HudPart.PopupText, 40) })
            Settings.Hud[(int)part].Value = size;
        run.Run(Forest, "wait 0.5");
        Transform chat = TextChatUi.Instance.transform, board = Scoreboard.Instance.transform;
        Transform tag = Object.FindAnyObjectByType<NameTagUi>().transform, word = Object.FindAnyObjectByType<TextPopupUi>().transform;
        // Single fails the test unless exactly one marker is named "Hole Marker".
        Transform hole = Object.FindObjectsByType<WorldspaceIconUi>(FindObjectsSortMode.None).Single(m => m.name == "Hole Marker").transform;
        // The expected values follow the order of the transform array, so each scale is checked
        // against its own part.
        Assert.Equal(new[] { 0.5f, HudMath.Hidden, 0.7f, 0.4f, 1f },
            new[] { chat, tag, hole, word, board }.Select(t => t.localScale.x), new Tolerance());

        // On, no HUD: everything goes; the chat comes back while the view's notice shows in it.
        run.Run("F8", "F8", "F8");
        Assert.All(new[] { chat, board, tag, hole, word }, t => Assert.Equal(HudMath.Hidden, t.localScale.x, 5));
        run.Run("wait 1");
        // The chat returns to its setting's 0.5, not to full size, while the scoreboard stays
        // hidden.
        Assert.Equal(0.5f, chat.localScale.x, 5);
        Assert.Equal(HudMath.Hidden, board.localScale.x, 5);

        // Off, no HUD then on: the sizes of the settings again.
        run.Run("F8", "F8");
        // Leaving the no-HUD view must clear the global flag, or every part would stay hidden.
        Assert.False(HudScaler.HideAll);
        Assert.Equal(new[] { 1f, 0.7f }, new[] { board, hole }.Select(t => t.localScale.x), new Tolerance());
    }

    /// <summary>
    /// Percents above 100 clamp to the game's size of 1, and zero or negative percents give Hidden.
    /// </summary>
    [Theory]
    [InlineData(150, 1f)]
    [InlineData(40, 0.4f)]
    [InlineData(-5, HudMath.Hidden)]
    public void Scale_caps_at_the_game_size_and_hides_at_zero(int percent, float scale) =>
        Assert.Equal(scale, HudMath.Scale(percent));

    /// <summary>
    /// The anchor centres are 0.1, 0.5 and 0.9, which give edges 0, 0.5 and 1: the left side, the
    /// middle and the right side.
    /// </summary>
    [Theory]
    [InlineData(0f, 0.2f, 0f)]
    [InlineData(0.4f, 0.6f, 0.5f)]
    [InlineData(0.8f, 1f, 1f)]
    public void Edge_is_the_side_the_anchors_centre_on(float min, float max, float edge) =>
        Assert.Equal(edge, HudMath.Edge(min, max));

    [Fact]
    public void Same_allows_a_gap_relative_to_the_larger_value()
    {
        // A gap of 0.05 on 1000 is tiny relative to the value, but a gap of 0.001 on 1 is not, so
        // the tolerance grows with the larger value.
        Assert.True(HudMath.Same(1000f, 1000.05f));
        Assert.False(HudMath.Same(1f, 1.001f));
    }

    private sealed class Tolerance : System.Collections.Generic.IEqualityComparer<float>
    {
        /// <summary>
        /// Equal within an absolute gap of 1e-5.
        /// </summary>
        public bool Equals(float a, float b) => System.Math.Abs(a - b) < 1e-5f;
        /// <summary>
        /// A constant hash keeps any hash-based comparison from separating two values that Equals
        /// treats as the same.
        /// </summary>
        public int GetHashCode(float value) => 0;
    }
}
