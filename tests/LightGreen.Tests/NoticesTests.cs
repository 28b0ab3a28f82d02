// Job 11: the notices, to the game's chat (batched), on screen or off, through the plugin as the host joins it.
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

public class NoticesTests
{
    [Fact]
    public void Keys_within_the_delay_give_one_coloured_chat_line_each_after_it()
    {
        using var run = new HostRun().Run(Forest, "F9", "wait 0.2", "F11", "wait 0.3");
        // Half a second after F9, but F11 put the posting off.
        Assert.Empty(ChatLines(run));

        run.Run("wait 0.3");
        Assert.Equal(new[] { Line("Time of day: Dawn"), Line($"Filter: {Settings.Filter.Value}") }, ChatLines(run));
    }

    [Fact]
    public void A_kind_said_again_within_the_delay_keeps_its_place_with_the_newest_text()
    {
        using var run = new HostRun().Run(Forest, "F9", "F11", "F9", "wait 1");
        Assert.Equal(new[] { Line("Time of day: Morning"), Line($"Filter: {Settings.Filter.Value}") }, ChatLines(run));

        // No delay: posted in the key's own frame.
        Settings.NoticeDelay.Value = 0f;
        run.Run("F9");
        Assert.Equal(Line("Time of day: Noon"), ChatLines(run).Last());
    }

    [Fact]
    public void Screen_draws_the_notice_for_two_and_a_half_seconds_and_Off_shows_nothing()
    {
        using var run = new HostRun().Run(Forest);
        Settings.Notices.Value = NoticeTarget.Screen;
        run.Run("F9");
        Assert.Equal("Time of day: Dawn", Drawn(run));
        Assert.Empty(ChatLines(run));
        run.Run("wait 2.4");
        Assert.Equal("Time of day: Dawn", Drawn(run));
        run.Run("wait 0.2");
        Assert.Null(Drawn(run));

        Settings.Notices.Value = NoticeTarget.Off;
        run.Run("F9", "wait 1");
        Assert.Null(Drawn(run));
        Assert.Empty(ChatLines(run));
    }

    [Fact]
    public void Without_a_chat_or_with_HUD_Chat_at_0_the_notice_goes_on_screen()
    {
        // No scene yet, so no chat.
        using var run = new HostRun().Run("F9", "wait 1");
        Assert.Equal("Time of day: Dawn", Drawn(run));

        run.Run(Forest);
        Settings.Hud[(int)HudPart.Chat].Value = 0;
        run.Run("F9", "wait 1");
        Assert.Equal("Time of day: Morning", Drawn(run));
        Assert.Empty(ChatLines(run));
    }

    [Fact]
    public void In_the_no_HUD_view_a_posted_line_keeps_the_chat_shown_until_it_has_faded()
    {
        using var run = new HostRun().Run(Forest);
        TextChatUi.Instance.messageDuration = 2f;
        Transform chat = TextChatUi.Instance.transform;

        // On, HUD only, off, on no HUD: the view's notice reaches the chat half a second later.
        run.Run("F8", "F8", "F8", "wait 0.1");
        Assert.True(chat.localScale.x < 0.01f);
        run.Run("wait 0.5");
        Assert.Equal(new[] { Line("on, no HUD") }, ChatLines(run));
        Assert.Equal(1f, chat.localScale.x);

        run.Run("wait 2");
        Assert.True(chat.localScale.x < 0.01f);
    }

    private static string Line(string text) => $"<color=#66CCFF>LightGreen</color>: <noparse>{text}</noparse>";

    private static string[] ChatLines(HostRun run) =>
        run.Output.Split('\n').Select(l => l.TrimEnd()).Where(l => l.StartsWith("[Chat] ")).Select(l => l.Substring(7)).ToArray();

    /// <summary>The note the plugin's OnGUI draws (after "LightGreen: "), or null while it draws none.</summary>
    private static string Drawn(HostRun run)
    {
        var plugin = Traverse.Create(run.Host.Plugin);
        return Time.unscaledTime <= plugin.Field<float>("_noticeUntil").Value ? plugin.Field<string>("_notice").Value : null;
    }
}
