/*
 * Numbers the HUD elements with one value each, covering markers, prompts, meters, timers, chat
 * and score displays. The values run without gaps from 0 to 30, so they can index a 31-entry
 * array.
 */
namespace LightGreen;

internal enum HudPart {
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
    TeeOffCountdown = 18,
    HoleTimer = 19,
    ObjectiveMessage = 20,
    StatusMessages = 21,
    VoteKick = 22,
    TeamScore = 23,
    SpeedBoost = 24,
    SpectatorPrompts = 25,
    QuickChat = 26,
    Reticles = 27,
    GiantTimer = 28,
    WallTimer = 29,
    Hints = 30,
}
