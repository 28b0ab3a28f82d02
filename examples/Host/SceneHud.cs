// The game's HUD in a hole scene: the match canvas holding the HUD singletons and the pieces that
// HudScaler looks for, and the world-space markers, name tags and pop-up words that HudPatches sizes.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LightGreen.Host
{
    internal static class SceneHud
    {
        /// <summary>Every piece built, for `show hud`.</summary>
        private static readonly List<Transform> Pieces = new List<Transform>();

        private static Transform _canvas;

        internal static void Build()
        {
            Pieces.Clear();
            var canvas = new GameObject("Gameplay Canvas", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            canvas.AddComponent<GameplayScreenspaceUiCanvas>();
            _canvas = canvas.transform;

            // The bar along the top, with its wind readout; the swing's own wind readout.
            Transform bar = Piece<HoleProgressBarUi>(0.5f, 1f).transform;
            Piece<WindInfoUi>(0.5f, 0.5f, bar);
            Piece<WindInfoUi>(0.8f, 0.2f);

            Hotkeys hotkeys = Piece<Hotkeys>(0.5f, 0f);
            Set(hotkeys, "inventoryGroup", Child("Inventory", hotkeys.transform));
            Set(hotkeys, "inventoryPitchGroup", Child("Inventory Pitch", hotkeys.transform));
            Set(hotkeys, "cycleLeftButtonPrompt", Child("Cycle Left", hotkeys.transform));
            Set(hotkeys, "cycleRightButtonPrompt", Child("Cycle Right", hotkeys.transform));
            Set(hotkeys, "hotkeyUis", new[] { Child("Hotkey 1", hotkeys.transform), Child("Hotkey 2", hotkeys.transform) });
            Set(hotkeys, "swingGroup", Child("Swing", hotkeys.transform));
            Set(hotkeys, "swingButtonPromptsGroup", Child("Swing Prompts", hotkeys.transform));
            Set(hotkeys, "swingButtonPrompts", new[] { Child("Swing Prompt", hotkeys.transform) });
            Piece<SwingPitchUi>(0.6f, 0.1f);
            Piece<SwingPowerBarUi>(0.4f, 0.1f);

            ButtonPromptManager prompts = Piece<ButtonPromptManager>(0.5f, 0.5f);
            Set(prompts, "leftCorner", (RectTransform)Child("Left Corner", prompts.transform).transform);
            Set(prompts, "center", (RectTransform)Child("Center", prompts.transform).transform);
            Transform world = (RectTransform)Child("World", prompts.transform).transform;
            Set(prompts, "world", world);
            Child("World Prompt", world);

            // The chat, whose UI settings SceneChat gives.
            Piece<TextChatUi>(0f, 0.3f);
            Piece<InfoFeed>(1f, 1f);
            Piece<Scoreboard>(0.5f, 0.5f);
            Piece<VoiceChatIndicatorsHud>(0f, 0.6f);
            Piece<HoleInfoUi>(0.5f, 0.8f);
            Piece<HoleOverviewCameraUi>(0.5f, 0.7f);
            Piece<TeeOffCountdown>(0.5f, 0.6f);
            Piece<MatchEndCountdown>(0.9f, 0.9f);
            Piece<NextMatchCountdown>(0.9f, 0.8f);
            Piece<GameObjectiveMessageUi>(0.5f, 0.9f);
            Piece<OutOfBoundsMessage>(0.5f, 0.4f);
            Piece<BallStatusMessage>(0.5f, 0.35f);
            Piece<AheadOfBallMessage>(0.5f, 0.3f);
            Piece<TeamAutoBalanceMessageUi>(0.5f, 0.25f);
            Piece<VoteKickUi>(0f, 0.9f);
            Piece<TeamProgressUi>(0.3f, 1f);
            Piece<SpectatorButtonPrompts>(0.5f, 0.05f);
            Piece<SpeedBoostWheelUi>(0.2f, 0.2f);

            // The reticles: lock-on ones as the manager's children, the target one, the "not
            // allowed" one, and one found by its component.
            Child("Lock-on Reticle", Piece<LockOnTargetUiManager>(0.5f, 0.5f).transform);
            Piece<TargetReticleUi>(0.5f, 0.5f);
            ReticleManager reticles = Piece<ReticleManager>(0.5f, 0.5f);
            Set(reticles, "disallowedReticle", (RectTransform)Child("Disallowed Reticle", reticles.transform).transform);
            Piece<Reticle>(0.5f, 0.5f);

            // The timer bars as the manager's children: a wall staff's and a giant one.
            Transform timers = Piece<TimerBarUiManager>(0.5f, 0.75f).transform;
            TimerBarUiManager.WallStaffWallTimerSettings = new TimerBarUiSettings();
            TimerBarUi wall = Piece<TimerBarUi>(0.5f, 0.5f, timers), giant = Piece<TimerBarUi>(0.5f, 0.5f, timers);
            Set(wall, "settings", TimerBarUiManager.WallStaffWallTimerSettings);
            Set(giant, "settings", new TimerBarUiSettings());
            wall.name = "Wall Timer";
            giant.name = "Giant Timer";

            Piece<RestartPrompt>(0.5f, 0.15f);
            Piece<TutorialPromptUi>(1f, 0.5f);
            Piece<TutorialObjectiveUi>(1f, 0.6f);
            QuickChat quickChat = Piece<QuickChat>(0f, 0.5f);
            Set(quickChat, "quickChat", (RectTransform)Child("Quick Chat Panel", quickChat.transform).transform);

            // In the world: a marker of each kind, a name tag and a pop-up word.
            new GameObject("Worldspace Icons").AddComponent<WorldspaceIconManager>();
            Marker("Hole Marker", WorldspaceIconManager.HoleIconSettings = new WorldspaceIconUiSettings());
            Marker("Ball Marker", WorldspaceIconManager.BallIconSettings = new WorldspaceIconUiSettings());
            Marker("Teammate Marker", WorldspaceIconManager.TeammateIconSettings = new WorldspaceIconUiSettings());
            Marker("Objective Marker", WorldspaceIconManager.ObjectiveIconSettings = new WorldspaceIconUiSettings());
            WorldspaceIconManager.BallDispenserIconSettings = new WorldspaceIconUiSettings();
            WorldspaceIconManager.HomingWarningIconSettings = new WorldspaceIconUiSettings();
            WorldspaceIconManager.BallDeflectionIconSettings = new WorldspaceIconUiSettings();
            WorldspaceIconManager.CustomizationMenuIconSettings = new WorldspaceIconUiSettings();
            Pieces.Add(new GameObject("Name Tag").AddComponent<NameTagUi>().transform);
            Pieces.Add(new GameObject("Popup Word").AddComponent<TextPopupUi>().transform);
        }

        /// <summary>One line: how many pieces there are and those not at the game's size.</summary>
        internal static string Describe()
        {
            Transform[] live = Pieces.Where(p => p != null).ToArray();
            string[] sized = live.Where(p => p.localScale != Vector3.one)
                .Select(p => $"{p.name} {p.localScale.x:0.####}").ToArray();
            return $"{live.Length} pieces; not at the game's size: {(sized.Length > 0 ? string.Join(", ", sized) : "none")}";
        }

        /// <summary>A HUD component on its own RectTransform, under the canvas or the given parent, at an anchor.</summary>
        private static T Piece<T>(float x, float y, Transform parent = null) where T : Component
        {
            GameObject piece = Child(typeof(T).Name, parent ?? _canvas, x, y);
            return piece.AddComponent<T>();
        }

        /// <summary>A RectTransform placed at its anchor, 200 by 100 units.</summary>
        private static GameObject Child(string name, Transform parent, float x = 0.5f, float y = 0.5f)
        {
            var piece = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)piece.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(x, y);
            rect.sizeDelta = new Vector2(200f, 100f);
            Rect area = parent is RectTransform outer ? outer.rect : default;
            rect.localPosition = new Vector3(area.xMin + area.width * x, area.yMin + area.height * y, 0f);
            Pieces.Add(rect);
            return piece;
        }

        private static void Marker(string name, WorldspaceIconUiSettings settings)
        {
            var marker = new GameObject(name, typeof(RectTransform)).AddComponent<WorldspaceIconUi>();
            Set(marker, "settings", settings);
            Pieces.Add(marker.transform);
        }

        private static void Set(object owner, string field, object value) =>
            AccessTools.Field(owner.GetType(), field).SetValue(owner, value);
    }
}
