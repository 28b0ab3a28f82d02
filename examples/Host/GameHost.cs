/*
 * The example host: the part that BepInEx's chainloader and the game's engine play for the plugin.
 * It loads LightGreen as the chainloader does (a GameObject with the Plugin component, the config
 * under a BepInEx folder), runs frames at a fixed step, and takes one command a line: a key, a
 * scene to load, a wait, or one of the game's events that the hooks follow.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LightGreen.Host
{
    public sealed class GameHost : IDisposable
    {
        /// <summary>Seconds between two frames.</summary>
        public const float Step = 1f / 30f;

        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly GameObject _manager;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private TimeSpan _lastFrame;

        /// <summary>When set, each frame takes its step of real time, as in the game, so that the plugin's work on other
        /// threads and at intervals keeps its pace; the tests leave it off and run frames at their own pace.</summary>
        public bool KeepPace { get; set; }

        public Plugin Plugin { get; }

        /// <summary>The BepInEx/config folder the plugin's files go to.</summary>
        public string ConfigFolder { get; }

        public GameHost(string gameFolder)
        {
            Application.productName = "Golf";
            Application.version = "1.5.0";
            Application.unityVersion = "6000.3.27f2";
            string bepInEx = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            Paths.SetBepInExRoot(bepInEx);
            ConfigFolder = Paths.ConfigPath;
            Directory.CreateDirectory(ConfigFolder);
            Keyboard.current = new Keyboard();

            Time.Advance(Step);
            // As the chainloader does: one kept GameObject holding the plugin component.
            _manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(_manager);
            Plugin = _manager.AddComponent<Plugin>();
        }

        /// <summary>Runs one frame, with the given keys held down during it.</summary>
        public void Frame(params Key[] keys)
        {
            TimeSpan left = _lastFrame + TimeSpan.FromSeconds(Step) - _clock.Elapsed;
            if (KeepPace && left > TimeSpan.Zero) System.Threading.Thread.Sleep(left);
            _lastFrame = _clock.Elapsed;
            Time.Advance(Step);
            foreach (Key key in keys) Keyboard.current.Press(key);
            Send("Update");
            Send("LateUpdate");
            Canvas.RaiseWillRenderCanvases();
            foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (camera.isActiveAndEnabled)
                    RenderPipelineManager.RaiseBeginCameraRendering(default, camera);
            Send("OnGUI");
        }

        /// <summary>Runs frames for the given seconds.</summary>
        public void Wait(float seconds)
        {
            for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / Step)); i++) Frame();
        }

        /// <summary>Calls a message on every live, enabled MonoBehaviour, as the engine's player loop does.</summary>
        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!behaviour || !behaviour.isActiveAndEnabled) continue;
                MethodInfo method = behaviour.GetType().GetMethod(message, Any, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException error)
                {
                    Console.WriteLine($"[Host] {behaviour.GetType().Name}.{message} threw: {error.InnerException}");
                }
            }
        }

        /// <summary>Carries out one command line; false for a line it doesn't know.</summary>
        public bool Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "load":
                    SceneManager.LoadScene(rest, LoadSceneMode.Single, HoleScene.Build);
                    Frame();
                    return true;
                case "wait":
                    Wait(float.Parse(rest, CultureInfo.InvariantCulture));
                    return true;
                case "show":
                    return Show.Print(rest);
                default:
                    if (GameEvent.Run(verb, rest)) { Frame(); return true; }
                    if (TryKeys(line, out Key[] keys)) { Frame(keys); return true; }
                    Console.WriteLine($"[Host] Unknown command: {line}");
                    return false;
            }
        }

        /// <summary>Reads "F9" or "Shift+F8" into the keys to hold.</summary>
        private static bool TryKeys(string text, out Key[] keys)
        {
            string[] parts = text.Split('+');
            keys = new Key[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i].Trim();
                if (name.Equals("Shift", StringComparison.OrdinalIgnoreCase)) name = nameof(Key.LeftShift);
                if (!Enum.TryParse(name, true, out keys[i]) || keys[i] == Key.None) return false;
            }
            return true;
        }

        /// <summary>As when the game quits: the plugin's GameObject is destroyed.</summary>
        public void Dispose()
        {
            Object.Destroy(_manager);
            // The engine's state goes with the process; a host in the same process starts afresh.
            foreach (Object live in Object.FindObjectsByType<Object>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Object.DestroyImmediate(live);
        }
    }
}
