// Stand-in for UnityEngine.SceneManagement (and the UnityAction delegates its events use): scenes with paths, loaded by the host, raising sceneLoaded and
// sceneUnloaded. Plain state only.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private readonly int _handle;

        internal Scene(int handle) { _handle = handle; }

        public int handle => _handle;

        private SceneManager.SceneData Data => SceneManager.Get(_handle);

        public string path => Data?.Path ?? "";
        public bool isLoaded => Data != null && Data.Loaded;

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject go && go && go.transform.parent == null && go.SceneHandle == _handle)
                    rootGameObjects.Add(go);
        }
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            internal string Path;
            internal bool Loaded;
        }

        private static readonly Dictionary<int, SceneData> Scenes = new Dictionary<int, SceneData>();
        // Loaded scenes in load order; the DontDestroyOnLoad scene isn't among them, as in Unity.
        private static readonly List<int> LoadedOrder = new List<int>();
        private static int _nextHandle = 1;
        private static int _active;
        internal static readonly int DontDestroyOnLoadHandle;

        static SceneManager()
        {
            DontDestroyOnLoadHandle = _nextHandle++;
            Scenes[DontDestroyOnLoadHandle] = new SceneData { Path = "", Loaded = true };
            // Unity always has one scene open; before the host loads one it is an unsaved, empty scene.
            _active = _nextHandle++;
            Scenes[_active] = new SceneData { Path = "", Loaded = true };
            LoadedOrder.Add(_active);
        }

        internal static SceneData Get(int handle) => Scenes.TryGetValue(handle, out SceneData d) ? d : null;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static int sceneCount => LoadedOrder.Count;

        public static Scene GetActiveScene() => new Scene(_active);

        public static Scene GetSceneAt(int index) => new Scene(LoadedOrder[index]);

        // Host hook: loads a scene by path, e.g. "Assets/Scenes/Holes/Snow/Snow 1.unity". Single mode first unloads
        // every loaded scene (their objects are destroyed, sceneUnloaded is raised). The new scene becomes active;
        // build, if given, runs with it active (to create the scene's objects), then sceneLoaded is raised.
        public static Scene LoadScene(string scenePath, LoadSceneMode mode = LoadSceneMode.Single, Action<Scene> build = null)
        {
            if (mode == LoadSceneMode.Single)
            {
                var roots = new List<GameObject>();
                foreach (int h in LoadedOrder.ToArray())
                {
                    var old = new Scene(h);
                    old.GetRootGameObjects(roots);
                    foreach (GameObject root in roots) Object.DestroyImmediate(root);
                    Scenes[h].Loaded = false;
                    LoadedOrder.Remove(h);
                    sceneUnloaded?.Invoke(old);
                }
            }
            int handle = _nextHandle++;
            Scenes[handle] = new SceneData { Path = scenePath, Loaded = true };
            LoadedOrder.Add(handle);
            var scene = new Scene(handle);
            if (mode == LoadSceneMode.Single) _active = handle;
            int wasActive = _active;
            _active = handle;
            build?.Invoke(scene);
            _active = wasActive;
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }
    }
}
