using System.Collections;
using System.Reflection;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems;

/// <summary>The size each part of the game's screen is.</summary>
/// <remarks>
/// A screen is a tree of panels, and the game lays it out by writing each
/// piece's position and scale, every time a canvas redraws. Scaling the root
/// accomplishes nothing - the layout puts the identical numbers straight
/// back. So this runs after that, with each piece scaled about where the
/// layout put it: that piece's corners don't move, and in a row the other
/// side's corners don't either, so the strip neither grows nor crosses over.
/// At 100% nothing is written and the game's sizes are left alone.
/// </remarks>
internal sealed class HudScaler
{
    internal static bool Active;

    private readonly List<Target> _targets = [];

    // Each piece's un-scaled size and position, remembered.
    private readonly Dictionary<Transform, Held> _held = [];

    /// <summary>
    /// Always 1 while scaling is off.
    /// </summary>
    internal static float Scale(HudPart part) => !Active ? 1f : HudMath.Scale(Settings.Hud[(int)part].Value);

    /// <summary>
    /// A setting at zero or below hides the part, but only while scaling is on.
    /// </summary>
    internal static bool Hides(HudPart part) => Active && !(Settings.Hud[(int)part].Value > 0);

    private readonly List<KeyValuePair<HudPart, Transform>> _containers = [];
    /// <summary>
    /// Instance IDs, so each piece's path is logged only once.
    /// </summary>
    private readonly HashSet<int> _logged = [];

    // When the last scan ran - used to look again at most every two seconds
    // when a piece goes missing.
    private float _lastScan = -10f;

    // Scanned whether or not the layout changed.
    private bool _fullNext = true;

    // What the canvases were like when the last scan ran.
    private readonly List<Transform> _canvases = [];
    /// <summary>
    /// Kept in step with _canvases index for index.
    /// </summary>
    private readonly List<int> _canvasCounts = [];

    // How long after the HUD comes up to go and find it, in case something the
    // scan needs hasn't woken up yet.
    private static readonly float[] ScanDelays = [0.2f, 1f, 3f, 6f];
    private int _scansLeft;
    private float _nextScan;
    private bool _wasActive;
    private bool _hooked;
    private bool _broken;

    /// <summary>
    /// Filled by GetComponentsInChildren and emptied after the scan, so the static list holds no
    /// components between scans.
    /// </summary>
    private static readonly List<MonoBehaviour> Behaviours = [];
    private static readonly int Timing = WorkTiming.Part("HUD sizes");

    // Where each piece's parts are, which differs from one version to the
    // next. Reading fields by name keeps the plugin from having to be built
    // against one version to run on the other.
    private static readonly Dictionary<string, FieldInfo> Fields = [];

    private readonly struct Root(
        HudPart part,
        Transform transform,
        bool aboutPivot,
        bool own = false,
        bool whole = false)
    {
        // Whether this names one whole piece rather than a container: only a
        // container that stretches over its parent has its children taken
        // apart and scaled one at a time. An own piece is scaled even inside
        // another of the same part.
        internal readonly HudPart Part = part;
        internal readonly Transform Transform = transform;
        internal readonly bool AboutPivot = aboutPivot;
        internal readonly bool Own = own;
        internal readonly bool Whole = whole;
    }

    /// <summary>
    /// Base values are the layout's own; Position and Scale are what was last written here.
    /// </summary>
    private struct Held
    {
        internal Vector3 BasePosition;
        internal Vector3 BaseScale;
        internal Vector3 Position;
        internal Vector3 Scale;
    }

    /// <summary>
    /// Outer is the nearest scaled piece above this one; Depth is its number of ancestors.
    /// </summary>
    private struct Target
    {
        internal Transform Piece;
        internal HudPart Part;
        internal Transform Outer;
        internal HudPart OuterPart;
        internal bool AboutPivot;
        internal int Depth;
    }

    internal void Hook()
    {
        // Hooking twice would scale every piece twice per redraw.
        if (_hooked)
        {
            return;
        }

        Canvas.willRenderCanvases += OnWillRenderCanvases;
        _hooked = true;
    }

    internal void Unhook()
    {
        if (!_hooked)
        {
            return;
        }

        Canvas.willRenderCanvases -= OnWillRenderCanvases;
        _hooked = false;
        // Unhooking also puts every piece back.
        RestoreAll();
    }

    // Gives the HUD the usual few passes to settle before it is looked for
    // again.
    internal void Rescan()
    {
        _scansLeft = ScanDelays.Length;
        _nextScan = Time.unscaledTime + ScanDelays[0];
        _fullNext = true;
    }

    private void OnWillRenderCanvases()
    {
        if (_broken)
        {
            return;
        }

        var began = WorkTiming.Now;
        try
        {
            if (!Active)
            {
                if (_held.Count > 0)
                {
                    RestoreAll();
                }
                // Back at 100% the pieces are put back, and the watch starts
                // over once scaling comes back on.
                _wasActive = false;
                return;
            }

            // First redraw with scaling on: the settling passes start over, and the first one runs
            // right now.
            if (!_wasActive)
            {
                _wasActive = true;
                Rescan();
                _nextScan = 0f;
            }

            if (Time.unscaledTime >= _nextScan)
            {
                Scan();
            }

            // Re-applied every time a canvas redraws, because each piece's
            // own layout writes its size and position back.
            var gone = false;
            foreach (var target in _targets)
            {
                if (target.Piece == null)
                {
                    gone = true;
                    continue;
                }

                Apply(target);
            }

            // A container's children come and go, so they're found again on
            // every redraw and each is scaled about its own pivot.
            foreach (var container in _containers)
            {
                if (container.Value == null)
                {
                    gone = true;
                    continue;
                }

                var grid = container.Value;
                // These children have no outer and are scaled about their pivot, so only their
                // size changes.
                for (var i = 0; i < grid.childCount; i++)
                {
                    Apply(new Target
                    {
                        Piece = grid.GetChild(i),
                        Part = container.Key,
                        AboutPivot = true,
                    });
                }
            }

            // At most once every two seconds, and only once the settling passes are spent, so a
            // piece that stays gone doesn't cause a scan on every redraw.
            if (gone && _scansLeft == 0 && Time.unscaledTime >= _lastScan + 2f)
            {
                // Something that was there has been destroyed - usually a
                // fresh HUD being built - so look again.
                _nextScan = 0f;
                _fullNext = true;
            }
            return;
        }
        catch (Exception ex)
        {
            // Stays off until restart, so a fault can't repeat on every redraw.
            _broken = true;
            Plugin.Log.LogError(
                $"[FAILED] HUD sizes: {ex}\nThe HUD is back at the game's size until the game restarts.");
            // Kept in its own try so a second failure can't escape into the canvas callback.
            try
            {
                RestoreAll();
            }
            catch
            {
            }

            return;
        }
        finally
        {
            // Runs on every exit, including the early returns, so the time is always counted.
            WorkTiming.Add(Timing, began);
        }
    }

    // Finds the pieces again and decides, for each, which other piece it sits
    // inside and how deep it is.
    private void Scan()
    {
        _lastScan = Time.unscaledTime;
        if (_scansLeft > 0)
        {
            _scansLeft--;
        }

        // Rescan leaves four passes and each pass schedules the next from the gap between its
        // delay and the one before. With the first pass run at once, the later ones come 0.8, 2
        // and 3 seconds apart (1 - 0.2, 3 - 1, 6 - 3). After the last one nothing is scheduled
        // until a rescan is asked for.
        _nextScan = _scansLeft > 0 ? Time.unscaledTime + ScanDelays[ScanDelays.Length - _scansLeft]
                                     - ScanDelays[ScanDelays.Length - _scansLeft - 1]
                                   : float.PositiveInfinity;
        // Skipped when nothing has changed since the last scan, unless a full
        // one was asked for.
        if (!_fullNext && Unchanged())
        {
            return;
        }

        _fullNext = false;

        _containers.Clear();
        var found = FindRoots(_containers, _canvases);

        // What each canvas held when this scan ran.
        _canvasCounts.Clear();
        foreach (var canvas in _canvases)
        {
            _canvasCounts.Add(canvas.hierarchyCount);
        }

        // A piece inside another of the same part is scaled with it, not
        // again, and a container that stretches over its parent is taken
        // apart into its children.
        found = Expand(Deduplicate(found));

        var targets = new List<Target>();
        var roots = new HashSet<Transform>();
        var partOf = new Dictionary<Transform, HudPart>();
        foreach (var root in found)
        {
            roots.Add(root.Transform);
            partOf[root.Transform] = root.Part;
        }

        foreach (var root in found)
        {
            var piece = root.Transform;
            targets.Add(new Target
            {
                Piece = piece, Part = root.Part, AboutPivot = root.AboutPivot,
                Outer = Outer(piece, roots, partOf, out var outerPart), OuterPart = outerPart,
                Depth = Depth(piece),
            });
        }

        // Outside in: a member's ratio is measured against its parent's own
        // size, so the parent has to have been scaled first.
        targets.Sort((a, b) => a.Depth.CompareTo(b.Depth));

        // Anything held that's no longer part of the HUD is put back.
        var wanted = new HashSet<Transform>();
        foreach (var target in targets)
        {
            wanted.Add(target.Piece);
        }

        var leaving = new List<Transform>();
        // Collected first, because Restore removes from _held.
        foreach (var piece in _held.Keys)
        {
            if (piece == null || !wanted.Contains(piece))
            {
                leaving.Add(piece);
            }
        }

        foreach (var piece in leaving)
        {
            Restore(piece);
        }

        _targets.Clear();
        _targets.AddRange(targets);

        foreach (var root in found)
        {
            if (_logged.Add(root.Transform.GetInstanceID()))
            {
                Plugin.Log.LogInfo($"HUD: {root.Part} is {Path(root.Transform)}.");
            }
        }
    }

    // Whether the HUD is the same canvases as when the last scan ran, each
    // still active and holding as many transforms as it did then.
    private bool Unchanged()
    {
        // Nothing was found last time, so always look again.
        if (_canvases.Count == 0)
        {
            return false;
        }

        for (var i = 0; i < _canvases.Count; i++)
        {
            var canvas = _canvases[i];
            // A canvas counts as changed if it is destroyed, deactivated, or holds a different
            // number of transforms.
            if (canvas == null || !canvas.gameObject.activeInHierarchy || canvas.hierarchyCount != _canvasCounts[i])
            {
                return false;
            }
        }

        return true;
    }

    // Every piece of the HUD, by the game's own components. A wind display
    // inside a progress bar belongs to the bar and is scaled with it.
    private static List<Root> FindRoots(List<KeyValuePair<HudPart, Transform>> containers, List<Transform> canvases)
    {
        canvases.Clear();
        var roots = new List<Root>();
        var winds = new List<WindInfoUi>();
        var bars = new List<Transform>();
        foreach (var canvas in HudCanvases())
        {
            canvases.Add(canvas);
            // Inactive pieces are included, so they are already sized when they are shown.
            canvas.GetComponentsInChildren<MonoBehaviour>(true, Behaviours);
            foreach (var behaviour in Behaviours)
            {
                switch (behaviour)
                {
                    case HoleProgressBarUi bar:
                        Add(HudPart.ProgressBar, bar.transform);
                        bars.Add(bar.transform);
                        break;
                    case WindInfoUi wind:
                        winds.Add(wind);
                        break;
                    case RestartPrompt restart:
                        Add(HudPart.RestartPrompt, restart.transform);
                        break;
                    case Hotkeys hotkeys:
                        Add(HudPart.ItemBar, Member(hotkeys, "inventoryGroup"));
                        Add(HudPart.ItemBar, Member(hotkeys, "inventoryPitchGroup"));
                        Add(HudPart.ItemBar, Member(hotkeys, "cycleLeftButtonPrompt"));
                        Add(HudPart.ItemBar, Member(hotkeys, "cycleRightButtonPrompt"));
                        AddAll(HudPart.ItemBar, Members(hotkeys, "hotkeyUis"));
                        AddAll(HudPart.ItemBar, Members(hotkeys, "golfCartSeatIcons"));
                        Add(HudPart.AngleSelector, Member(hotkeys, "swingGroup"));
                        Add(HudPart.AngleSelector, Member(hotkeys, "swingButtonPromptsGroup"));
                        AddAll(HudPart.AngleSelector, Members(hotkeys, "swingButtonPrompts"));
                        break;
                    case SwingPitchUi pitch:
                        // Own, so it is kept even if it sits inside another angle-selector piece.
                        Add(HudPart.AngleSelector, pitch.transform, aboutPivot: true, own: true);
                        break;
                    case SwingPowerBarUi power:
                        Add(HudPart.PowerMeter, power.transform);
                        break;
                    case ButtonPromptManager prompts:
                        Add(HudPart.ControlPrompts, Member(prompts, "leftCorner"));
                        Add(HudPart.ControlPrompts, Member(prompts, "center"));
                        break;
                    case TextChatUi chat:
                        Add(HudPart.Chat, chat.transform);
                        break;
                    case InfoFeed feed:
                        Add(HudPart.KillFeed, feed.transform);
                        break;
                    case Scoreboard scoreboard:
                        Add(HudPart.Scoreboard, scoreboard.transform);
                        break;
                    case VoiceChatIndicatorsHud voice:
                        Add(HudPart.VoiceChat, voice.transform);
                        break;
                    case HoleInfoUi hole:
                        Add(HudPart.HoleBanner, hole.transform);
                        break;
                    case GameObjectiveMessageUi objective:
                        Add(HudPart.ObjectiveMessage, objective.transform);
                        break;
                    case TeamProgressUi team:
                        Add(HudPart.TeamScore, team.transform);
                        break;
                    case SpeedBoostWheelUi boost:
                        Add(HudPart.SpeedBoost, boost.transform);
                        break;
                    case SpectatorButtonPrompts spectator:
                        Add(HudPart.SpectatorPrompts, spectator.transform);
                        break;
                    case QuickChatUi quickChat:
                        // Whole, so it is never split into its children.
                        Add(HudPart.QuickChat, quickChat.transform, whole: true);
                        break;
                    case Reticle reticle:
                        Add(HudPart.Reticles, reticle.transform, aboutPivot: true);
                        break;
                    case TargetReticleUi targetReticle:
                        Add(HudPart.Reticles, targetReticle.transform, aboutPivot: true);
                        break;
                    case LockOnTargetUiManager lockOn:
                        // Only the container is kept here; its children are read on every redraw.
                        containers.Add(new KeyValuePair<HudPart, Transform>(HudPart.Reticles, lockOn.transform));
                        break;
                    case TutorialPromptUi tutorialPrompt:
                        Add(HudPart.Hints, tutorialPrompt.transform);
                        break;
                    case TutorialObjectiveUi tutorialObjective:
                        Add(HudPart.Hints, tutorialObjective.transform);
                        break;
                    case JumboBurgerGiantFormTimerManager giantTimer:
                        containers.Add(new KeyValuePair<HudPart, Transform>(HudPart.GiantTimer, giantTimer.transform));
                        break;
                }
            }
        }

        Behaviours.Clear();
        foreach (var wind in winds)
        {
            var insideBar = false;
            foreach (var bar in bars)
            {
                // IsChildOf is also true for the bar itself.
                if (wind.transform.IsChildOf(bar))
                {
                    insideBar = true;
                }
            }

            if (!insideBar)
            {
                Add(HudPart.SwingWind, wind.transform);
            }
        }

        return roots;

        // Skips fields that are missing from this game version or not set.
        void Add(HudPart part, Transform transform, bool aboutPivot = false, bool own = false, bool whole = false)
        {
            if (transform != null)
            {
                roots.Add(new Root(part, transform, aboutPivot, own, whole));
            }
        }

        void AddAll(HudPart part, IEnumerable<Transform> transforms)
        {
            foreach (var transform in transforms)
            {
                Add(part, transform);
            }
        }
    }

    // The root of each gameplay canvas, or of each progress bar when there is
    // no gameplay canvas.
    private static IEnumerable<Transform> HudCanvases()
    {
        var seen = new HashSet<Transform>();
        foreach (var canvas in UnityEngine.Object.FindObjectsByType<GameplayScreenspaceUiCanvas>(
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (canvas != null && seen.Add(canvas.transform.root))
            {
                yield return canvas.transform.root;
            }
        }

        // Progress bars are only used as roots when no gameplay canvas is active.
        if (seen.Count > 0)
        {
            yield break;
        }

        foreach (var bar in UnityEngine.Object.FindObjectsByType<HoleProgressBarUi>(
                     FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (bar != null && seen.Add(bar.transform.root))
            {
                yield return bar.transform.root;
            }
        }
    }

    private static List<Root> Deduplicate(List<Root> roots)
    {
        var result = new List<Root>();
        var seen = new HashSet<Transform>();
        foreach (var root in roots)
        {
            // A transform listed twice keeps its first entry, along with that entry's part and
            // flags.
            if (!seen.Add(root.Transform))
            {
                continue;
            }

            var inside = false;
            if (!root.Own)
            {
                foreach (var other in roots)
                {
                    // Checked against every other root of the same part, including ones that are
                    // dropped themselves.
                    if (other.Part == root.Part && other.Transform != root.Transform
                        && root.Transform.IsChildOf(other.Transform))
                    {
                        inside = true;
                        break;
                    }
                }
            }

            if (!inside)
            {
                result.Add(root);
            }
        }

        return result;
    }

    private static List<Root> Expand(List<Root> roots)
    {
        var claimed = new HashSet<Transform>();
        foreach (var root in roots)
        {
            claimed.Add(root.Transform);
        }

        var result = new List<Root>();
        foreach (var root in roots)
        {
            if (root.Whole)
            {
                result.Add(root);
            }
            else
            {
                Expand(root.Part, root.Transform, root.AboutPivot, 0, claimed, result);
            }
        }

        return result;
    }

    // A piece stretched over its whole parent is only a frame: its children
    // are scaled instead, down to three levels.
    private static void Expand(HudPart part, Transform transform, bool aboutPivot, int depth,
        HashSet<Transform> claimed, List<Root> result)
    {
        // Depths 0, 1 and 2 can be split, so a stretched frame three levels down is scaled as one
        // piece. A stretched piece with no children is kept as it is.
        if (depth < 3 && transform is RectTransform rect && transform.childCount > 0
            && HudMath.Stretched(rect.anchorMin.x, rect.anchorMax.x)
            && HudMath.Stretched(rect.anchorMin.y, rect.anchorMax.y))
        {
            foreach (Transform child in transform)
            {
                // A child that is a root of its own is left to that root.
                if (!claimed.Contains(child))
                {
                    Expand(part, child, aboutPivot, depth + 1, claimed, result);
                }
            }

            return;
        }

        // Children split out this way take the defaults for own and whole.
        result.Add(new Root(part, transform, aboutPivot));
    }

    // The nearest scaled piece this one sits inside, if any.
    private static Transform Outer(Transform transform, HashSet<Transform> claimed,
        Dictionary<Transform, HudPart> partOf, out HudPart part)
    {
        // A placeholder only; callers read the part only when an outer was found.
        part = HudPart.ProgressBar;
        for (var parent = transform.parent; parent != null; parent = parent.parent)
        {
            if (claimed.Contains(parent))
            {
                part = partOf[parent];
                return parent;
            }
        }

        return null;
    }

    /// <summary>
    /// Counts ancestors up to the scene root; used only to sort outer pieces first.
    /// </summary>
    private static int Depth(Transform transform)
    {
        var depth = 0;
        for (var parent = transform.parent; parent != null; parent = parent.parent)
        {
            depth++;
        }

        return depth;
    }

    private void Apply(Target target)
    {
        var piece = target.Piece;
        if (piece == null)
        {
            return;
        }

        var scale = Scale(target.Part);
        // An outer only counts while it is held, meaning it is scaled right now. The outside-in
        // sort means it has already been applied on this redraw.
        var underOuter = target.Outer != null && _held.ContainsKey(target.Outer);
        var position = piece.localPosition;
        var size = piece.localScale;
        var isHeld = _held.TryGetValue(piece, out var held);
        // At 100% a piece that was never touched and sits in nothing scaled is left entirely
        // alone.
        if (!isHeld && !underOuter && Mathf.Approximately(scale, 1f))
        {
            return;
        }

        // Anything other than what was last written here is the layout's own
        // value, and becomes the new base.
        if (!isHeld || !Same(position, held.Position))
        {
            held.BasePosition = position;
        }

        if (!isHeld || !Same(size, held.Scale))
        {
            held.BaseScale = size;
        }

        // Back at 100%, with no outer to correct for, the layout's own values go back and the
        // piece is forgotten.
        if (!underOuter && Mathf.Approximately(scale, 1f))
        {
            piece.localPosition = held.BasePosition;
            piece.localScale = held.BaseScale;
            _held.Remove(piece);
            return;
        }

        // A piece inside a hidden one doesn't take the hidden piece's ratio. It is placed against
        // that piece's base instead.
        var followsOuter = underOuter && !Hides(target.OuterPart);
        var factor = Vector3.one * scale;
        if (followsOuter)
        {
            // A piece inside a scaled piece already grows with it, so the outer's growth is
            // divided back out. With the outer at 1.5 (base 1) and this part at 1.2, the factor is
            // 1.2 / 1.5 = 0.8, and the piece ends up 1.5 × 0.8 = 1.2 times its base.
            factor = Vector3.Scale(factor, Divide(_held[target.Outer].BaseScale, target.Outer.localScale));
        }

        var newScale = Vector3.Scale(held.BaseScale, factor);
        var newPosition = held.BasePosition;
        if (!target.AboutPivot && StillPoint(piece, held, target.Outer != null, out var still))
        {
            newPosition = new Vector3(
                HudMath.Toward(held.BasePosition.x, still.x, factor.x),
                HudMath.Toward(held.BasePosition.y, still.y, factor.y),
                HudMath.Toward(held.BasePosition.z, still.z, factor.z));
        }

        // The outer is scaled but hidden, so the piece is placed as though the outer were still at
        // its base.
        if (underOuter && !followsOuter)
        {
            AgainstOuter(target, ref newPosition, ref newScale);
        }

        // Only a real change is written, so pieces that haven't moved aren't rewritten on every
        // redraw.
        if (!Same(position, newPosition))
        {
            piece.localPosition = newPosition;
        }

        if (!Same(size, newScale))
        {
            piece.localScale = newScale;
        }

        // Read back from the transform, so the next comparison is against what it really holds.
        held.Position = piece.localPosition;
        held.Scale = piece.localScale;
        _held[piece] = held;
    }

    // Puts a piece where it would be if the piece it sits inside were still
    // at its base size and position.
    private void AgainstOuter(Target target, ref Vector3 position, ref Vector3 scale)
    {
        var outer = target.Outer;
        var parent = target.Piece.parent;
        var outerHeld = _held[outer];
        var outerPosition = outer.localPosition;
        var outerScale = outer.localScale;
        var offset = parent == outer ? Vector3.zero : outer.InverseTransformPoint(parent.position);
        // Compares world scales only, so this holds while nothing between the outer and the parent
        // is rotated.
        var ratio = parent == outer ? Vector3.one : Divide(parent.lossyScale, outer.lossyScale);
        // Where the piece would land in the outer's parent if the outer were at its base position
        // and scale. The next line solves the same sum against the outer's current values. With
        // the outer's base at 0 and 1, its current values at 10 and 2, and the piece at 5, the
        // piece moves to (5 - 10) / 2 = -2.5, which still lands at 10 + 2 × -2.5 = 5.
        var wanted = outerHeld.BasePosition + Vector3.Scale(outerHeld.BaseScale, offset + Vector3.Scale(ratio, position));
        position = Divide(wanted - outerPosition - Vector3.Scale(outerScale, offset), Vector3.Scale(outerScale, ratio));
        scale = Vector3.Scale(scale, Divide(outerHeld.BaseScale, outerScale));
    }

    /// <summary>
    /// A zero divisor leaves that component as it is rather than producing infinity.
    /// </summary>
    private static Vector3 Divide(Vector3 a, Vector3 b) =>
        new(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);

    // The point of a piece that stays put while it's scaled: for a piece
    // inside another, the spot its anchors point at, kept within the piece;
    // otherwise the corner or edge it's anchored by.
    private static bool StillPoint(Transform piece, Held held, bool inner, out Vector3 still)
    {
        still = default;
        if (piece is not RectTransform rect)
        {
            return false;
        }

        var box = rect.rect;
        // The anchors' midpoint in the parent, clamped into the piece's base box, with both
        // measured in the parent's space. This needs an unrotated piece; a rotated one uses the
        // anchored corner below.
        if (inner && rect.parent is RectTransform parent && rect.localRotation == Quaternion.identity)
        {
            var parentBox = parent.rect;
            var anchor = (rect.anchorMin + rect.anchorMax) * 0.5f;
            var target = new Vector2(parentBox.xMin + parentBox.width * anchor.x,
                parentBox.yMin + parentBox.height * anchor.y);
            var left = held.BasePosition.x + held.BaseScale.x * box.xMin;
            var right = held.BasePosition.x + held.BaseScale.x * box.xMax;
            var bottom = held.BasePosition.y + held.BaseScale.y * box.yMin;
            var top = held.BasePosition.y + held.BaseScale.y * box.yMax;
            still = new Vector3(
                Mathf.Clamp(target.x, Mathf.Min(left, right), Mathf.Max(left, right)),
                Mathf.Clamp(target.y, Mathf.Min(bottom, top), Mathf.Max(bottom, top)),
                held.BasePosition.z);
            return true;
        }

        var edge = new Vector3(
            box.xMin + box.width * HudMath.Edge(rect.anchorMin.x, rect.anchorMax.x),
            box.yMin + box.height * HudMath.Edge(rect.anchorMin.y, rect.anchorMax.y),
            0f);
        // The anchored corner or edge, turned by the piece's rotation and measured from its base
        // position.
        still = held.BasePosition + rect.localRotation * Vector3.Scale(held.BaseScale, edge);
        return true;
    }

    // Puts a piece back, unless the game has already written its own values.
    private void Restore(Transform piece)
    {
        // A destroyed piece is only dropped from the list and is never written to.
        if (piece != null && _held.TryGetValue(piece, out var held))
        {
            if (Same(piece.localPosition, held.Position))
            {
                piece.localPosition = held.BasePosition;
            }

            if (Same(piece.localScale, held.Scale))
            {
                piece.localScale = held.BaseScale;
            }
        }

        _held.Remove(piece);
    }

    internal void RestoreAll()
    {
        // Copied first, because Restore removes entries as it goes.
        foreach (var piece in new List<Transform>(_held.Keys))
        {
            Restore(piece);
        }

        _held.Clear();
    }

    private static bool Same(Vector3 a, Vector3 b) =>
        HudMath.Same(a.x, b.x) && HudMath.Same(a.y, b.y) && HudMath.Same(a.z, b.z);

    private static object Read(object owner, string field)
    {
        var type = owner.GetType();
        // Keyed by the concrete type, so a subclass has its own entry.
        var key = type.FullName + "." + field;
        if (!Fields.TryGetValue(key, out var info))
        {
            info = AccessTools.Field(type, field);
            Fields[key] = info;
            if (info == null)
            {
                Plugin.LogChange("hud:missing:" + key,
                    "HUD: " + type.Name + "." + field + " isn't in this game version; that piece keeps the game's size.");
            }
        }

        return info?.GetValue(owner);
    }

    private static Transform AsTransform(object value)
    {
        // Unity's null check, so a destroyed component counts as missing.
        if (value is Component component && component != null)
        {
            return component.transform;
        }

        if (value is GameObject gameObject && gameObject != null)
        {
            return gameObject.transform;
        }

        return null;
    }

    private static Transform Member(object owner, string field) => AsTransform(Read(owner, field));

    private static IEnumerable<Transform> Members(object owner, string field)
    {
        if (Read(owner, field) is not IEnumerable items)
        {
            yield break;
        }

        foreach (var item in items)
        {
            var transform = AsTransform(item);
            if (transform != null)
            {
                yield return transform;
            }
        }
    }

    private static string Path(Transform transform)
    {
        var names = new List<string>();
        for (var current = transform; current != null; current = current.parent)
        {
            names.Insert(0, current.name);
        }

        return string.Join("/", names);
    }
}
