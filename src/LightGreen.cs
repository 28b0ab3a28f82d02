/*
 * Shared option enums: ambient occlusion quality, the HUD parts that can be named one by one, and
 * where a notice is shown, with Off for none.
 */
namespace LightGreen;

internal enum AOQuality
{
    Low = 0,
    Medium = 1,
    High = 2,
}

/// <summary>
/// The values run from 0 to 25 with no gaps, one for each of the 26 parts.
/// </summary>
internal enum HudPart
{
    ProgressBar = 0,
    HoleMarker = 1,
    BallMarker = 2,
    RestartPrompt = 3,
    ItemBar = 4,
    PowerMeter = 5,
    SwingWind = 6,
    AngleSelector = 7,
    ControlPrompts = 8,
    NameTags = 9,
    TeammateMarkers = 10,
    OtherMarkers = 11,
    PopupText = 12,
    Chat = 13,
    KillFeed = 14,
    Scoreboard = 15,
    VoiceChat = 16,
    HoleBanner = 17,
    ObjectiveMessage = 18,
    TeamScore = 19,
    SpeedBoost = 20,
    SpectatorPrompts = 21,
    QuickChat = 22,
    Reticles = 23,
    GiantTimer = 24,
    Hints = 25,
}

internal enum NoticeTarget
{
    Chat = 0,
    Screen = 1,
    Off = 2,
}
