// Stand-in for the game's HUD classes (canvases, bars, markers, name tags, pop-ups, chat and the HUD singletons): plain state only, no drawing.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The screen-space canvas the match HUD lives under.</summary>
public class GameplayScreenspaceUiCanvas : SingletonBehaviour<GameplayScreenspaceUiCanvas> { }

/// <summary>The bar along the top showing progress through the hole.</summary>
public class HoleProgressBarUi : SingletonBehaviour<HoleProgressBarUi> { }

/// <summary>The item bar and swing controls; its parts are read by field name.</summary>
public class Hotkeys : SingletonBehaviour<Hotkeys>
{
    private GameObject inventoryGroup;
    private GameObject inventoryPitchGroup;
    private GameObject cycleLeftButtonPrompt;
    private GameObject cycleRightButtonPrompt;
    private GameObject[] hotkeyUis = Array.Empty<GameObject>();
    private GameObject swingGroup;
    private GameObject swingButtonPromptsGroup;
    private GameObject[] swingButtonPrompts = Array.Empty<GameObject>();
}

public class SwingPitchUi : SingletonBehaviour<SwingPitchUi> { }

public class SwingPowerBarUi : SingletonBehaviour<SwingPowerBarUi> { }

/// <summary>The control prompts; its groups are read by field name.</summary>
public class ButtonPromptManager : SingletonBehaviour<ButtonPromptManager>
{
    private RectTransform leftCorner;
    private RectTransform center;
    private RectTransform world;
}

/// <summary>The text chat.</summary>
public class TextChatUi : SingletonBehaviour<TextChatUi>
{
    /// <summary>Whether the chat box is open for typing.</summary>
    public static bool IsOpen { get; set; }

    /// <summary>Seconds a chat line stays shown before it has faded out.</summary>
    public float messageDuration = 10f;

    /// <summary>Shows a line in the chat; the stand-in prints it.</summary>
    public static void ShowMessage(string message) => Console.WriteLine("[Chat] " + message);
}

public class InfoFeed : SingletonNetworkBehaviour<InfoFeed> { }

public class Scoreboard : SingletonBehaviour<Scoreboard> { }

public class VoiceChatIndicatorsHud : SingletonBehaviour<VoiceChatIndicatorsHud> { }

public class HoleInfoUi : SingletonBehaviour<HoleInfoUi> { }

public class HoleOverviewCameraUi : SingletonNetworkBehaviour<HoleOverviewCameraUi> { }

public class TeeOffCountdown : SingletonNetworkBehaviour<TeeOffCountdown> { }

public class MatchEndCountdown : SingletonNetworkBehaviour<MatchEndCountdown> { }

public class NextMatchCountdown : SingletonNetworkBehaviour<NextMatchCountdown> { }

public class GameObjectiveMessageUi : SingletonBehaviour<GameObjectiveMessageUi> { }

public class OutOfBoundsMessage : SingletonBehaviour<OutOfBoundsMessage> { }

public class BallStatusMessage : SingletonBehaviour<BallStatusMessage> { }

public class AheadOfBallMessage : SingletonBehaviour<AheadOfBallMessage> { }

public class TeamAutoBalanceMessageUi : SingletonBehaviour<TeamAutoBalanceMessageUi> { }

public class VoteKickUi : SingletonBehaviour<VoteKickUi> { }

public class TeamProgressUi : SingletonBehaviour<TeamProgressUi> { }

public class SpectatorButtonPrompts : SingletonBehaviour<SpectatorButtonPrompts> { }

/// <summary>Holds the lock-on reticles as its children.</summary>
public class LockOnTargetUiManager : SingletonBehaviour<LockOnTargetUiManager> { }

/// <summary>Holds the timer bars as its children.</summary>
public class TimerBarUiManager : SingletonBehaviour<TimerBarUiManager>
{
    /// <summary>The settings the wall staff's wall timer bars are made with.</summary>
    public static TimerBarUiSettings WallStaffWallTimerSettings { get; set; }
}

/// <summary>How a timer bar looks.</summary>
public class TimerBarUiSettings { }

/// <summary>One timer bar; its settings are read by field name.</summary>
public class TimerBarUi : MonoBehaviour
{
    private TimerBarUiSettings settings;
}

public class RestartPrompt : SingletonBehaviour<RestartPrompt> { }

public class TargetReticleUi : SingletonBehaviour<TargetReticleUi> { }

public class TutorialPromptUi : SingletonBehaviour<TutorialPromptUi> { }

public class TutorialObjectiveUi : SingletonBehaviour<TutorialObjectiveUi> { }

/// <summary>The quick chat wheel; its panel is read by field name.</summary>
public class QuickChat : SingletonBehaviour<QuickChat>
{
    private RectTransform quickChat;
}

/// <summary>The aiming reticles; the "not allowed" one is read by field name.</summary>
public class ReticleManager : SingletonBehaviour<ReticleManager>
{
    private RectTransform disallowedReticle;
}

/// <summary>An aiming reticle.</summary>
public class Reticle : MonoBehaviour { }

/// <summary>A wind readout.</summary>
public class WindInfoUi : MonoBehaviour { }

/// <summary>The speed boost wheel.</summary>
public class SpeedBoostWheelUi : MonoBehaviour { }

/// <summary>How a world-space marker looks.</summary>
public class WorldspaceIconUiSettings { }

/// <summary>The shared settings of each kind of world-space marker.</summary>
public class WorldspaceIconManager : SingletonBehaviour<WorldspaceIconManager>
{
    public static WorldspaceIconUiSettings HoleIconSettings { get; set; }
    public static WorldspaceIconUiSettings BallIconSettings { get; set; }
    public static WorldspaceIconUiSettings TeammateIconSettings { get; set; }
    public static WorldspaceIconUiSettings ObjectiveIconSettings { get; set; }
    public static WorldspaceIconUiSettings BallDispenserIconSettings { get; set; }
    public static WorldspaceIconUiSettings HomingWarningIconSettings { get; set; }
    public static WorldspaceIconUiSettings BallDeflectionIconSettings { get; set; }
    public static WorldspaceIconUiSettings CustomizationMenuIconSettings { get; set; }
}

/// <summary>A world-space marker; its settings are read by field name.</summary>
public class WorldspaceIconUi : MonoBehaviour
{
    private WorldspaceIconUiSettings settings;

    /// <summary>The marker's late update (patched).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPostPostLateBUpdate() { }

    // The game updates the marker once a frame.
    private void LateUpdate() => OnPostPostLateBUpdate();
}

/// <summary>A player's name tag.</summary>
public class NameTagUi : MonoBehaviour
{
    /// <summary>The tag's late update: sets its game size, one, through the local function UpdateSize (patched).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPostPostLateBUpdate()
    {
        UpdateSize();

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateSize() => transform.localScale = Vector3.one;
    }

    // The game updates the tag once a frame.
    private void LateUpdate() => OnPostPostLateBUpdate();
}

/// <summary>A word that pops up in the world.</summary>
public class TextPopupUi : MonoBehaviour
{
    /// <summary>Sets the word's game size, one (patched).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSize() => transform.localScale = Vector3.one;

    // The game sizes the word once a frame.
    private void LateUpdate() => UpdateSize();
}
