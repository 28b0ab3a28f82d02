/*
 * Runs the mod inside the game: Awake binds settings, loads the preset and filter stores, builds
 * the features, applies the Harmony patches and subscribes to game events, and Update then handles
 * housekeeping each frame before it applies or restores every feature. Whether features apply
 * depends on General.Enabled and on a view that the toggle key cycles. Writes made by the mod's
 * own keys are saved once on a short timer. Edits to the config file from outside are found by its
 * last write time and reloaded, but not while a save is pending. Notices go to the screen,
 * nowhere, or into a batch per kind that is posted to chat, with an on-screen label drawn in OnGUI
 * as the fallback.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LightGreen.Presets;
using LightGreen.Systems;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using LightGreen.Core;

namespace LightGreen
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.lightgreen";
        public const string Name = "LightGreen";
        public const string Version = "0.4.0";

        /// <summary>
        /// Awake compares this with Application.unityVersion, and a mismatch only logs a warning;
        /// loading continues.
        /// </summary>
        internal const string ExpectedUnity = "6000.3.27f2";
        internal static ManualLogSource Log;

        /// <summary>
        /// Timing slot for Update's housekeeping, measured from the start of Update to just before
        /// the features apply or restore.
        /// </summary>
        private static readonly int HousekeepingTiming = WorkTiming.Part("Keys and config");
        // Last line written per changing source, so a woken source says so once.
        private static readonly Dictionary<string, string> Logged =
            new Dictionary<string, string>();

        /// <summary>
        /// The toggle key cycles On → HudOnly → Off → On. On applies the features and the HUD
        /// scaling, HudOnly restores the features but keeps the HUD scaling, and Off restores both.
        /// </summary>
        private enum View { On, HudOnly, Off }

        private View _view = View.On;

        private readonly FeatureHost _features = new FeatureHost();
        private readonly EnvironmentController _environment = new EnvironmentController();
        private readonly SunShadows _shadows = new SunShadows();
        private readonly AmbientOcclusion _occlusion = new AmbientOcclusion();
        private readonly LightPool _lightPool = new LightPool();
        private readonly PhotoFilter _filter = new PhotoFilter();
        private readonly Footprints _footprints = new Footprints();
        private readonly HudScaler _hud = new HudScaler();
        /// <summary>
        /// Set in Awake; OnDestroy reaches it through ?. in case Awake stopped before assigning it.
        /// </summary>
        private VolumeLayer _volumes;
        private Rain _rain;
        private Snow _snow;
        private CartoonRain _cartoonRain;
        private Harmony _harmony;
        /// <summary>
        /// ReloadConfigIfEdited skips the file until unscaled time reaches this value, and each
        /// check moves it 1 s ahead; SyncFilterChoices sets it to 0 to force a check.
        /// </summary>
        private float _nextConfigCheck;
        /// <summary>
        /// The config file's last write time as this code last knew it; default means not read yet,
        /// so the first check only records a baseline.
        /// </summary>
        private DateTime _configWriteTime;
        private bool _savePending;
        private float _saveDue;
        private const float SaveDelay = 0.5f;
        /// <summary>
        /// The joined filter choice list as last saved, so SyncFilterChoices saves only when the
        /// list really changes.
        /// </summary>
        private string _filterChoicesWritten;
        /// <summary>
        /// FilterStore.Revision at the last sync; Update syncs again whenever the two differ.
        /// </summary>
        private int _filterRevisionSeen;
        private string _notice;
        private float _noticeUntil;
        private GUIStyle _noticeStyle;
        /// <summary>
        /// Latest text per notice kind; _pendingKinds keeps the kinds in first-notified order. A
        /// repeat of a kind replaces its text but keeps its place, so time, filter, time posts as
        /// time (newest text) and then filter.
        /// </summary>
        private readonly Dictionary<string, string> _pendingNotices = new Dictionary<string, string>();
        private readonly List<string> _pendingKinds = new List<string>();
        /// <summary>
        /// Every Notify moves this later, so a burst of notices flushes NoticeDelay after the last
        /// one.
        /// </summary>
        private float _noticesDueAt;
        /// <summary>
        /// Keys that threw for the keyboard held in _keysFor; the set is cleared when a different
        /// keyboard object appears, so each missing key is warned about once per keyboard.
        /// </summary>
        private static readonly HashSet<Key> MissingKeys = new HashSet<Key>();
        private static Keyboard _keysFor;

        private void Awake()
        {
            Log = Logger;
            CoreLog.Source = Logger;
            Settings.Bind(Config);
            // Recorded before the stores load, so SyncFilterChoices saves only if the loaded
            // filters change the list.
            _filterChoicesWritten = string.Join(", ", FilterChoices.Current());
            PresetStore.Load(Log);
            FilterStore.Load(Log);
            SyncFilterChoices();
            GameEvents.Hook(Log);
            _harmony = new Harmony(Guid);

            // Built before it is added because it takes the environment and the filter it works
            // with.
            _volumes = new VolumeLayer(_environment, _filter);
            _features.Add(new WeatherSky(_environment));
            _features.Add(_environment);
            _features.Add(_filter);
            _features.Add(_volumes);
            _features.Add(new MaterialTuner(_environment));
            _features.Add(_shadows);
            _features.Add(_occlusion);
            _features.Add(new GrassToggle());
            _features.Add(new EffectLights(_lightPool));
            _features.Add(new LightningLights(_lightPool));
            _features.Add(new CityNight(_lightPool, _environment));
            _features.Add(new BallGlow(_environment));
            _features.Add(_lightPool);
            _rain = new Rain(_environment);
            _features.Add(_rain);
            _cartoonRain = new CartoonRain(_environment);
            _features.Add(_cartoonRain);
            _snow = new Snow(_environment);
            _features.Add(_snow);
            _features.Add(_footprints);

            // TryApply's result is kept only for some hooks, in static flags the features can
            // check to see whether their hook took.
            new PatchModule(typeof(EffectLights.PlayedPatch),
                "Hook: Effects played").TryApply(_harmony, Log);
            new PatchModule(typeof(LightningLights.StrikePatch),
                "Hook: Lightning strikes").TryApply(_harmony, Log);
            new PatchModule(typeof(Footprints.StepPatch),
                "Hook: Footsteps").TryApply(_harmony, Log);
            new PatchModule(typeof(Footprints.EffectPatch),
                "Hook: Footprint effects").TryApply(_harmony, Log);
            GrassToggle.Hooked =
                new PatchModule(typeof(GrassToggle.DrawPatch),
                    "Hook: Grass drawing").TryApply(_harmony, Log);
            GrassFreeDepth.GrassHooked =
                new PatchModule(typeof(GrassFreeDepth.GrassPatch),
                    "Hook: Grass material").TryApply(_harmony, Log);
            GrassFreeDepth.HTraceHooked =
                new PatchModule(typeof(GrassFreeDepth.HTracePatch),
                    "Hook: Ambient occlusion depth").TryApply(_harmony, Log);
            new PatchModule(typeof(HudPatches.MarkerPatch),
                "Hook: HUD markers").TryApply(_harmony, Log);
            new PatchModule(typeof(HudPatches.NameTagPatch),
                "Hook: HUD name tags").TryApply(_harmony, Log);
            new PatchModule(typeof(HudPatches.PopupPatch),
                "Hook: HUD pop-up words").TryApply(_harmony, Log);
            BallGlow.Hooked =
                new PatchModule(typeof(BallGlow.AwakePatch),
                    "Hook: Balls made").TryApply(_harmony, Log);
            _hud.Hook();

            // Forgets the "hole:" log lines so that LogChange writes them again for the new
            // biome's holes.
            GameEvents.BiomeChanged += biome =>
            {
                Log.LogInfo(string.Format("Biome: {0}.", biome));
                ForgetLogged("hole:");
                _features.OnBiomeChanged();
                _hud.Rescan();
            };
            GameEvents.HoleChanged += () => { _hud.Rescan(); _features.OnHoleChanged(); };
            GameEvents.GraphicsSettingsApplied += _shadows.OnGameApplied;
            PresetStore.Reloaded += _environment.OnPresetsReloaded;
            Settings.Time.SettingChanged += (_, __) =>
                Notify("time", string.Format(
                    "Time of day: {0}", Settings.Time.Value));
            Settings.Filter.SettingChanged += (_, __) =>
                Notify("filter", "Filter: " + Settings.Filter.Value);
            // Weather reports its own changes through the same notice batching as the keys.
            Weather.Start(notice => Notify("weather", notice));
            if (Application.unityVersion != ExpectedUnity)
            {
                Log.LogWarning(
                    "The game runs Unity " + Application.unityVersion + "; this LightGreen was made for "
                    + ExpectedUnity + " (Super Battle Golf 1.4.1). The game may have updated: some effects "
                    + "may not work until LightGreen does too.");
            }
            Settings.Enabled.SettingChanged += (_, __) =>
                Log.LogInfo(Settings.Enabled.Value
                    ? "Enabled."
                    : "Disabled (General.Enabled = false): the game's own look.");

            Log.LogInfo(
                Name + " " + Version + " loaded: " + Application.productName + " " + Application.version
                + ", Unity " + Application.unityVersion + ". "
                + _features.Count + " features. "
                + Settings.ToggleKey.Value + " compares with the game's own look"
                + " (on, HUD only, off), "
                + Settings.TimeKey.Value + " changes the time of day, "
                + Settings.RainKey.Value + " steps the weather (clear, rain, cartoon rain, snow), "
                + Settings.FilterKey.Value + " changes the photo filter."
                + (Settings.Enabled.Value ? "" : " (Off: General.Enabled = false.)"));
        }

        /// <summary>
        /// Pending notices and a save that is due run before the reload check; since SaveNow
        /// records its own write time, that check does not take the mod's save for an outside edit.
        /// </summary>
        private void Update()
        {
            WorkTiming.LogLongFrames = Settings.TimingLog.Value;
            WorkTiming.NextFrame();
            long started = WorkTiming.Now;
            if (_pendingKinds.Count > 0 && Time.unscaledTime >= _noticesDueAt)
            {
                FlushNotices();
            }
            // Writes in quick succession are saved once, after they settle.
            if (_savePending && Time.unscaledTime >= _saveDue)
            {
                SaveNow();
            }

            ReloadConfigIfEdited();
            PresetStore.Poll();
            FilterStore.Poll();
            if (FilterStore.Revision != _filterRevisionSeen)
            {
                SyncFilterChoices();
            }
            Vr.Poll();
            ReadKeys();
            WorkTiming.Add(HousekeepingTiming, started);
            // Restore runs every frame while not applying, not just once on the switch.
            if (Settings.Enabled.Value && _view == View.On)
            {
                _features.Apply();
            }
            else
            {
                _features.Restore();
            }
            // The HUD is rescaled in every view but the game's own look.
            HudScaler.Active = Settings.Enabled.Value && _view != View.Off;
        }

        /// <summary>
        /// Reads nothing while disabled, so the view can't be cycled then. The time, weather and
        /// filter keys act only in the On view.
        /// </summary>
        private void ReadKeys()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !Settings.Enabled.Value)
            {
                return;
            }
            if (Pressed(keyboard, Settings.ToggleKey.Value))
            {
                _view = _view == View.On
                    ? View.HudOnly
                    : _view == View.HudOnly ? View.Off : View.On;
                string look = _view == View.On ? "on"
                    : _view == View.HudOnly ? "HUD only (the game's own look)"
                    : "off (the game's own look)";
                Log.LogInfo(look);
                Notify("toggle", look);
            }
            if (Pressed(keyboard, Settings.TimeKey.Value) && _view == View.On)
            {
                OwnWrite(EnvironmentController.StepTime);
                Log.LogInfo(string.Format(
                    "Time of day: {0}", Settings.Time.Value));
            }
            if (Pressed(keyboard, Settings.RainKey.Value) && _view == View.On)
            {
                OwnWrite(Weather.Step);
                Log.LogInfo(Weather.Notice() + " (RainKey).");
            }
            if (Pressed(keyboard, Settings.FilterKey.Value) && _view == View.On)
            {
                // Shift held with the filter key steps the filter backwards.
                bool back = keyboard.shiftKey.isPressed;
                OwnWrite(() => Settings.Filter.Value =
                    PhotoFilter.Step(Settings.Filter.Value, back ? -1 : 1));
                Log.LogInfo("Photo filter: " + Settings.Filter.Value
                    + " (FilterKey" + (back ? " with Shift" : "") + ").");
            }
        }

        // A change made by this mod's own keys; saved on a short timer, with
        // other writes before the timer ends sharing the one save.
        private void OwnWrite(System.Action change)
        {
            bool before = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                change();
            }
            finally
            {
                Config.SaveOnConfigSet = before;
            }
            _savePending = true;
            _saveDue = Time.unscaledTime + SaveDelay;
        }

        private void SaveNow()
        {
            // Cleared before saving, so a failing save is not retried every frame.
            _savePending = false;
            try
            {
                Config.Save();
                // Records the mod's own write so that the next reload check does not treat it as
                // an outside edit.
                _configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            }
            catch (Exception e)
            {
                Log.LogWarning(string.Format(
                    "Couldn't save the config file: {0}", e));
            }
        }

        // One log line per change of a changing fact (the hole, say); a line every
        // frame before the change reads as lag in the log.
        internal static void LogChange(string key, string message)
        {
            // Compared per key: a repeat of the same message for a key writes nothing, and a
            // different one is logged and remembered.
            string written;
            if (Logged.TryGetValue(key, out written) && written == message)
            {
                return;
            }
            Logged[key] = message;
            Log.LogInfo(message);
        }

        // Drops lines a new biome makes stale: those about the holes before.
        private static void ForgetLogged(string prefix)
        {
            // Iterates over a copy of the keys because removing from the dictionary while
            // enumerating it would throw.
            foreach (string key in new List<string>(Logged.Keys))
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    Logged.Remove(key);
                }
            }
        }

        /// <summary>
        /// Key.None means unbound. The keyboard indexer throws ArgumentException for keys this
        /// keyboard lacks, and such a key is remembered so the warning appears once and later
        /// checks return false at once.
        /// </summary>
        private static bool Pressed(Keyboard keyboard, Key key)
        {
            if (key == Key.None)
            {
                return false;
            }
            if (!ReferenceEquals(keyboard, _keysFor))
            {
                _keysFor = keyboard;
                MissingKeys.Clear();
            }
            if (MissingKeys.Contains(key))
            {
                return false;
            }
            try
            {
                return keyboard[key].wasPressedThisFrame;
            }
            catch (ArgumentException)
            {
                MissingKeys.Add(key);
                Log.LogWarning(string.Format(
                    "The key {0} isn't on this keyboard ({1}); pick another in the [Keys] settings.",
                    key, keyboard.displayName));
                return false;
            }
        }

        private void SyncFilterChoices()
        {
            // The revision is stored first, so an unchanged list also stops Update from syncing
            // again.
            _filterRevisionSeen = FilterStore.Revision;
            string fresh = string.Join(", ", FilterChoices.Current());
            if (fresh == _filterChoicesWritten)
            {
                return;
            }
            _filterChoicesWritten = fresh;
            try
            {
                // Fold in any edits made since the last check first; otherwise
                // this save would carry echoes of settings the file disagrees with.
                if (_configWriteTime != default(DateTime) && !_savePending)
                {
                    // Zeroing the throttle makes the reload check run now instead of up to a
                    // second later.
                    _nextConfigCheck = 0;
                    ReloadConfigIfEdited();
                }
                // Saves even when the folding reload was skipped, for example on the first sync
                // before any baseline was recorded.
                SaveNow();
            }
            catch (Exception e)
            {
                Log.LogWarning(string.Format(
                    "Couldn't update the photo filter list in the config file: {0}", e));
            }
        }

        /// <summary>
        /// Runs at most once a second and does nothing while a save is pending. The first pass only
        /// records the write time; after that, any different write time reloads the config and
        /// records the time again.
        /// </summary>
        private void ReloadConfigIfEdited()
        {
            if (_savePending)
            {
                // Writing now would push edits made since this one took hold.
                return;
            }
            if (Time.unscaledTime < _nextConfigCheck)
            {
                return;
            }
            _nextConfigCheck = Time.unscaledTime + 1f;
            try
            {
                DateTime written = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                if (_configWriteTime == default(DateTime))
                {
                    _configWriteTime = written;
                    return;
                }
                if (written == _configWriteTime)
                {
                    return;
                }
                Config.Reload();
                _configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                Log.LogInfo("Config reloaded.");
            }
            catch (Exception e)
            {
                Log.LogWarning(string.Format("Couldn't reload the config: {0}", e));
            }
        }

        /// <summary>
        /// Screen shows at once and Off drops the notice; any other value batches it by kind. A
        /// NoticeDelay of 0 or less flushes straight away.
        /// </summary>
        private void Notify(string kind, string text)
        {
            switch (Settings.Notices.Value)
            {
                case NoticeTarget.Screen:
                    ShowOnScreen(text);
                    return;
                case NoticeTarget.Off:
                    return;
            }
            if (!_pendingNotices.ContainsKey(kind))
            {
                _pendingKinds.Add(kind);
            }
            _pendingNotices[kind] = text;
            _noticesDueAt = Time.unscaledTime + Settings.NoticeDelay.Value;
            if (Settings.NoticeDelay.Value <= 0f)
            {
                FlushNotices();
            }
        }

        /// <summary>
        /// Each pending kind is posted to chat in order; those that fail, or every one when the
        /// chat box is hidden, are joined into a single on-screen line.
        /// </summary>
        private void FlushNotices()
        {
            List<string> unposted = new List<string>();
            foreach (string kind in _pendingKinds)
            {
                string text = _pendingNotices[kind];
                // With the game's chat box hidden, never leave the player without the notice.
                if (HudScaler.Hides(HudPart.Chat) || !ChatNotices.TryPost(text))
                {
                    unposted.Add(text);
                }
            }
            _pendingKinds.Clear();
            _pendingNotices.Clear();
            if (unposted.Count > 0)
            {
                ShowOnScreen(string.Join("  ·  ", unposted.ToArray()));
            }
        }

        private void ShowOnScreen(string text)
        {
            _notice = text;
            // The notice stays for 2.5 s of unscaled time, and a newer one replaces it and
            // restarts that time.
            _noticeUntil = Time.unscaledTime + 2.5f;
        }

        private void OnGUI()
        {
            if (_notice == null || Time.unscaledTime > _noticeUntil)
            {
                return;
            }
            // Sizes are relative to a 1080-pixel-high screen: at 1440 pixels the scale is about
            // 1.33, so the font is RoundToInt(29.3) = 29 and the box starts at about (32, 32).
            float scale = Screen.height / 1080f;
            if (_noticeStyle == null)
            {
                // Created lazily inside OnGUI, where GUI.skin can be read.
                _noticeStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            }
            _noticeStyle.fontSize = Mathf.RoundToInt(22f * scale);
            Rect area = new Rect(24f * scale, 24f * scale, 900f * scale, 40f * scale);
            string text = Name + ": " + _notice;
            // A translucent black copy 2 pixels down and right is drawn first, then the white text
            // over it, as a drop shadow.
            _noticeStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(area.x + 2f, area.y + 2f, area.width, area.height), text, _noticeStyle);
            _noticeStyle.normal.textColor = Color.white;
            GUI.Label(area, text, _noticeStyle);
        }

        private void OnDestroy()
        {
            // A save still waiting on its timer is written before teardown, so the last key
            // presses are not lost.
            if (_savePending)
            {
                SaveNow();
            }
            // Features are restored before the shared objects they use are destroyed.
            _features.RestoreAll();
            _volumes?.Destroy();
            _filter.Destroy();
            _occlusion.Destroy();
            _lightPool.Destroy();
            _rain?.Destroy();
            _snow?.Destroy();
            _cartoonRain?.Destroy();
            _hud.Unhook();
            _harmony?.UnpatchSelf();
            GameEvents.Unhook();
        }
    }
}
