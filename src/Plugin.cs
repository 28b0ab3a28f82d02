/*
 * Runs the whole visual layer from one BepInEx plugin. Awake builds the features into one
 * FeatureHost, installs the Harmony hooks and wires up game and setting events. Each Update first
 * does housekeeping (due notices, delayed saves, config and preset polling, keys) and then applies
 * or restores the whole look. The current View decides both whether the look is applied and,
 * through SyncHudState, what HudScaler does to the HUD. Key changes go through OwnWrite, which
 * holds off BepInEx's own save and schedules one delayed SaveNow; SaveNow merges outside edits
 * using the write time kept in _configWriteTime, which ConfigSavePatch refreshes after every save
 * of ours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LightGreen.Core;
using LightGreen.Presets;
using LightGreen.Systems;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using TMPro;
using UI = UnityEngine.UI;

namespace LightGreen
{
    /// <summary>
    /// A change-the-look mod for Super Battle Golf. The toggle key steps through
    /// five views: my whole look, the game's own look with the HUD changes, the
    /// game's own look unchanged, and my look or the game's without the top HUD.
    /// Shift steps back; the HUD key hides the HUD or brings it back in place.
    /// 
    /// The time of day, the weather and the photo filter have keys of their own;
    /// what they change is written to the config, merging edits the player made
    /// to the file in the meantime. No key does anything while a text box has
    /// the keyboard.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.lightgreen";
        public const string Name = "LightGreen";
        public const string Version = "0.5.1";

        /// <summary>The Unity version this was built against.</summary>
        internal const string ExpectedUnity = "6000.3.27f2";

        /// <summary>The five views the toggle steps through.</summary>
        private const int ViewCount = 5;

        /// <summary>
        /// Set from the plugin's logger in Awake before any other setup, and stays null until then;
        /// static so that LogChange and other static code can reach it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// The running plugin, read by ConfigSavePatch to tell this plugin's config file from any
        /// other; set first in Awake and cleared in OnDestroy, so a save after teardown records
        /// nothing.
        /// </summary>
        private static Plugin _instance;

        /// <summary>The features, applied and restored together.</summary>
        private readonly FeatureHost _features = new FeatureHost();

        /// <summary>The time of day, the sky and the weather's light.</summary>
        private readonly EnvironmentController _environment = new EnvironmentController();

        /// <summary>The sun's shadows, following the game's own graphics settings.</summary>
        private readonly SunShadows _shadows = new SunShadows();

        /// <summary>The grass.</summary>
        private readonly GrassToggle _grass = new GrassToggle();

        /// <summary>The lights at night.</summary>
        private readonly LightPool _lightPool = new LightPool();

        /// <summary>The photo filter.</summary>
        private readonly PhotoFilter _filter = new PhotoFilter();

        /// <summary>Footprints in snow.</summary>
        private readonly Footprints _footprints = new Footprints();

        /// <summary>The HUD scale, and what the view toggle's HUD steps do with it.</summary>
        private readonly HudScaler _hud = new HudScaler();

        /// <summary>
        /// These are assigned in Awake, most taking other features as constructor arguments, so
        /// OnDestroy reaches them with ?. in case Awake did not get that far.
        /// </summary>
        private VolumeLayer _volumes;
        private Rain _rain;
        private Snow _snow;
        private CartoonRain _cartoonRain;
        private AmbientOcclusion _occlusion;
        private Harmony _harmony;

        // =====================================================================
        // The view toggle
        // =====================================================================

        /// <summary>What the toggle key puts on screen.</summary>
        private View _view;

        /// <summary>The vanilla step (HUD only or off) the toggle last had, so the HUD key returns to it.</summary>
        private View _lastVanillaHudView = View.Off;

        /// <summary>What each step of the view toggle puts on screen.</summary>
        private enum View
        {
            /// <summary>
            /// The member order is the toggle order: ReadKeys casts the view to int and wraps it
            /// modulo ViewCount, so On is 0, OffNoHud is 4, and ViewCount has to equal the number
            /// of members.
            /// </summary>
            On,        // my whole look, HUD and all
            HudOnly,   // the game's own look, with the HUD changes
            Off,       // the game unchanged
            OnNoHud,   // my whole look, without the HUD
            OffNoHud,  // the game's own look, without the HUD
        }

        /// <summary>Whether my look is on screen — as opposed to the game's own view.</summary>
        private bool VisualsOn => _view == View.On || _view == View.OnNoHud;

        /// <summary>Whether the game's top HUD is put away entirely — the two no-HUD steps.</summary>
        private bool HideAllHud => _view == View.OnNoHud || _view == View.OffNoHud;

        // =====================================================================
        // Config writes
        // =====================================================================

        private float _nextConfigCheck;
        /// <summary>
        /// The config file's write time (UTC) as of our last save or reload. While it is default
        /// there is no baseline: ReloadConfigIfEdited then takes the current time as the baseline,
        /// and SaveNow skips the merge.
        /// </summary>
        private DateTime _configWriteTime;

        /// <summary>
        /// Set by OwnWrite or by a save retry. While it is set, ReloadConfigIfEdited does nothing,
        /// and Update calls SaveNow once Time.unscaledTime reaches _saveDue.
        /// </summary>
        private bool _savePending;
        /// <summary>
        /// Pushed SaveDelay ahead on every new change, so a burst of presses 0.2 s apart saves
        /// once, half a second after the last press.
        /// </summary>
        private float _saveDue;
        /// <summary>
        /// IO failures in the current batch; reset by each new OwnWrite and by each successful
        /// save.
        /// </summary>
        private int _saveRetries;
        /// <summary>
        /// The first attempt plus five retries are made; a failure on the last retry no longer
        /// passes the catch filter, falls to the general catch and drops the pending values from
        /// the save.
        /// </summary>
        private const int MaxSaveRetries = 5;

        /// <summary>The change in hand is the key's own write, not the player's.</summary>
        private bool _inOwnWrite;

        /// <summary>The change in hand is the file's own coming in, not the player's.</summary>
        private bool _reloadingConfig;

        /// <summary>The change in hand announces nothing: our own values put back after a reload.</summary>
        private bool _suppressNotices;

        /// <summary>
        /// Which values a key changed since the last save; SaveNow puts back only these after a
        /// reload, so the player's edits to every other value survive.
        /// </summary>
        private bool _dirtyTime;
        private bool _dirtyWeather;
        private bool _dirtyFilter;
        /// <summary>
        /// The values the keys set, kept apart from the bindings because Config.Reload in SaveNow
        /// overwrites the bindings with the file's contents.
        /// </summary>
        private TimeOfDay _pendingTime;
        private WeatherKind _pendingWeatherKind;
        /// <summary>
        /// The strength for the kind in _pendingWeatherKind; ApplyPendingWeather writes it to that
        /// kind's setting and 0 to the other two.
        /// </summary>
        private float _pendingWeatherStrength;
        private string _pendingFilter;

        /// <summary>
        /// Kept so that OnDestroy can remove the very same delegates that Awake added.
        /// </summary>
        private EventHandler _onTimeChanged;
        private EventHandler _onFilterChanged;
        private EventHandler _onEnabledChanged;
        private EventHandler<SettingChangedEventArgs> _onConfigSettingChanged;

        /// <summary>
        /// Seconds from the last key change to its save, and between save retries.
        /// </summary>
        private const float SaveDelay = 0.5f;

        // =====================================================================
        // Unobtrusive change notifications
        // =====================================================================

        private readonly Dictionary<string, string> _pendingNotices = new Dictionary<string, string>();
        /// <summary>
        /// The notice kinds in first-arrival order; _pendingNotices maps each kind to its newest
        /// text, so FlushNotices posts them in order with no duplicates.
        /// </summary>
        private readonly List<string> _pendingKinds = new List<string>();

        // The photo filter choices as last seen, joined.
        private string _filterChoicesWritten;
        /// <summary>
        /// FilterStore.Revision as of the last SyncFilterChoices; a different value in Update means
        /// the filters on disk changed.
        /// </summary>
        private int _filterRevisionSeen;

        /// <summary>
        /// The on-screen note and when it ends: OnGUI draws it until _noticeUntil passes, and a new
        /// note replaces the old one and restarts its time.
        /// </summary>
        private string _notice;
        private float _noticeUntil;
        /// <summary>
        /// Built lazily in the first OnGUI, since GUI.skin can only be read inside OnGUI.
        /// </summary>
        private GUIStyle _noticeStyle;

        /// <summary>When the batched notices should be flushed.</summary>
        private float _noticesDueAt;

        // =====================================================================
        // Setup
        // =====================================================================

        private void Awake()
        {
            // No GUILayout is used, so Unity can skip the layout pass before each OnGUI event.
            useGUILayout = false;
            // Set before anything below can save the config, since ConfigSavePatch reads it.
            _instance = this;
            Log = Logger;
            // Before anything else LightGreen sets up, so its failures are logged.
            CoreLog.Source = Logger;

            // The presets exist before the sections that name them as allowed values.
            PresetStore.Load(Log);

            FilterStore.Load(Log);

            // Bound after both stores have loaded; the joined filter list and revision read right
            // after give SyncFilterChoices its first baseline to compare with.
            Settings.Bind(Config);
            _filterChoicesWritten = string.Join(", ", FilterChoices.Current());
            _filterRevisionSeen = FilterStore.Revision;

            GameEvents.Hook(Log);

            // Created under the plugin Guid, which is the id UnpatchSelf in OnDestroy removes by.
            _harmony = new Harmony(Guid);

            // Features that read other features get those instances at construction, so
            // _environment, _filter, _grass and _lightPool each exist once and are also added to
            // the host themselves.
            _volumes = new VolumeLayer(_environment, _filter);
            _features.Add(new WeatherSky(_environment));
            _features.Add(_environment);
            _features.Add(_filter);
            _features.Add(_volumes);

            // Kept in a local because CityNight also takes it.
            var materials = new MaterialTuner(_environment);
            _features.Add(materials);

            _features.Add(_shadows);
            _features.Add(_grass);
            _occlusion = new AmbientOcclusion(_grass);
            _features.Add(_occlusion);
            _features.Add(new EffectLights(_lightPool, _environment));
            _features.Add(new LightningLights(_lightPool));
            _features.Add(new CityNight(_lightPool, _environment, materials));
            _features.Add(new BallGlow(_environment));
            _features.Add(_lightPool);
            // The precipitation: rain, cartoon rain and snow.
            _rain = new Rain(_environment);
            _features.Add(_rain);
            _cartoonRain = new CartoonRain(_environment);
            _features.Add(_cartoonRain);
            _snow = new Snow(_environment);
            _features.Add(_snow);
            _features.Add(_footprints);

            // Where a TryApply result is kept, it goes into that class's Hooked flag.
            EffectLights.ApplyPatches(_harmony, Log);
            new PatchModule(typeof(LightningLights.StrikePatch), "Hook: Lightning strikes").TryApply(_harmony, Log);
            new PatchModule(typeof(Footprints.StepPatch), "Hook: Footsteps").TryApply(_harmony, Log);
            new PatchModule(typeof(Footprints.EffectPatch), "Hook: Footprint effects").TryApply(_harmony, Log);
            GrassToggle.Hooked = new PatchModule(typeof(GrassToggle.DrawPatch), "Hook: Grass drawing").TryApply(_harmony, Log);
            GrassFreeDepth.GrassHooked = new PatchModule(typeof(GrassFreeDepth.GrassPatch), "Hook: Grass material").TryApply(_harmony, Log);
            GrassFreeDepth.HTraceHooked = new PatchModule(typeof(GrassFreeDepth.HTracePatch), "Hook: Ambient occlusion depth").TryApply(_harmony, Log);
            new PatchModule(typeof(HudPatches.MarkerPatch), "Hook: HUD markers").TryApply(_harmony, Log);
            new PatchModule(typeof(HudPatches.NameTagPatch), "Hook: HUD name tags").TryApply(_harmony, Log);
            new PatchModule(typeof(HudPatches.PopupPatch), "Hook: HUD pop-up words").TryApply(_harmony, Log);
            BallGlow.Hooked = new PatchModule(typeof(BallGlow.AwakePatch), "Hook: Balls made").TryApply(_harmony, Log);

            // Our own saves are remembered, so the reload check doesn't take them for the player's.
            new PatchModule(typeof(ConfigSavePatch), "Hook: Config saves").TryApply(_harmony, Log);

            // Pairs with _hud.Unhook in OnDestroy.
            _hud.Hook();

            // On a new biome, the "hole:" keys of LogChange are forgotten so the next course's
            // holes are logged again; then the features and the HUD follow.
            GameEvents.BiomeChanged += biome =>
            {
                Log.LogInfo($"Biome: {biome}.");
                // Another course's holes are worth their own line once.
                ForgetLogged("hole:");
                _features.OnBiomeChanged();
                _hud.Rescan();
            };
            GameEvents.HoleChanged += () =>
            {
                // The HUD follows the hole too.
                _hud.Rescan();
                _features.OnHoleChanged();
            };
            // The shadows follow the game's graphics settings each time the game applies them.
            GameEvents.GraphicsSettingsApplied += _shadows.OnGameApplied;
            PresetStore.Reloaded += _environment.OnPresetsReloaded;

            // Each handler is assigned to its field and subscribed in the same expression. Their
            // notices go through Notify, which stays silent while SaveNow puts pending values
            // back.
            Settings.Time.SettingChanged += _onTimeChanged = (_, _) => Notify("time", $"Time of day: {Settings.Time.Value}");
            Settings.Filter.SettingChanged += _onFilterChanged = (_, _) => Notify("filter", $"Filter: {Settings.Filter.Value}");
            Settings.Enabled.SettingChanged += _onEnabledChanged = (_, _) =>
                Log.LogInfo(Settings.Enabled.Value
                    ? "Enabled."
                    : "Disabled (General.Enabled = false): the game's own look.");

            // Receives a change to any setting of this config, not just the three above.
            Config.SettingChanged += _onConfigSettingChanged = OnConfigSettingChanged;

#pragma warning disable CS0618
            // Weather changes report through the same Notify path, under the kind "weather".
            Weather.Start(notice => Notify("weather", notice));
#pragma warning restore CS0618

            // An exact string comparison: any other Unity build only logs a warning, and every
            // feature still loads.
            if (Application.unityVersion != ExpectedUnity)
            {
                Log.LogWarning(
                    $"The game runs Unity {Application.unityVersion}; this LightGreen was made for " +
                    $"{ExpectedUnity} (Super Battle Golf 1.5.0-850). The game may have updated: " +
                    $"some effects may not work until LightGreen does too.");
            }

            // With no HUD key assigned, the loaded line leaves the HUD key out.
            string hud = Settings.HudKey.Value == Key.None ? "" : $", {Settings.HudKey.Value} toggles HUD/no HUD";
            Log.LogInfo(
                $"LightGreen {Version} loaded: {Application.productName} {Application.version}, Unity {Application.unityVersion}. " +
                $"{_features.Count} features. {Settings.ToggleKey.Value} steps views (on, HUD only, off, on no HUD, off no HUD; Shift goes back){hud}, " +
                $"{Settings.TimeKey.Value} changes the time of day, {Settings.RainKey.Value} steps the weather (clear, rain, cartoon rain, snow), " +
                $"{Settings.FilterKey.Value} changes the photo filter." +
                (Settings.Enabled.Value ? "" : " (Off: General.Enabled = false.)"));
        }

        // =====================================================================
        // Keys and config writes
        // =====================================================================

        private static readonly int HousekeepingTiming = WorkTiming.Part("Keys and config");

        /// <summary>Reads the keys, then puts onto the screen what the choice calls for.</summary>
        private void Update()
        {
            // Read every frame, so changing TimingLog takes effect at once.
            WorkTiming.LogLongFrames = Settings.TimingLog.Value;
            WorkTiming.NextFrame();
            var housekeepingStarted = WorkTiming.Now;
            // One try fences all of the housekeeping. The order is: due notices, a due save, the
            // outside-edit check (which waits while a save is pending), the preset and filter
            // polls, VR, then the keys.
            try
            {
                // Due times use unscaled time, so a paused or slowed game doesn't hold notices
                // back.
                if (_pendingKinds.Count > 0 && Time.unscaledTime >= _noticesDueAt)
                    FlushNotices();

                if (_savePending && Time.unscaledTime >= _saveDue)
                    SaveNow();

                ReloadConfigIfEdited();
                PresetStore.Poll();
                FilterStore.Poll();

                // The photo filters changed on disk: the config follows.
                if (FilterStore.Revision != _filterRevisionSeen)
                    SyncFilterChoices();

                Vr.Poll();

                ReadKeys();
            }
            catch (Exception error)
            {
                // A bad frame's housekeeping must not keep the look from being applied.
                CoreLog.FailedOnce("plugin:housekeeping", "LightGreen housekeeping hit an unexpected error", error);
            }
            // Only the housekeeping is timed; the Apply or Restore below isn't counted under this
            // part.
            WorkTiming.Add(HousekeepingTiming, housekeepingStarted);

            // My look while it is on, the game's own otherwise.
            if (Settings.Enabled.Value && VisualsOn)
                _features.Apply();
            else
                _features.Restore();
            // Runs every frame, so the chat's open state and the end of a notice's showing reach
            // the HUD without a key press.
            SyncHudState();
        }

        /// <summary>
        /// Tells the HUD what the view calls for: its changes, whether it is put away
        /// (the two no-HUD steps), and whether the chat box shows anyway — while it
        /// is open, or briefly after a notice went to it.
        /// </summary>
        private void SyncHudState()
        {
            // When disabled, hideAll is false and the HUD gets no changes at all, whatever the
            // view.
            bool enabled = Settings.Enabled.Value;
            bool hideAll = enabled && HideAllHud;
            // Left the no-HUD steps: a notice's showing ends here.
            if (!hideAll)
                _chatVisibleUntil = 0;
            // The chat is asked only in the no-HUD steps. Because && binds before ||,
            // showForNotice is true while the chat is open, or in a no-HUD step until
            // _chatVisibleUntil.
            bool showChat = hideAll && CheckChatOpen();
            bool showForNotice = hideAll && Time.timeAsDouble < _chatVisibleUntil || showChat;
            // The HUD changes apply in every view but Off, so On, HudOnly and both no-HUD steps
            // pass true.
            HudScaler.SetState(enabled && _view != View.Off, hideAll, showForNotice);
        }

        /// <summary>The toggle's step, in words, for the log and the notice.</summary>
        private static string ViewLabel(View view) => view switch
        {
            View.On => "on",
            View.HudOnly => "HUD only",
            View.Off => "off",
            View.OnNoHud => "on, no HUD",
            View.OffNoHud => "off, no HUD",
            _ => "on",
        };

        /// <summary>
        /// Reads the keys, and puts onto the screen what the choice calls for.
        /// 
        /// The toggle key steps through the views — Shift steps back. The HUD key
        /// hides the HUD in place, and a hidden HUD returns to where it was left.
        /// The time, weather and filter keys work only while my look is on, and
        /// each writes the one value its choice reads.
        /// </summary>
        private void ReadKeys()
        {
            // No keyboard, or the plugin disabled: no key does anything, not even the view toggle.
            var keyboard = Keyboard.current;
            if (keyboard == null || !Settings.Enabled.Value) return;

            bool toggle = Pressed(keyboard, Settings.ToggleKey.Value);
            bool hud = Pressed(keyboard, Settings.HudKey.Value);
            // The time, weather and filter keys are read only when the look was already on at the
            // start of the frame.
            bool styled = VisualsOn;
            bool time = styled && Pressed(keyboard, Settings.TimeKey.Value);
            bool weather = styled && Pressed(keyboard, Settings.RainKey.Value);
            bool filter = styled && Pressed(keyboard, Settings.FilterKey.Value);
            // Returns early on frames where no assigned key was pressed, before the typing check.
            if (!toggle && !hud && !time && !weather && !filter) return;

            // Typing in the game's chat or in a text box: no key means anything then.
            if (TypingInUi()) return;

            // The toggle wins over the HUD key when both are pressed in the same frame; the time,
            // weather and filter keys below are handled either way.
            if (toggle)
            {
                bool back = keyboard.shiftKey.isPressed;
                // For example, forward from OffNoHud (4): (4 + 1 + 5) % 5 = 0, which is On; back
                // from On: (0 − 1 + 5) % 5 = 4, which is OffNoHud. Adding ViewCount keeps the sum
                // non-negative for the modulo.
                int step = back ? -1 : 1;
                // One step on, or back with Shift, wrapping round.
                _view = (View)(((int)_view + step + ViewCount) % ViewCount);
                // The toggle records the vanilla step too, so the HUD key later returns to the one
                // last used; OffNoHud counts as Off.
                if (_view == View.HudOnly)
                    _lastVanillaHudView = View.HudOnly;
                else if (_view == View.Off || _view == View.OffNoHud)
                    _lastVanillaHudView = View.Off;
                SyncHudState();
                string label = ViewLabel(_view);
                Log.LogInfo(label + (back ? " (ToggleKey with Shift)" : ""));
                Notify("toggle", label);
            }
            else if (hud)
            {
                // HudKey hides the HUD in place, and a hidden HUD returns to where it was left.
                switch (_view)
                {
                    // On and OnNoHud swap directly. From a vanilla step, the HUD key goes to
                    // OffNoHud and remembers where it came from: HudOnly, then the HUD key gives
                    // OffNoHud, then the HUD key again gives HudOnly.
                    case View.On:
                        _view = View.OnNoHud;
                        break;
                    case View.OnNoHud:
                        _view = View.On;
                        break;
                    case View.HudOnly:
                        _lastVanillaHudView = View.HudOnly;
                        _view = View.OffNoHud;
                        break;
                    case View.Off:
                        _lastVanillaHudView = View.Off;
                        _view = View.OffNoHud;
                        break;
                    // Returns to whichever of HudOnly or Off was last seen, or to Off if neither
                    // has been yet.
                    case View.OffNoHud:
                        _view = _lastVanillaHudView;
                        break;
                }
                SyncHudState();
                string label = ViewLabel(_view);
                Log.LogInfo(label + " (HudKey)");
                Notify("toggle", label);
            }

            // Each key writes the one value its choice reads; only a write that
            // changed something is saved (OwnWrite).
            if (time && VisualsOn)
            {
                // Reached only if the look is still on after this frame's toggle. The old value is
                // taken outside OwnWrite so the lambda can tell whether StepTime changed anything;
                // only a real change is marked for the save.
                var before = Settings.Time.Value;
                if (OwnWrite(() =>
                {
                    EnvironmentController.StepTime();
                    return Settings.Time.Value != before;
                })) { _dirtyTime = true; _pendingTime = Settings.Time.Value; }
                // Logged even when the step changed nothing.
                Log.LogInfo($"Time of day: {Settings.Time.Value}");
            }
            if (weather && VisualsOn)
            {
                // Both kind and strength are compared, so a step that changes only the strength
                // still counts as a change.
                var beforeKind = Weather.Current;
                float beforeStrength = Weather.Strength;
                if (OwnWrite(() => { Weather.Step(); return Weather.Current != beforeKind || Weather.Strength != beforeStrength; }))
                { _dirtyWeather = true; _pendingWeatherKind = Weather.Current; _pendingWeatherStrength = Weather.Strength; }
                Log.LogInfo($"{Weather.Notice()} (RainKey).");
            }
            if (filter && VisualsOn)
            {
                // Backwards with Shift.
                bool back = keyboard.shiftKey.isPressed;
                string before = Settings.Filter.Value;
                // The next name is worked out from the current one (−1 with Shift) before
                // OwnWrite; the setter then runs with auto-save held off.
                string next = PhotoFilter.Step(before, back ? -1 : 1);
                // The names are compared ordinally, so a name differing only in case counts as a
                // change.
                if (OwnWrite(() => { Settings.Filter.Value = next;
                    return !string.Equals(before, Settings.Filter.Value, StringComparison.Ordinal); }))
                { _dirtyFilter = true; _pendingFilter = Settings.Filter.Value; }
                Log.LogInfo($"Photo filter: {Settings.Filter.Value} (FilterKey{(back ? " with Shift" : "")}).");
            }
        }

        /// <summary>Until when the chat box shows for a notice while the HUD is put away.</summary>
        private double _chatVisibleUntil;

        /// <summary>
        /// Set after the first failure and cleared only in OnDestroy, so a broken chat check costs
        /// a single log line.
        /// </summary>
        private static bool _chatOpenBroken;

        /// <summary>
        /// Kept out of line so that any exception from reaching TextChatUi, even one raised when
        /// this method is compiled, surfaces at the call inside CheckChatOpen's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsChatOpen() => TextChatUi.IsOpen;

        /// <summary>
        /// TextChatUi's state; guarded so that after one failure it is no longer
        /// asked.
        /// </summary>
        private static bool CheckChatOpen()
        {
            // Once broken, the chat reads as closed: it never counts as typing and never shows in
            // the no-HUD steps.
            if (_chatOpenBroken) return false;
            try { return IsChatOpen(); }
            catch (Exception error)
            {
                _chatOpenBroken = true;
                CoreLog.FailedOnce(
                    "keys:chat", "Couldn't check whether the chat box is open", error);
                return false;
            }
        }

        /// <summary>
        /// Whether a text field has the keyboard: the game's chat box, an IMGUI text
        /// field, or a uGUI or TextMeshPro Input Field — so a key assigned to
        /// LightGreen can't switch anything while you type.
        /// </summary>
        private static bool TypingInUi()
        {
            // The game's own chat box.
            if (CheckChatOpen()) return true;
            try
            {
                // An IMGUI text field with the keyboard.
                int control = GUIUtility.keyboardControl;
                // Zero means no IMGUI control has the keyboard.
                if (control != 0)
                {
                    try
                    {
                        // Only a TextEditor state object at that control id counts; any other
                        // control holding the keyboard doesn't block the keys.
                        if (GUIUtility.QueryStateObject(typeof(TextEditor), control) is not null)
                            return true;
                    }
                    catch (KeyNotFoundException)
                    {
                        // No editor at that id.
                    }
                }

                var eventSystem = EventSystem.current;
                var selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
                // No EventSystem, or nothing selected in it: not typing.
                if (selected == null) return false;
                // A selected input field counts only while it is focused.
                if (selected.TryGetComponent<TMP_InputField>(out var tmp) && tmp.isFocused) return true;
                if (selected.TryGetComponent<UI.InputField>(out var legacy) && legacy.isFocused) return true;
            }
            catch (Exception error)
            {
                // Any failure here reports "not typing", so the keys keep working.
                CoreLog.FailedOnce(
                    "keys:typing", "Couldn't check whether a chat or text box is open", error);
            }
            return false;
        }

        /// <summary>
        /// Remembers the config's write time after our own save, so the reload check
        /// reacts only to the player's external edits.
        /// </summary>
        private void RecordOwnConfigWrite()
        {
            try
            {
                // With no file there is nothing to record, and the old baseline stays.
                if (File.Exists(Config.ConfigFilePath))
                    _configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            }
            catch
            {
                // Leave the recorded time as it is.
            }
        }

        /// <summary>Any change through a binding's setter that BepInEx saves on its own.</summary>
        private void OnConfigSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // Not while OwnWrite, not while a whole-file reload runs, and not
            // without SaveOnConfigSet (nothing was written then).
            if (_inOwnWrite || _reloadingConfig || !Config.SaveOnConfigSet) return;
            // BepInEx saved this change on its own, so the file's new write time becomes the
            // baseline and the reload check won't take it for an outside edit.
            RecordOwnConfigWrite();
        }

        /// <summary>
        /// Applies a change with BepInEx's auto-save held off, and when it changed
        /// something, schedules our own save shortly after, so that a burst of key
        /// presses is written once.
        /// </summary>
        private bool OwnWrite(Func<bool> change)
        {
            // Auto-save is held off so the setters inside change don't each write the file, and
            // _inOwnWrite keeps OnConfigSettingChanged from recording a write that never happened.
            // Both are restored in finally, even when change throws.
            bool autoSave = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            _inOwnWrite = true;
            bool changed;
            try { changed = change(); }
            finally
            {
                _inOwnWrite = false;
                Config.SaveOnConfigSet = autoSave;
            }
            // A step that landed on the same value schedules nothing.
            if (!changed) return false;

            _savePending = true;
            // A fresh batch of changes starts over.
            _saveRetries = 0;
            // Each change moves the due time, so the save comes SaveDelay after the last change.
            _saveDue = Time.unscaledTime + SaveDelay;
            return true;
        }

        /// <summary>Writes the pending changes to disk, merging the player's external edits that arrived in the meantime.</summary>
        private void SaveNow(bool allowRetry = true)
        {
            // Cleared first so that a failing save isn't retried every frame; only the IOException
            // path sets it again.
            _savePending = false;
            // Read before the reload that may follow: the pending values are
            // the only record once the file comes in.
            bool takeTime = _dirtyTime;
            bool takeWeather = _dirtyWeather;
            bool takeFilter = _dirtyFilter;
            try
            {
                // The merge runs only when there is a baseline and the file's time differs from
                // it, meaning something other than our last save or reload wrote the file.
                if (_configWriteTime != default
                    && File.Exists(Config.ConfigFilePath)
                    && File.GetLastWriteTimeUtc(Config.ConfigFilePath) != _configWriteTime)
                {
                    // During the merge, auto-save is off, OnConfigSettingChanged ignores both the
                    // reload and the values put back, and Notify stays silent for them.
                    bool autoSave = Config.SaveOnConfigSet;
                    Config.SaveOnConfigSet = false;
                    _reloadingConfig = true;
                    _inOwnWrite = true;
                    _suppressNotices = true;
                    try
                    {
                        // Reload sets every binding from the file; the pending copies then put
                        // ours back. Say the player edited the filter while our key changed the
                        // time: the file's filter is kept and our time wins.
                        Config.Reload();
                        // The file's other values are taken in; ours go back on top.
                        if (takeTime) Settings.Time.Value = _pendingTime;
                        if (takeWeather) ApplyPendingWeather();
                        if (takeFilter) Settings.Filter.Value = _pendingFilter;
                    }
                    finally
                    {
                        _suppressNotices = false;
                        _inOwnWrite = false;
                        _reloadingConfig = false;
                        Config.SaveOnConfigSet = autoSave;
                    }
                }
                // Then clear the pending writes.
                Config.Save();
                // The dirty flags are cleared only after Config.Save succeeds, so a failed save
                // keeps them for the retry. The write time is read again here as the new baseline.
                _dirtyFilter = _dirtyWeather = _dirtyTime = false;
                _saveRetries = 0;
                _configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            }
            catch (IOException error) when (allowRetry && _saveRetries < MaxSaveRetries)
            {
                // Another process may hold the file open.
                _saveRetries++;
                // The dirty flags stay set, so the retry merges and writes the same values.
                _savePending = true;
                _saveDue = Time.unscaledTime + SaveDelay;
                Log.LogWarning($"Couldn't save the config file ({error.Message}); retrying ({_saveRetries}/{MaxSaveRetries}).");
            }
            catch (Exception error)
            {
                // Any other failure, or an IOException past the retries or with retries off, drops
                // the pending values from the save; the settings in memory keep them.
                _dirtyFilter = _dirtyWeather = _dirtyTime = false;
                _saveRetries = 0;
                Log.LogWarning($"Couldn't save the config file: {error}");
            }
        }

        /// <summary>SaveNow's merge after a reload: the weather condition plus its one strength setting.</summary>
        private void ApplyPendingWeather()
        {
            // Exactly one of the three settings gets the strength, and any other kind sets all
            // three to 0. For example, CartoonRain at 0.6 gives Rain 0, CartoonRain 0.6 and Snow
            // 0.
            Settings.Rain.Value = _pendingWeatherKind == WeatherKind.Rain ? _pendingWeatherStrength : 0f;
            Settings.CartoonRain.Value = _pendingWeatherKind == WeatherKind.CartoonRain ? _pendingWeatherStrength : 0f;
            Settings.Snow.Value = _pendingWeatherKind == WeatherKind.Snow ? _pendingWeatherStrength : 0f;
        }

        /// <summary>The last message logged under each key.</summary>
        private static readonly Dictionary<string, string> Logged = new Dictionary<string, string>();

        /// <summary>Logs when a repeatable message's content changes, under its own key.</summary>
        internal static void LogChange(string key, string message)
        {
            // An identical repeat under the same key logs nothing; a different message is logged
            // and replaces the stored one.
            if (Logged.TryGetValue(key, out string earlier) && earlier == message)
                return;
            Logged[key] = message;
            Log.LogInfo(message);
        }

        /// <summary>Lets the messages under keys with this prefix be logged again.</summary>
        private static void ForgetLogged(string prefix)
        {
            // The keys are gathered first because a Dictionary can't be changed while it is being
            // enumerated.
            var toForget = new List<string>();
            foreach (string key in Logged.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                    toForget.Add(key);
            foreach (string key in toForget)
                Logged.Remove(key);
        }

        /// <summary>A key the keyboard doesn't have drops from the handling so the rest keep working.</summary>
        private static readonly HashSet<Key> MissingKeys = new HashSet<Key>();

        /// <summary>
        /// The keyboard that MissingKeys belongs to, compared by reference.
        /// </summary>
        private static Keyboard _keysFor;

        /// <summary>
        /// Whether a key was pressed this frame. A key the keyboard doesn't have
        /// throws from the indexer; the key is then skipped for that keyboard, with
        /// one message that points at the settings to change.
        /// </summary>
        private static bool Pressed(Keyboard keyboard, Key key)
        {
            // No key assigned.
            if (key == Key.None) return false;

            // The missing keys are those of one keyboard.
            if (!ReferenceEquals(keyboard, _keysFor))
            {
                // A different keyboard device starts with no missing keys, so a key skipped on one
                // keyboard is tried again on another.
                _keysFor = keyboard;
                MissingKeys.Clear();
            }
            // A skipped key reads as not pressed.
            if (MissingKeys.Contains(key)) return false;

            try
            {
                // Only a press in this frame counts; holding a key down doesn't repeat.
                return keyboard[key].wasPressedThisFrame;
            }
            catch (Exception error) when (error is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
            {
                // Remembered, so the warning appears once per key and keyboard.
                MissingKeys.Add(key);
                Log.LogWarning(
                    $"The key {key} isn't on this keyboard ({keyboard.displayName}); pick another in the [Keys] settings ({error.GetType().Name}).");
                return false;
            }
        }

        // =====================================================================
        // Unobtrusive change notifications
        // =====================================================================

        /// <summary>
        /// The photo filters changed on disk. When the list of choices changed, the
        /// config file is written again so it follows.
        /// </summary>
        private void SyncFilterChoices()
        {
            // The seen revision is updated first, so a revision that leaves the list unchanged is
            // handled once and writes nothing.
            _filterRevisionSeen = FilterStore.Revision;
            string written = string.Join(", ", FilterChoices.Current());
            // Compared as the joined string, so a list that was only reordered still counts as a
            // change.
            if (written == _filterChoicesWritten) return;
            _filterChoicesWritten = written;
            // The player's own edits to the file are taken in first, so the
            // save doesn't write over them.
            try
            {
                // With a baseline and no save pending, clearing the timer forces the outside-edit
                // check right now. With a save pending, SaveNow's own merge takes the player's
                // edits in.
                if (_configWriteTime != default && !_savePending)
                {
                    _nextConfigCheck = 0;
                    ReloadConfigIfEdited();
                }
                // Saves even when no key changed anything; with no dirty flags set, SaveNow puts
                // no values back.
                SaveNow();
            }
            catch (Exception error)
            {
                Log.LogWarning($"Couldn't update the photo filter list in the config file: {error}");
            }
        }

        /// <summary>
        /// Reads the file when the player edited it while LightGreen runs. Checked
        /// once a second — the check only looks at the file's write time, and any
        /// reload is logged.
        /// </summary>
        private void ReloadConfigIfEdited()
        {
            // A reload here would overwrite the keys' values in the bindings without putting them
            // back, so it waits; SaveNow does that merge itself.
            if (_savePending) return;   // Our own values are loaded in memory
            if (Time.unscaledTime < _nextConfigCheck) return;
            // The timer moves before the try, so a failing check also waits a second.
            _nextConfigCheck = Time.unscaledTime + 1f;
            try
            {
                if (!File.Exists(Config.ConfigFilePath)) return;
                var written = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                // The first look only takes the baseline.
                if (_configWriteTime == default)
                {
                    _configWriteTime = written;
                    return;
                }
                // The same time as our last save or reload: nothing to do.
                if (written == _configWriteTime) return;

                // _reloadingConfig keeps OnConfigSettingChanged from recording the reloaded
                // settings; their notices still go out.
                _reloadingConfig = true;
                try { Config.Reload(); }
                finally { _reloadingConfig = false; }

                _configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                Log.LogInfo("Config reloaded.");
            }
            catch (Exception error)
            {
                Log.LogWarning($"Couldn't reload the config: {error}");
            }
        }

        /// <summary>
        /// Reports a change of look: as a line in the game's chat box, or as an
        /// on-screen note — the Notices setting says which. Notices of the same kind
        /// arriving within the setting's delay are batched, the newest text winning.
        /// </summary>
        private void Notify(string kind, string text)
        {
            // Our own values put back after a reload: no notice.
            if (_suppressNotices) return;

            // Screen shows the notice at once and Off drops it; any other target is batched for
            // the chat.
            switch (Settings.Notices.Value)
            {
                case NoticeTarget.Screen:
                    ShowOnScreen(text);
                    return;
                case NoticeTarget.Off:
                    return;
            }

            // A kind spoken again mid-burst keeps its place with the newest text.
            if (!_pendingNotices.ContainsKey(kind)) _pendingKinds.Add(kind);
            // With a 1 s delay: time at 0 s, filter at 0.4 s and time again at 0.8 s give the
            // kinds [time, filter], the newest time text, and a flush at 1.8 s.
            _pendingNotices[kind] = text;
            _noticesDueAt = Time.unscaledTime + Settings.NoticeDelay.Value;
            // A delay of 0 or less flushes at once, without waiting for Update.
            if (Settings.NoticeDelay.Value <= 0f) FlushNotices();
        }

        /// <summary>Puts the pending notices out: as chat lines where the chat box takes them, otherwise together as one on-screen note.</summary>
        private void FlushNotices()
        {
            var leftOver = new List<string>();
            bool toChat = false;
            foreach (string kind in _pendingKinds)
            {
                // When a setting hides the chat, the line goes to the screen without any attempt
                // to post it.
                string text = _pendingNotices[kind];
                // The chat box is hidden by setting, or didn't take the line:
                // it goes on screen instead.
                if (HudScaler.HidesBySetting(HudPart.Chat) || !ChatNotices.TryPost(text))
                    leftOver.Add(text);
                else
                    toChat = true;
            }
            // Both collections are cleared only after the loop, since nothing adds to them while
            // it runs.
            _pendingKinds.Clear();
            _pendingNotices.Clear();

            // Posted to chat while the HUD is put away: the chat shows for its fade time so the
            // line can be read.
            if (toChat && HideAllHud)
            {
                // Uses timeAsDouble, matching the comparison in SyncHudState.
                _chatVisibleUntil = Time.timeAsDouble + ChatNotices.FadeDuration();
                SyncHudState();
            }
            // The leftover lines share one note, such as "Time of day: …  ·  Filter: …".
            if (leftOver.Count > 0) ShowOnScreen(string.Join("  ·  ", leftOver));
        }

        /// <summary>Puts one line up on the screen.</summary>
        private void ShowOnScreen(string text)
        {
            _notice = text;
            // The note lasts 2.5 s of unscaled time, so a paused or slowed game doesn't keep it up
            // longer.
            _noticeUntil = Time.unscaledTime + 2.5f;
        }

        private void OnGUI()
        {
            // _notice is never cleared; the time check alone ends the drawing.
            if (_notice == null || Time.unscaledTime > _noticeUntil) return;
            // Scaled with the screen, source size 1080p.
            float scale = Screen.height / 1080f;
            // Bold, and with rich text off so that any tags in a notice show as written.
            _noticeStyle ??= new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                richText = false,
            };
            // On a screen 1440 pixels high, the scale is 1.333, the font is 29 and the box starts
            // 32 pixels in from the top left.
            _noticeStyle.fontSize = Mathf.RoundToInt(22 * scale);
            var area = new Rect(24 * scale, 24 * scale, 900 * scale, 40 * scale);
            string text = $"LightGreen: {_notice}";
            // Drawn twice: a 70%-opaque black copy 2 unscaled pixels down and right as a shadow,
            // then white on top.
            _noticeStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(area.x + 2, area.y + 2, area.width, area.height), text, _noticeStyle);
            _noticeStyle.normal.textColor = Color.white;
            GUI.Label(area, text, _noticeStyle);
        }

        // =====================================================================

        /// <summary>At the plugin's end: undoes every visible change to the game.</summary>
        private void OnDestroy()
        {
            // A pending change would otherwise be lost.
            if (_savePending) SaveNow(allowRetry: false);

            // The save above runs without retries because no Update follows to run them.
            _instance = null;
            PresetStore.Reloaded -= _environment.OnPresetsReloaded;
            // The null checks allow for an Awake that stopped before binding or subscribing.
            if (Settings.Time != null && _onTimeChanged != null) Settings.Time.SettingChanged -= _onTimeChanged;
            if (Settings.Filter != null && _onFilterChanged != null) Settings.Filter.SettingChanged -= _onFilterChanged;
            if (Settings.Enabled != null && _onEnabledChanged != null) Settings.Enabled.SettingChanged -= _onEnabledChanged;
            if (Config != null && _onConfigSettingChanged != null) Config.SettingChanged -= _onConfigSettingChanged;
#pragma warning disable CS0618
            Weather.Stop();
#pragma warning restore CS0618

            // Everything visible is restored before the parts are destroyed.
            _features.RestoreAll();
            _volumes?.Destroy();
            _filter.Destroy();
            _occlusion?.Destroy();
            _lightPool.Destroy();
            _rain?.Destroy();
            _snow?.Destroy();
            _cartoonRain?.Destroy();
            _footprints.Destroy();
            ParticleLayer.DestroyShared();
            _hud.Unhook();
            // Removes every patch made under this plugin's Harmony id.
            _harmony?.UnpatchSelf();

            GameEvents.Unhook();

            FilterStore.Shutdown();
            FilterChoices.Invalidate();

            // The static state is cleared so that a new instance in the same process starts fresh.
            Logged.Clear();
            MissingKeys.Clear();
            _keysFor = null;
            _chatOpenBroken = false;
            CoreLog.Source = null;
        }

        /// <summary>
        /// Remembers the config file's write time after each save of LightGreen's
        /// own config, so the reload check doesn't take our own write for the
        /// player's edit.
        /// </summary>
        [HarmonyPatch(typeof(BepInEx.Configuration.ConfigFile), nameof(BepInEx.Configuration.ConfigFile.Save))]
        private static class ConfigSavePatch
        {
            private static readonly LightGreen.Core.PatchGuard Guard = new("Config save hook");

            /// <summary>
            /// Runs after every ConfigFile.Save in the process, whichever plugin's it is; only
            /// saves of this plugin's own config are recorded.
            /// </summary>
            private static void Postfix(BepInEx.Configuration.ConfigFile __instance)
            {
                // Once the guard reports broken, the hook does nothing more.
                if (Guard.Broken) return;
                try
                {
                    // _instance is null before Awake and after OnDestroy, so saves made then are
                    // ignored.
                    var plugin = Plugin._instance;
                    if (plugin == null || !ReferenceEquals(__instance, plugin.Config)) return;
                    plugin.RecordOwnConfigWrite();
                }
                catch (Exception error)
                {
                    // A failure goes to the guard rather than out of the save call.
                    Guard.Fail(error);
                }
            }
        }
    }
}
