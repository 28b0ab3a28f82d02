/*
 * Scales, and under the hide-all setting shrinks, the pieces of the match HUD by adjusting their
 * localPosition and localScale each time Unity is about to render canvases. A scan finds the HUD's
 * root transforms, locates each piece from the game's singletons, reflected fields and component
 * searches, and turns them into depth-sorted targets; containers add their children as pieces on
 * every frame instead. Apply records each piece's own position and scale in _held before writing a
 * scaled value, and Restore puts back only what still matches the last write. The static setters
 * and queries carry the settings; Hook starts the per-frame work, Rescan restarts the scan
 * schedule, and Unhook or any exception restores everything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LightGreen.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LightGreen.Systems;

/// <summary>
/// Resizes the HUD. It runs after the canvases have been laid out, so it works on
/// the finished layout: finds the pieces, remembers their sizes, and writes the
/// size back every frame. The game lays the bars out again many times and the
/// writing has to land after the last of those; there's no saying when the game's
/// last one is, so this is the only way. Nothing is turned off and no layout
/// component is stopped, and anything this changes it puts back.
///
/// Nothing the game makes is renamed here. The pieces are _found_: if nobody
/// asked, nothing is scanned or kept, and the game is untouched. The finding runs
/// on a schedule that falls off after a few passes, so the frames a match is
/// played in don't carry it.
/// </summary>
internal sealed class HudScaler
{
    /// <summary>
    /// Times in seconds, counted from the first scan, at which the HUD is searched after Rescan.
    /// Scan turns them into gaps between scans: 0.2, then 0.8, then 2 and then 3 seconds, and after
    /// the fifth scan no further scan is scheduled.
    /// </summary>
    private static readonly float[] ScanDelays = { 0f, .2f, 1f, 3f, 6f };
    /// <summary>
    /// Scratch lists shared by every scan. FindRoots fills them, and Scan's finally block empties
    /// them, so they hold nothing between scans.
    /// </summary>
    private static readonly List<Root> ScanRoots = [];
    private static readonly List<Transform> ScanBars = [];
    private static readonly List<WindInfoUi> ScanWinds = [];
    private static readonly List<SpeedBoostWheelUi> ScanSpeedBoosts = [];
    private static readonly List<Reticle> ScanReticles = [];
    private static readonly int Timing = WorkTiming.Part("HUD sizes");

    // Whether the size settings are in force right now, and whether everything is
    // hidden (bar the chat when it's kept). Both are cleared when this is unhooked.
    internal static bool Active { get; private set; }

    internal static bool HideAll { get; private set; }

    /// <summary>
    /// The pieces applied each frame, sorted so an enclosing piece always comes before the pieces
    /// inside it.
    /// </summary>
    private readonly List<Target> _targets = [];
    /// <summary>
    /// Every transform this has written to, with the game's own values and the values written last.
    /// An entry exists only while a piece is moved or scaled away from its own values.
    /// </summary>
    private readonly Dictionary<Transform, Held> _held = [];
    /// <summary>
    /// Holders whose current children are each applied as a piece every frame, so children that
    /// appear between scans are sized without a new search.
    /// </summary>
    private readonly List<Container> _containers = [];
    /// <summary>
    /// Instance IDs whose location has already been logged, so each piece is logged once per
    /// session.
    /// </summary>
    private readonly HashSet<int> _logged = [];
    /// <summary>
    /// Starts well below zero so the two-second gap required before a rescan caused by destroyed
    /// pieces doesn't hold back the first one.
    /// </summary>
    private float _lastScan = -10f;
    /// <summary>
    /// Forces the next scan to search even when the canvases look unchanged.
    /// </summary>
    private bool _fullNext = true;
    /// <summary>
    /// The root transforms searched in the last scan, with their hierarchyCount at that time in the
    /// same order; Unchanged compares the two.
    /// </summary>
    private readonly List<Transform> _canvases = [];
    private readonly List<int> _canvasCounts = [];
    /// <summary>
    /// Working sets for a single scan: the new targets, every root transform with its part,
    /// everything found this time, and the held pieces to put back.
    /// </summary>
    private readonly List<Target> _scanTargets = [];
    private readonly HashSet<Transform> _scanClaimed = [];
    private readonly Dictionary<Transform, HudPart> _scanPartOf = [];
    private readonly HashSet<Transform> _scanNow = [];
    private readonly List<Transform> _scanStale = [];
    /// <summary>
    /// How many scheduled scans remain, counting down from the length of ScanDelays, and the
    /// unscaled time at which the next one runs.
    /// </summary>
    private int _scansLeft;
    private float _nextScan;
    /// <summary>
    /// Whether the last frame applied sizes, so the first frame after switching on can start a scan
    /// when nothing has been found yet.
    /// </summary>
    private bool _wasActive;
    private bool _hooked;
    /// <summary>
    /// Kept true only while HideAll is, so a chat exception can't outlast hide-all.
    /// </summary>
    private static bool _keepChat;
    /// <summary>
    /// Set by the first exception in the frame callback; from then on the callback returns at once,
    /// leaving every piece at the game's size.
    /// </summary>
    private bool _broken;
    /// <summary>
    /// HideAll can be true only while active, and keepChat only while HideAll; for example
    /// SetState(false, true, true) leaves all three false.
    /// </summary>
    internal static void SetState(bool active, bool hideAll, bool keepChat = false)
    {
        // True only when hide-all was on and is now ending, by being switched off or by the whole
        // feature going inactive; the hold bar markers are then restored.
        var changed = HideAll && (!hideAll || !active);
        Active = active;
        HideAll = active && hideAll;
        _keepChat = HideAll && keepChat;
        if (changed) HudPatches.RestoreMarkers();
    }

    /// <summary>How large this piece is drawn right now.</summary>
    internal static float Scale(HudPart part) =>
        Active
            ? HideAll && (part != HudPart.Chat || !_keepChat)
                ? 0.0001f
                : HudMath.Scale(Settings.Hud[(int)part].Value)
            : 1f;

    /// <summary>Don't draw this piece at all while only some of the HUD is wanted.</summary>
    internal static bool Hides(HudPart part) =>
        Active && ((HideAll && (part != HudPart.Chat || !_keepChat)) || Settings.Hud[(int)part].Value <= 0);

    /// <summary>This piece's own size setting is zero. Apart from everything else.</summary>
    /// <remarks>
    /// Under HideAll everything is hidden, so asking about one piece can't say anything about
    /// it. Whoever needs to know whether another piece's setting is the reason for something
    /// asks this.
    /// </remarks>
    internal static bool HidesBySetting(HudPart part) =>
        Active && Settings.Hud[(int)part].Value <= 0;

    /// <summary>
    /// Calling this twice subscribes once, because the flag guards against a second subscription.
    /// </summary>
    internal void Hook()
    {
        if (_hooked) return;
        Canvas.willRenderCanvases += OnWillRenderCanvases;
        _hooked = true;
    }

    /// <summary>
    /// Clears the static state as well, so the queries report game sizes for every piece once the
    /// callback is gone, and then restores every held piece.
    /// </summary>
    internal void Unhook()
    {
        if (!_hooked) return;
        Canvas.willRenderCanvases -= OnWillRenderCanvases;
        _hooked = false;
        Active = false;
        HideAll = false;
        _keepChat = false;
        _wasActive = false;
        RestoreAll();
    }

    /// <summary>
    /// Restarts the schedule at its first delay of zero, so the next callback scans. While
    /// inactive, the found pieces are dropped too, leaving nothing kept when no sizes are wanted.
    /// </summary>
    internal void Rescan()
    {
        _scansLeft = ScanDelays.Length;
        _nextScan = Time.unscaledTime + ScanDelays[0];
        _fullNext = true;
        if (!Active) ClearCache();
    }

    /// <summary>
    /// Runs just before canvases render, after the frame's layout, so the values written here are
    /// the last ones of the frame. Destroyed pieces met while applying can start one extra full
    /// scan.
    /// </summary>
    private void OnWillRenderCanvases()
    {
        // After a failure this never runs again during the session.
        if (_broken) return;
        var started = WorkTiming.Now;
        try
        {
            if (!Active)
            {
                // Switched off: any piece still scaled is put back, and the hold bar markers are
                // restored if any are scaled, before returning.
                if (_held.Count > 0 || HudPatches.HasScaledMarkers) RestoreHeld();
                _wasActive = false;
                return;
            }
            // Coming on again: the game has been showing its own sizes the whole time,
            // and this replaces the scan with what's in the game now.
            if (!_wasActive)
            {
                _wasActive = true;
                // Only when no pieces are known; pieces from an earlier scan are reapplied
                // straight away and the running schedule continues. Setting zero makes the scan
                // run in this same call.
                if (_targets.Count == 0)
                {
                    Rescan();
                    _nextScan = 0f;
                }
            }
            // When the schedule has ended, _nextScan is positive infinity, so this is false until
            // Rescan or a destroyed piece resets it.
            if (Time.unscaledTime >= _nextScan) Scan();
            var stale = false;
            foreach (var target in _targets)
            {
                // A destroyed piece is skipped here and removed from _targets by the next scan.
                if (target.Piece == null)
                {
                    stale = true;
                    continue;
                }
                Apply(target);
            }
            foreach (var container in _containers)
            {
                if (container.Holder == null)
                {
                    stale = true;
                    continue;
                }
                var holder = container.Holder;
                // Container children get no outer piece and are scaled about their pivot, so each
                // stays where it is.
                for (var i = 0; i < holder.childCount; i++)
                {
                    var child = holder.GetChild(i);
                    // Children of the timer bar holder are sorted into WallTimer or GiantTimer one
                    // by one; other containers use their own part for every child.
                    var part = container.SplitTimerBars ? TimerBarPart(child) : container.Part;
                    Apply(new Target { Piece = child, Part = part, AboutPivot = true });
                }
            }
            // A piece that's gone and wasn't noticed means parts are being applied that
            // no longer exist. The close scans are how that gets noticed.
            if (stale && _scansLeft == 0 && Time.unscaledTime >= _lastScan + 2f)
            {
                _nextScan = 0f;
                _fullNext = true;
            }
        }
        catch (Exception error)
        {
            // Everything is put back once the error is logged; an exception while restoring is
            // swallowed so it can't escape the canvas callback.
            _broken = true;
            Plugin.Log.LogError($"[FAILED] HUD sizes: {error}\nThe HUD is back at the game's size until the game restarts.");
            try
            {
                RestoreAll();
            }
            catch
            {
                // The game reads these sizes and doesn't check.
            }
        }
        finally
        {
            WorkTiming.Add(Timing, started);
        }
    }

    /// <summary>
    /// Rebuilds _targets and _containers from what the HUD holds now, and puts back held pieces
    /// that are no longer found.
    /// </summary>
    private void Scan()
    {
        _lastScan = Time.unscaledTime;
        // A scan run outside the schedule keeps the count at zero.
        if (_scansLeft > 0) _scansLeft--;
        // With five delays, after the first scan _scansLeft is 4 and the gap is ScanDelays[1] -
        // ScanDelays[0] = 0.2; after the second it is 3 and the gap is 1 - 0.2 = 0.8; when it
        // reaches 0 no next scan is set.
        _nextScan = _scansLeft > 0 ? Time.unscaledTime + ScanDelays[ScanDelays.Length - _scansLeft] - ScanDelays[ScanDelays.Length - _scansLeft - 1] : float.PositiveInfinity;
        // Every piece is somewhere under one of these, so if nothing under them has
        // changed there's nothing to find and the whole HUD doesn't get searched again.
        if (!_fullNext && _scansLeft > 0 && Unchanged()) return;
        // The containers are filled again by FindRoots.
        _fullNext = false;
        _containers.Clear();

        try
        {
            // The roots are found, then roots nested in another root of the same part are dropped,
            // then roots that fill their parent are replaced by their children.
            var roots = Expand(Deduplicate(FindRoots(_containers, _canvases)));
            // Counted with all of them, so it can tell a canvas that came and went
            // since the last scan from one in a state that doesn't count.
            _canvasCounts.Clear();
            foreach (var canvas in _canvases)
                _canvasCounts.Add(canvas.hierarchyCount);
            _scanTargets.Clear();
            _scanClaimed.Clear();
            _scanPartOf.Clear();
            // Every root is registered before any Outer is worked out, so a piece finds an
            // enclosing root whatever order the roots came in.
            foreach (var root in roots)
            {
                _scanClaimed.Add(root.Transform);
                _scanPartOf[root.Transform] = root.Part;
            }
            foreach (var root in roots)
            {
                _scanTargets.Add(new Target
                {
                    Piece = root.Transform,
                    Part = root.Part,
                    AboutPivot = root.AboutPivot,
                    Outer = Outer(root.Transform, _scanClaimed, _scanPartOf, out var outerPart),
                    OuterPart = outerPart,
                    Depth = Depth(root.Transform),
                });
            }
            // Ancestors sort before descendants, so each frame an outer piece is written before
            // any piece inside it reads its localScale.
            _scanTargets.Sort((a, b) => a.Depth.CompareTo(b.Depth));
            _scanNow.Clear();
            foreach (var target in _scanTargets)
                _scanNow.Add(target.Piece);
            // Container children count as found, so the entries Apply kept for them last frame
            // aren't put back here.
            foreach (var container in _containers)
            {
                var holder = container.Holder;
                if (holder == null) continue;
                for (var i = 0; i < holder.childCount; i++)
                    _scanNow.Add(holder.GetChild(i));
            }
            // Collected first, because Restore removes entries from _held, which can't change
            // while its keys are being enumerated.
            _scanStale.Clear();
            foreach (var tracked in _held.Keys)
                if (tracked == null || !_scanNow.Contains(tracked)) _scanStale.Add(tracked);
            foreach (var tracked in _scanStale) Restore(tracked);
            _targets.Clear();
            _targets.AddRange(_scanTargets);
            foreach (var root in roots)
                if (_logged.Add(root.Transform.GetInstanceID()))
                    Plugin.Log.LogInfo($"HUD: {root.Part} is {Path(root.Transform)}.");
        }
        finally
        {
            // Runs even when the search throws, so the shared lists never hold objects from a past
            // scan; _targets then keeps what the previous scan found.
            ScanRoots.Clear();
            ScanBars.Clear();
            ScanWinds.Clear();
            ScanSpeedBoosts.Clear();
            ScanReticles.Clear();
            _scanTargets.Clear();
            _scanClaimed.Clear();
            _scanPartOf.Clear();
            _scanNow.Clear();
            _scanStale.Clear();
        }
    }

    /// <summary>
    /// True when everything the next scan could find is as it was at the last scan,
    /// and the pieces that were found can still be applied with no more searching.
    /// </summary>
    /// <remarks>
    /// The canvases' contents aren't compared because something in them changes most
    /// frames (TMP rebuilding the clocks on TeamProgressUi). Their hierarchyCount is
    /// compared instead: a piece that's added or removed changes it, and reading it
    /// costs far less than a search.
    /// </remarks>
    private bool Unchanged()
    {
        // With no canvases recorded there's nothing to compare, so the search runs.
        if (_canvases.Count == 0) return false;
        for (var i = 0; i < _canvases.Count; i++)
        {
            var canvas = _canvases[i];
            // A root that was destroyed or deactivated, or whose count of transforms changed,
            // counts as a change.
            if (canvas == null || !canvas.gameObject.activeInHierarchy
                || canvas.hierarchyCount != _canvasCounts[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the shared ScanRoots list; the caller copies it before Scan's finally empties it.
    /// Every singleton is taken only when it is under one of the HUD roots, and the containers list
    /// is filled along the way.
    /// </summary>
    private static List<Root> FindRoots(List<Container> containers, List<Transform> canvases)
    {
        void AddAll(HudPart part, IEnumerable<Transform> transforms)
        {
            foreach (var transform in transforms) Add(part, transform);
        }

        // IsChildOf is also true for the root itself.
        bool InCanvases(Transform transform)
        {
            if (transform == null) return false;
            for (var i = 0; i < canvases.Count; i++)
                if (transform.IsChildOf(canvases[i])) return true;
            return false;
        }

        canvases.Clear();
        ScanRoots.Clear();
        ScanBars.Clear();
        foreach (var canvas in HudCanvases()) canvases.Add(canvas);
        // With no HUD root found, no pieces are found, and Scan then puts back every held piece.
        if (canvases.Count == 0) return ScanRoots;
        // The progress bar is remembered in ScanBars so that wind readouts inside it are left out
        // below.
        if (SingletonBehaviour<HoleProgressBarUi>.HasInstance && HoleProgressBarUi.Instance != null && InCanvases(HoleProgressBarUi.Instance.transform))
        {
            var piece = HoleProgressBarUi.Instance.transform;
            Add(HudPart.ProgressBar, piece);
            ScanBars.Add(piece);
        }

        if (SingletonBehaviour<Hotkeys>.HasInstance && Hotkeys.Instance != null && InCanvases(Hotkeys.Instance.transform))
        {
            var hotkeys = Hotkeys.Instance;
            // These are read from the game's fields by name; a field not found reads as null, and
            // Add drops it.
            Add(HudPart.ItemBar, Member(hotkeys, "inventoryGroup"));
            Add(HudPart.ItemBar, Member(hotkeys, "inventoryPitchGroup"));
            Add(HudPart.ItemBar, Member(hotkeys, "cycleLeftButtonPrompt"));
            Add(HudPart.ItemBar, Member(hotkeys, "cycleRightButtonPrompt"));
            AddAll(HudPart.ItemBar, Members(hotkeys, "hotkeyUis"));
            Add(HudPart.AngleSelector, Member(hotkeys, "swingGroup"));
            Add(HudPart.AngleSelector, Member(hotkeys, "swingButtonPromptsGroup"));
            AddAll(HudPart.AngleSelector, Members(hotkeys, "swingButtonPrompts"));
        }

        if (SingletonBehaviour<SwingPitchUi>.HasInstance && SwingPitchUi.Instance != null && InCanvases(SwingPitchUi.Instance.transform))
        {
            // Marked own so Deduplicate keeps it even when it lies inside another AngleSelector
            // root, and scaled about its pivot.
            Add(HudPart.AngleSelector, SwingPitchUi.Instance.transform, aboutPivot: true, own: true);
        }

        if (SingletonBehaviour<SwingPowerBarUi>.HasInstance && SwingPowerBarUi.Instance != null && InCanvases(SwingPowerBarUi.Instance.transform))
            Add(HudPart.PowerMeter, SwingPowerBarUi.Instance.transform);

        if (SingletonBehaviour<ButtonPromptManager>.HasInstance && ButtonPromptManager.Instance != null && InCanvases(ButtonPromptManager.Instance.transform))
        {
            var manager = ButtonPromptManager.Instance;
            Add(HudPart.ControlPrompts, Member(manager, "leftCorner"));
            Add(HudPart.ControlPrompts, Member(manager, "center"));
            // The world space prompts are each sized where they stand: they're aimed at
            // what they name.
            var world = Member(manager, "world");
            if (world != null) containers.Add(new Container(HudPart.ControlPrompts, world));
        }

        if (SingletonBehaviour<TextChatUi>.HasInstance && TextChatUi.Instance != null && InCanvases(TextChatUi.Instance.transform)) Add(HudPart.Chat, TextChatUi.Instance.transform);
        if (SingletonNetworkBehaviour<InfoFeed>.HasInstance && InfoFeed.Instance != null && InCanvases(InfoFeed.Instance.transform)) Add(HudPart.KillFeed, InfoFeed.Instance.transform);
        if (SingletonBehaviour<Scoreboard>.HasInstance && Scoreboard.Instance != null && InCanvases(Scoreboard.Instance.transform)) Add(HudPart.Scoreboard, Scoreboard.Instance.transform);
        if (SingletonBehaviour<VoiceChatIndicatorsHud>.HasInstance && VoiceChatIndicatorsHud.Instance != null && InCanvases(VoiceChatIndicatorsHud.Instance.transform)) Add(HudPart.VoiceChat, VoiceChatIndicatorsHud.Instance.transform);
        if (SingletonBehaviour<HoleInfoUi>.HasInstance && HoleInfoUi.Instance != null && InCanvases(HoleInfoUi.Instance.transform)) Add(HudPart.HoleBanner, HoleInfoUi.Instance.transform);
        // Marked whole, so Expand doesn't break it into its children even when it fills its
        // parent.
        if (SingletonNetworkBehaviour<HoleOverviewCameraUi>.HasInstance && HoleOverviewCameraUi.Instance != null && InCanvases(HoleOverviewCameraUi.Instance.transform)) Add(HudPart.HoleBanner, HoleOverviewCameraUi.Instance.transform, whole: true);
        if (SingletonNetworkBehaviour<TeeOffCountdown>.HasInstance && TeeOffCountdown.Instance != null && InCanvases(TeeOffCountdown.Instance.transform)) Add(HudPart.TeeOffCountdown, TeeOffCountdown.Instance.transform);
        if (SingletonNetworkBehaviour<MatchEndCountdown>.HasInstance && MatchEndCountdown.Instance != null && InCanvases(MatchEndCountdown.Instance.transform)) Add(HudPart.HoleTimer, MatchEndCountdown.Instance.transform);
        if (SingletonNetworkBehaviour<NextMatchCountdown>.HasInstance && NextMatchCountdown.Instance != null && InCanvases(NextMatchCountdown.Instance.transform)) Add(HudPart.HoleTimer, NextMatchCountdown.Instance.transform);
        if (SingletonBehaviour<GameObjectiveMessageUi>.HasInstance && GameObjectiveMessageUi.Instance != null && InCanvases(GameObjectiveMessageUi.Instance.transform)) Add(HudPart.ObjectiveMessage, GameObjectiveMessageUi.Instance.transform);
        if (SingletonBehaviour<OutOfBoundsMessage>.HasInstance && OutOfBoundsMessage.Instance != null && InCanvases(OutOfBoundsMessage.Instance.transform)) Add(HudPart.StatusMessages, OutOfBoundsMessage.Instance.transform);
        if (SingletonBehaviour<BallStatusMessage>.HasInstance && BallStatusMessage.Instance != null && InCanvases(BallStatusMessage.Instance.transform)) Add(HudPart.StatusMessages, BallStatusMessage.Instance.transform);
        if (SingletonBehaviour<AheadOfBallMessage>.HasInstance && AheadOfBallMessage.Instance != null && InCanvases(AheadOfBallMessage.Instance.transform)) Add(HudPart.StatusMessages, AheadOfBallMessage.Instance.transform);
        if (SingletonBehaviour<TeamAutoBalanceMessageUi>.HasInstance && TeamAutoBalanceMessageUi.Instance != null && InCanvases(TeamAutoBalanceMessageUi.Instance.transform)) Add(HudPart.StatusMessages, TeamAutoBalanceMessageUi.Instance.transform);
        if (SingletonBehaviour<VoteKickUi>.HasInstance && VoteKickUi.Instance != null && InCanvases(VoteKickUi.Instance.transform)) Add(HudPart.VoteKick, VoteKickUi.Instance.transform);
        if (SingletonBehaviour<TeamProgressUi>.HasInstance && TeamProgressUi.Instance != null && InCanvases(TeamProgressUi.Instance.transform)) Add(HudPart.TeamScore, TeamProgressUi.Instance.transform);
        if (SingletonBehaviour<SpectatorButtonPrompts>.HasInstance && SpectatorButtonPrompts.Instance != null && InCanvases(SpectatorButtonPrompts.Instance.transform)) Add(HudPart.SpectatorPrompts, SpectatorButtonPrompts.Instance.transform);
        // The lock-on reticles are the manager's children, sized one by one through a container.
        if (SingletonBehaviour<LockOnTargetUiManager>.HasInstance && LockOnTargetUiManager.Instance != null && InCanvases(LockOnTargetUiManager.Instance.transform)) containers.Add(new Container(HudPart.Reticles, LockOnTargetUiManager.Instance.transform));
        // The timer bars are children of this object; each is sized as its own part.
        if (SingletonBehaviour<TimerBarUiManager>.HasInstance && TimerBarUiManager.Instance != null && InCanvases(TimerBarUiManager.Instance.transform)) containers.Add(new Container(HudPart.GiantTimer, TimerBarUiManager.Instance.transform, true));
        if (SingletonBehaviour<RestartPrompt>.HasInstance && RestartPrompt.Instance != null && InCanvases(RestartPrompt.Instance.transform)) Add(HudPart.RestartPrompt, RestartPrompt.Instance.transform);
        if (SingletonBehaviour<TargetReticleUi>.HasInstance && TargetReticleUi.Instance != null && InCanvases(TargetReticleUi.Instance.transform)) Add(HudPart.Reticles, TargetReticleUi.Instance.transform, aboutPivot: true);
        if (SingletonBehaviour<TutorialPromptUi>.HasInstance && TutorialPromptUi.Instance != null && InCanvases(TutorialPromptUi.Instance.transform)) Add(HudPart.Hints, TutorialPromptUi.Instance.transform);
        if (SingletonBehaviour<TutorialObjectiveUi>.HasInstance && TutorialObjectiveUi.Instance != null && InCanvases(TutorialObjectiveUi.Instance.transform)) Add(HudPart.Hints, TutorialObjectiveUi.Instance.transform);
        if (SingletonBehaviour<QuickChat>.HasInstance && QuickChat.Instance != null)
        {
            // Here it is the panel, not the singleton, that must be under a HUD root.
            var panel = Member(QuickChat.Instance, "quickChat");
            if (panel != null && InCanvases(panel)) Add(HudPart.QuickChat, panel, whole: true);
        }
        if (SingletonBehaviour<ReticleManager>.HasInstance && ReticleManager.Instance != null)
        {
            var disallowed = Member(ReticleManager.Instance, "disallowedReticle");
            if (disallowed != null && InCanvases(disallowed)) Add(HudPart.Reticles, disallowed, aboutPivot: true);
        }

        // Components are searched under each root, inactive ones included, so pieces that are
        // hidden at scan time are still found.
        for (var i = 0; i < canvases.Count; i++)
        {
            ScanReticles.Clear();
            canvases[i].GetComponentsInChildren(true, ScanReticles);
            for (var reticle = 0; reticle < ScanReticles.Count; reticle++)
                if (ScanReticles[reticle] != null) Add(HudPart.Reticles, ScanReticles[reticle].transform, aboutPivot: true);

            // A wind readout inside the progress bar goes with the bar; any other is
            // the swing's.
            ScanWinds.Clear();
            canvases[i].GetComponentsInChildren(true, ScanWinds);
            for (var wind = 0; wind < ScanWinds.Count; wind++)
            {
                var ui = ScanWinds[wind];
                if (ui == null) continue;
                var inBar = false;
                // IsChildOf means a readout that is the bar itself also counts as in the bar.
                for (var bar = 0; bar < ScanBars.Count; bar++)
                    if (ui.transform.IsChildOf(ScanBars[bar])) { inBar = true; break; }

                if (!inBar)
                    Add(HudPart.SwingWind, ui.transform);
            }

            ScanSpeedBoosts.Clear();
            canvases[i].GetComponentsInChildren(true, ScanSpeedBoosts);
            for (var boost = 0; boost < ScanSpeedBoosts.Count; boost++)
                if (ScanSpeedBoosts[boost] != null) Add(HudPart.SpeedBoost, ScanSpeedBoosts[boost].transform);
        }
        ScanReticles.Clear();
        ScanWinds.Clear();
        ScanSpeedBoosts.Clear();
        ScanBars.Clear();
        return ScanRoots;
    }

    /// <summary>
    /// Returns transform roots, not Canvas components. Tries, in order: the gameplay canvas
    /// singleton, every active gameplay canvas, the progress bar singleton, then every active
    /// progress bar, and stops at the first source that gives anything.
    /// </summary>
    private static IEnumerable<Transform> HudCanvases()
    {
        // The singleton is taken only while active in the hierarchy.
        if (SingletonBehaviour<GameplayScreenspaceUiCanvas>.HasInstance && GameplayScreenspaceUiCanvas.Instance != null && GameplayScreenspaceUiCanvas.Instance.gameObject.activeInHierarchy)
        {
            yield return GameplayScreenspaceUiCanvas.Instance.transform.root;
            yield break;
        }

        // Roots are kept unique, so two canvases under the same root yield it once.
        var hostCanvases = new HashSet<Transform>();
        foreach (var host in UnityEngine.Object.FindObjectsByType<GameplayScreenspaceUiCanvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (host != null && hostCanvases.Add(host.transform.root))
                yield return host.transform.root;
        // The progress bar fallbacks are used only when no gameplay canvas was found.
        if (hostCanvases.Count > 0) yield break;

        if (SingletonBehaviour<HoleProgressBarUi>.HasInstance && HoleProgressBarUi.Instance != null && HoleProgressBarUi.Instance.gameObject.activeInHierarchy)
        {
            yield return HoleProgressBarUi.Instance.transform.root;
            yield break;
        }

        foreach (var ui in UnityEngine.Object.FindObjectsByType<HoleProgressBarUi>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (ui != null && hostCanvases.Add(ui.transform.root))
                yield return ui.transform.root;
    }

    /// <summary>
    /// Keeps the first entry for each transform and drops a root nested under another root of the
    /// same part, since scaling the outer one already scales it. For example, an ItemBar root
    /// inside another ItemBar root is dropped; nested roots of different parts stay and become
    /// inner pieces.
    /// </summary>
    private static List<Root> Deduplicate(List<Root> roots)
    {
        var result = new List<Root>();
        var found = new HashSet<Transform>();
        foreach (var root in roots)
        {
            if (!found.Add(root.Transform)) continue;
            var nested = false;
            // A root marked own is kept even under a root of its own part.
            if (!root.Own)
                foreach (var outer in roots)
                    if (outer.Part == root.Part && outer.Transform != root.Transform && root.Transform.IsChildOf(outer.Transform))
                    {
                        nested = true;
                        break;
                    }
            if (!nested) result.Add(root);
        }
        return result;
    }

    /// <summary>
    /// A root that fills its own parent isn't a piece, it's a most of the HUD. Down
    /// to the boxes inside it, where one of those is too.
    /// </summary>
    /// <remarks>
    /// Opting out of this is for a part that's found inside the HUD but isn't the
    /// size of one.
    /// </remarks>
    private static List<Root> Expand(List<Root> roots)
    {
        // Every root transform is claimed, so an expansion never turns another root into a piece
        // of this root's part.
        var known = new HashSet<Transform>();
        foreach (var root in roots) known.Add(root.Transform);
        var expanded = new List<Root>();
        foreach (var root in roots)
            if (root.Whole) expanded.Add(root);
            else Expand(root.Part, root.Transform, root.AboutPivot, 0, known, expanded);
        return expanded;
    }

    /// <summary>
    /// A RectTransform with children that is stretched on both axes is replaced by its unclaimed
    /// children, searched down to three levels below the root; any other transform becomes a root.
    /// A stretched root whose children are all claimed adds nothing.
    /// </summary>
    private static void Expand(HudPart part, Transform transform, bool aboutPivot, int depth, HashSet<Transform> claimed, List<Root> result)
    {
        if (depth < 3 && transform is RectTransform rect && transform.childCount > 0
            && HudMath.Stretched(rect.anchorMin.x, rect.anchorMax.x)
            && HudMath.Stretched(rect.anchorMin.y, rect.anchorMax.y))
        {
            foreach (Transform child in transform)
                if (!claimed.Contains(child)) Expand(part, child, aboutPivot, depth + 1, claimed, result);
            return;
        }
        result.Add(new Root(part, transform, aboutPivot));
    }

    /// <summary>
    /// Finds the nearest ancestor that is itself a root, and that root's part. With none it returns
    /// null, and the part given out is a placeholder that Apply never reads.
    /// </summary>
    private static Transform Outer(Transform transform, HashSet<Transform> claimed, Dictionary<Transform, HudPart> partOf, out HudPart part)
    {
        part = HudPart.ProgressBar;
        for (var parent = transform.parent; parent != null; parent = parent.parent)
            if (claimed.Contains(parent))
            {
                part = partOf[parent];
                return parent;
            }
        return null;
    }

    /// <summary>
    /// Counts ancestors; a top-level transform has depth 0.
    /// </summary>
    private static int Depth(Transform transform)
    {
        var depth = 0;
        for (var parent = transform.parent; parent != null; parent = parent.parent) depth++;
        return depth;
    }

    /// <summary>
    /// Appended on top of whatever a tracked piece is: the game edits these in play
    /// mode, and a localScale it writes after this has been applied would otherwise
    /// not be scaled for one frame. Folded into the remembered size when it changes,
    /// which is the same thing it had become by the end of that frame.
    /// </summary>
    private void Apply(Target target)
    {
        // Container children can be destroyed between frames.
        var transform = target.Piece;
        if (transform == null) return;
        var factor = Scale(target.Part);
        // Whether this piece sits under an outer piece that this has already sized.
        var againstOuter = target.Outer != null && _held.TryGetValue(target.Outer, out _);

        var localPosition = transform.localPosition;
        var localScale = transform.localScale;
        // A piece in _held was written by this before; an untracked piece at a factor of 1 under
        // no sized outer piece is left exactly as the game has it.
        var tracked = _held.TryGetValue(transform, out var held);
        if (!tracked && !againstOuter && Mathf.Approximately(factor, 1f)) return;
        // When the current value isn't the one written last, the game has written its own, and
        // that becomes the new base.
        if (!tracked || !Same(localPosition, held.Position)) held.BasePosition = localPosition;
        if (!tracked || !Same(localScale, held.Scale)) held.BaseScale = localScale;

        // Back at a factor of 1 with no sized outer piece, the base is written back and the piece
        // stops being tracked.
        if (!againstOuter && Mathf.Approximately(factor, 1f))
        {
            transform.localPosition = held.BasePosition;
            transform.localScale = held.BaseScale;
            _held.Remove(transform);
            return;
        }

        // While the outer piece is shown, this one is given the ratio that takes the
        // outer piece's scaling back out. While it's hidden, this one is placed against
        // the outer piece's remembered size instead.
        var outerScaled = againstOuter && !Hides(target.OuterPart);
        // For example, an outer piece with base scale 1 now drawn at 2, and this piece at 0.5,
        // gives 0.5 × 1/2 = 0.25 locally, which renders at 2 × 0.25 = 0.5 of its own size.
        var absolute = Vector3.one * factor;
        if (outerScaled) absolute = Vector3.Scale(absolute, Divide(_held[target.Outer].BaseScale, target.Outer.localScale));
        // The scale is always taken from the base, so repeated frames never compound the factor.
        var scale = Vector3.Scale(held.BaseScale, absolute);
        var position = held.BasePosition;
        // Pieces scaled about their pivot keep their base position; for the others, HudMath.Toward
        // takes each axis from the base position and the still point by the same factor.
        if (!target.AboutPivot && StillPoint(transform, held, target.Outer != null, out var stillPoint))
            position = new Vector3(
                HudMath.Toward(held.BasePosition.x, stillPoint.x, absolute.x),
                HudMath.Toward(held.BasePosition.y, stillPoint.y, absolute.y),
                HudMath.Toward(held.BasePosition.z, stillPoint.z, absolute.z));
        // Under a hidden outer piece, position and scale are worked out again from the outer
        // piece's base values.
        if (againstOuter && !outerScaled)
            AgainstOuter(target, ref position, ref scale);

        // Each value is written only when it differs from the one already there.
        if (!Same(localPosition, position)) transform.localPosition = position;
        if (!Same(localScale, scale)) transform.localScale = scale;
        // The values read back are kept, so next frame's comparison is against what the transform
        // actually holds.
        held.Position = transform.localPosition;
        held.Scale = transform.localScale;
        _held[transform] = held;
    }

    /// <summary>
    /// The position and scale that make this piece its own size when it's sitting
    /// under an outer piece that is having a size applied to it.
    /// </summary>
    private void AgainstOuter(Target target, ref Vector3 position, ref Vector3 scale)
    {
        // Only called when the outer piece is in _held, so the lookup below always finds it.
        var outer = target.Outer;
        var parent = target.Piece.parent;
        var outerHeld = _held[outer];
        var outerPosition = outer.localPosition;
        var outerScale = outer.localScale;
        // The size this is drawn at is composed of both: where its own parent is, under
        // the size the outer piece is being drawn at.
        var toInner = parent == outer ? Vector3.zero : outer.InverseTransformPoint(parent.position);
        // The parent's scale relative to the outer piece; it is one when the parent is the outer
        // piece itself.
        var toScale = parent == outer ? Vector3.one : Divide(parent.lossyScale, outer.lossyScale);
        // Where this piece's position lands in the outer piece's parent space if the outer piece
        // were at its base values.
        var wanted = outerHeld.BasePosition + Vector3.Scale(outerHeld.BaseScale, toInner + Vector3.Scale(toScale, position));

        // Solves outerPosition + outerScale × (toInner + toScale × position) = wanted for position,
        // so the piece lands where the outer piece's base would have put it.
        position = Divide(wanted - outerPosition - Vector3.Scale(outerScale, toInner), Vector3.Scale(outerScale, toScale));
        // Multiplying by base over current scale takes the outer piece's present scaling back out.
        scale = Vector3.Scale(scale, Divide(outerHeld.BaseScale, outerScale));
    }

    /// <summary>
    /// A zero component of the divisor leaves that component of a unchanged instead of producing
    /// infinity.
    /// </summary>
    private static Vector3 Divide(Vector3 a, Vector3 b) =>
        new(b.x == 0 ? a.x : a.x / b.x, b.y == 0 ? a.y : a.y / b.y, b.z == 0 ? a.z : a.z / b.z);

    /// <summary>
    /// The point of a rect that stays where it is when the rect is resized, as a
    /// position in its parent's space, taken from the remembered position and scale.
    /// </summary>
    private static bool StillPoint(Transform piece, Held held, bool inner, out Vector3 still)
    {
        // Transforms without a RectTransform get no still point, so Apply keeps their base
        // position.
        still = default;
        if (piece is not RectTransform rect) return false;
        var rectRect = rect.rect;
        // Only unrotated inner pieces whose parent has a rect use the parent's anchor point.
        if (inner && rect.parent is RectTransform parent && rect.localRotation == Quaternion.identity)
        {
            // Under an outer piece, the point is where this rect's anchors sit on its
            // parent's rect, kept within this rect's remembered bounds.
            var parentRect = parent.rect;
            // Halfway between the anchor corners, as a fraction of the parent's rect.
            var anchors = (rect.anchorMin + rect.anchorMax) * .5f;
            var anchorPoint = new Vector2(parentRect.xMin + parentRect.width * anchors.x, parentRect.yMin + parentRect.height * anchors.y);
            // The piece's base bounds in its parent's space: for a base x of 50, scale 1, and a
            // rect from -20 to 20, the bounds run from 30 to 70.
            var xMinimum = held.BasePosition.x + held.BaseScale.x * rectRect.xMin;
            var xMaximum = held.BasePosition.x + held.BaseScale.x * rectRect.xMax;
            var yMinimum = held.BasePosition.y + held.BaseScale.y * rectRect.yMin;
            var yMaximum = held.BasePosition.y + held.BaseScale.y * rectRect.yMax;
            // With the parent rect running from -100 to 100 and both anchors at x 1, the anchor
            // point is 100 and clamps to 70, so the piece's right edge stays fixed.
            still = new Vector3(
                Mathf.Clamp(anchorPoint.x, Mathf.Min(xMinimum, xMaximum), Mathf.Max(xMinimum, xMaximum)),
                Mathf.Clamp(anchorPoint.y, Mathf.Min(yMinimum, yMaximum), Mathf.Max(yMinimum, yMaximum)),
                held.BasePosition.z);
            return true;
        }
        // HudMath.Edge turns each axis's anchors into a fraction of this rect's width or height,
        // giving a point within its own rect.
        var sizeAnchor = new Vector3(rectRect.xMin + rectRect.width * HudMath.Edge(rect.anchorMin.x, rect.anchorMax.x),
                                     rectRect.yMin + rectRect.height * HudMath.Edge(rect.anchorMin.y, rect.anchorMax.y), 0);
        // Rotation isn't ever changed here, so the point is turned with the rect.
        still = held.BasePosition + rect.localRotation * Vector3.Scale(held.BaseScale, sizeAnchor);
        return true;
    }

    /// <summary>The size this has now is what it had been put back to, so it goes.</summary>
    private void Restore(Transform piece)
    {
        // A value is put back only if the transform still holds what this wrote; one the game has
        // written since is left as the game set it.
        if (piece != null && _held.TryGetValue(piece, out var held))
        {
            if (Same(piece.localPosition, held.Position)) piece.localPosition = held.BasePosition;
            if (Same(piece.localScale, held.Scale)) piece.localScale = held.BaseScale;
        }
        // The entry goes even when nothing was written back, and also for a destroyed piece.
        _held.Remove(piece);
    }

    private void RestoreHeld()
    {
        // Iterates over a copy because Restore removes entries from _held.
        foreach (var piece in new List<Transform>(_held.Keys)) Restore(piece);
        _held.Clear();
        // The hold bar's marker is scaled while the bar is, and until it isn't.
        HudPatches.RestoreMarkers();
    }

    /// <summary>
    /// Drops what the scans found but leaves held pieces as they are, so use RestoreAll when they
    /// must go back too.
    /// </summary>
    private void ClearCache()
    {
        _targets.Clear();
        _containers.Clear();
        _canvases.Clear();
        _canvasCounts.Clear();
    }

    /// <summary>
    /// Held pieces are put back first, then the found pieces are forgotten.
    /// </summary>
    internal void RestoreAll()
    {
        RestoreHeld();
        ClearCache();
    }

    /// <summary>
    /// Compares component by component with HudMath.Same.
    /// </summary>
    private static bool Same(Vector3 a, Vector3 b) => HudMath.Same(a.x, b.x) && HudMath.Same(a.y, b.y) && HudMath.Same(a.z, b.z);

    /// <remarks>
    /// Tells the wall timer's bars from the rest: each bar's settings are compared with
    /// the wall timer's. Without the field every bar counts as GiantTimer.
    /// </remarks>
    private static readonly AccessTools.FieldRef<TimerBarUi, TimerBarUiSettings>? TimerBarSettings = FindTimerBarSettings();

    /// <summary>
    /// Resolved once when the class is first used; a field of another type counts as not there, and
    /// every bar then stays GiantTimer.
    /// </summary>
    private static AccessTools.FieldRef<TimerBarUi, TimerBarUiSettings>? FindTimerBarSettings()
    {
        var field = AccessTools.Field(typeof(TimerBarUi), "settings");
        if (field != null && typeof(TimerBarUiSettings).IsAssignableFrom(field.FieldType)) return AccessTools.FieldRefAccess<TimerBarUi, TimerBarUiSettings>(field);
        CoreLog.Source?.LogWarning("HUD: TimerBarUi.settings isn't in this game version; wall timers will use GiantTimer.");
        return null;
    }

    /// <summary>
    /// A bar is WallTimer only when its settings are the wall timer settings the manager exposes;
    /// without a settings accessor, manager singleton, TimerBarUi component or settings, it is
    /// GiantTimer.
    /// </summary>
    private static HudPart TimerBarPart(Transform child)
    {
        if (TimerBarSettings != null && SingletonBehaviour<TimerBarUiManager>.HasInstance
            && child.TryGetComponent(out TimerBarUi ui) && TimerBarSettings.Invoke(ui) is var settings
            && settings != null && settings == TimerBarUiManager.WallStaffWallTimerSettings)
            return HudPart.WallTimer;
        return HudPart.GiantTimer;
    }

    /// <summary>
    /// Reflected fields keyed by the owner's full type name and field name; a field not found is
    /// stored as null too.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> Fields = [];

    /// <summary>
    /// The lookup runs once per key, so the message for a field not found is logged at its first
    /// lookup and never again.
    /// </summary>
    private static object? Read(object owner, string field)
    {
        var type = owner.GetType();
        var key = type.FullName + "." + field;
        if (!Fields.TryGetValue(key, out var reflected))
        {
            reflected = AccessTools.Field(type, field);
            Fields[key] = reflected;
            if (reflected == null)
                Plugin.LogChange("hud:missing:" + key, $"HUD: {type.Name}.{field} isn't in this game version; that piece keeps the game's size.");
        }
        return reflected?.GetValue(owner);
    }

    /// <summary>
    /// Accepts a component or a GameObject; Unity's overloaded null checks turn destroyed ones into
    /// null too.
    /// </summary>
    private static Transform? AsTransform(object? value) =>
        value is Component component && component != null ? component.transform
        : value is GameObject gameObject && gameObject != null ? gameObject.transform : null;

    private static Transform? Member(object owner, string field) => AsTransform(Read(owner, field));

    /// <summary>
    /// Yields nothing when the field isn't found or isn't a collection, and skips items that aren't
    /// components or GameObjects.
    /// </summary>
    private static IEnumerable<Transform> Members(object owner, string field)
    {
        if (Read(owner, field) is not System.Collections.IEnumerable enumerable) yield break;
        foreach (var item in enumerable)
            if (AsTransform(item) is { } transform) yield return transform;
    }

    /// <summary>
    /// Builds the hierarchy path from the top down with slashes; it is only used in the log line.
    /// </summary>
    private static string Path(Transform transform)
    {
        var names = new List<string>();
        for (var current = transform; current != null; current = current.parent)
            names.Insert(0, current.name);
        return string.Join("/", names);
    }

    /// <summary>
    /// Null transforms are dropped, which is how fields not found are skipped. Entries count only
    /// between the clearing in FindRoots and Scan's finally block.
    /// </summary>
    internal static void Add(HudPart part, Transform? transform, bool aboutPivot = false, bool own = false, bool whole = false)
    {
        if (transform != null) ScanRoots.Add(new Root(part, transform, aboutPivot, own, whole));
    }

    /// <summary>
    /// A holder whose children are sized one by one each frame, all under one part unless the timer
    /// bars are split.
    /// </summary>
    private readonly struct Container(HudPart part, Transform holder, bool splitTimerBars = false)
    {
        internal readonly HudPart Part = part;
        internal readonly Transform Holder = holder;
        internal readonly bool SplitTimerBars = splitTimerBars;
    }

    /// <summary>
    /// A found piece with how it is to be scaled and treated by Deduplicate and Expand.
    /// </summary>
    private readonly struct Root(HudPart part, Transform transform, bool aboutPivot, bool own = false, bool whole = false)
    {
        internal readonly HudPart Part = part;
        internal readonly Transform Transform = transform;
        internal readonly bool AboutPivot = aboutPivot;
        /// <summary>Resized where it is rather than with what this root is nested in.</summary>
        internal readonly bool Own = own;
        /// <summary>As one piece even where its rect fills its parent.</summary>
        internal readonly bool Whole = whole;
    }
    /// <summary>
    /// The values a tracked piece had from the game and the values this last wrote to it.
    /// </summary>
    private struct Held
    {
        /// <summary>
        /// The game's own values, replaced whenever the transform no longer holds what this wrote.
        /// </summary>
        internal Vector3 BasePosition, BaseScale;
        /// <summary>
        /// What the transform held right after this wrote to it.
        /// </summary>
        internal Vector3 Position, Scale;
    }

    /// <summary>
    /// A piece to apply each frame, as it was found by the last scan.
    /// </summary>
    private struct Target
    {
        internal Transform Piece;
        internal HudPart Part;
        /// <summary>
        /// The nearest enclosing root, or null; its part is read only when the outer piece is in
        /// _held.
        /// </summary>
        internal Transform Outer;
        internal HudPart OuterPart;
        internal bool AboutPivot;
        /// <summary>
        /// Number of ancestors, used only to sort the targets outer first.
        /// </summary>
        internal int Depth;
    }
}
