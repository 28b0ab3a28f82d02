/*
 * Tracks the current biome and passes hole-change and graphics-settings events from Unity and the
 * game on to the plugin's own static events. Hook must run first: it stores the log that every
 * later step writes to. It subscribes each source inside its own TryHook, so one failure doesn't
 * block the others, and records an undo for each subscription that went through. Unhook runs those
 * undos and drops every subscriber. Each raise calls handlers one at a time, so a throwing handler
 * is logged without stopping the rest.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine.SceneManagement;

namespace LightGreen.Core
{
    internal static class GameEvents
    {
        private static ManualLogSource _log;
        private static readonly List<Action> Unhooks = new List<Action>();

        internal static Biome CurrentBiome { get; private set; } = Biome.None;

        /// <summary>
        /// True whenever the loaded scenes map to any biome other than None.
        /// </summary>
        internal static bool InHole => CurrentBiome != Biome.None;

        internal static event Action<Biome> BiomeChanged;

        internal static event Action HoleChanged;

        internal static event Action GraphicsSettingsApplied;

        internal static void Hook(ManualLogSource log)
        {
            _log = log;

            TryHook("Scenes loaded", () =>
            {
                SceneManager.sceneLoaded += OnSceneLoaded;
                SceneManager.sceneUnloaded += OnSceneUnloaded;
                Unhooks.Add(() =>
                {
                    SceneManager.sceneLoaded -= OnSceneLoaded;
                    SceneManager.sceneUnloaded -= OnSceneUnloaded;
                });
            });

            TryHook("Hole changed", () =>
            {
                CourseManager.CurrentHoleGlobalIndexChanged += OnHoleChanged;
                Unhooks.Add(() => CourseManager.CurrentHoleGlobalIndexChanged -= OnHoleChanged);
            });

            TryHook("Graphics settings applied", () =>
            {
                GameSettings.GraphicsSettings.OnGraphicsQualityApply += OnGraphicsApplied;
                Unhooks.Add(() => GameSettings.GraphicsSettings.OnGraphicsQualityApply -= OnGraphicsApplied);
            });

            // Reads the biome already loaded when hooking; if it differs from None, any
            // BiomeChanged handlers present at that point are told as well.
            UpdateBiome();
        }

        internal static void Unhook()
        {
            foreach (Action undo in Unhooks)
                try { undo(); } catch { }
            Unhooks.Clear();
            // After this, features must subscribe again following a later Hook; CurrentBiome keeps
            // its last value.
            BiomeChanged = null;
            HoleChanged = null;
            GraphicsSettingsApplied = null;
        }

        private static void TryHook(string label, Action hook)
        {
            try
            {
                hook();
                _log.LogInfo("[ok] Hook: " + label);
            }
            catch (Exception e)
            {
                _log.LogError($"[FAILED] Hook: {label}: {e}");
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => UpdateBiome();
        private static void OnSceneUnloaded(Scene scene) => UpdateBiome();

        private static void OnHoleChanged()
        {
            // Updating first means BiomeChanged handlers run before HoleChanged handlers when a
            // hole change also moves to a new biome.
            UpdateBiome();
            Raise(HoleChanged, nameof(HoleChanged));
        }

        private static void OnGraphicsApplied()
            => Raise(GraphicsSettingsApplied, nameof(GraphicsSettingsApplied));

        private static void UpdateBiome()
        {
            Biome now = BiomeDetection.FromLoadedScenes();
            // Scene loads and unloads that leave the biome unchanged raise nothing.
            if (now == CurrentBiome) return;

            CurrentBiome = now;

            // Copying the delegate first gives the loop a fixed list of handlers.
            Action<Biome> subscribers = BiomeChanged;
            if (subscribers == null) return;

            foreach (Action<Biome> handler in subscribers.GetInvocationList())
            {
                try { handler(now); }
                catch (Exception e)
                {
                    _log.LogError($"{nameof(BiomeChanged)} handler failed: {e}");
                }
            }
        }

        private static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;

            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e)
                {
                    _log.LogError($"{name} handler failed: {e}");
                }
            }
        }
    }
}
