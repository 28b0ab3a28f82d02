// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, Resources): plain state only. Keeps a list of live objects; a destroyed object compares
// equal to null, as in Unity.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Set by the plugin and read by nothing here; 0 is no flags.
    public enum HideFlags
    {
        DontSave = 1,
        HideAndDontSave,
    }

    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId;

        private readonly int _instanceId;
        private string _name = "";
        internal bool Destroyed;

        public Object()
        {
            _instanceId = ++_nextId;
            Live.Add(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override int GetHashCode() => _instanceId;

        private static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = IsAlive(x), yAlive = IsAlive(y);
            if (!xAlive && !yAlive) return true;
            if (!xAlive || !yAlive) return false;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        /// <summary>
        /// Destroy takes effect at once in this stub, just as DestroyImmediate does. Unity puts
        /// Destroy off until the end of the current frame, so there the object still compares
        /// non-null until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyNow(obj);

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        private static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            obj.OnDestroying();
        }

        // Marks this object destroyed; a GameObject takes its children and components along.
        internal virtual void OnDestroying()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go)) return;
            go.transform.root.gameObject.SceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live.ToArray())
            {
                if (!(o is T t) || !IsAlive(o)) continue;
                if (findObjectsInactive == FindObjectsInactive.Exclude)
                {
                    GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                    if (go != null && !go.activeInHierarchy) continue;
                }
                found.Add(t);
            }
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            T[] all = FindObjectsByType<T>(FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        // Calls a Unity message (Awake, OnDestroy, ...) by reflection, if the object's class declares one.
        internal static void SendMessageTo(object target, string message)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        internal int SceneHandle;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            SceneHandle = SceneManager.GetActiveScene().handle;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            AttachComponent(rect ? new RectTransform() : new Transform());
            foreach (Type t in components)
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => (Transform)_components[0];

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf) return false;
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Only the flag changes in this stub; unlike Unity, no OnEnable or OnDisable is sent.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public Scene scene
        {
            get
            {
                Transform root = transform.root;
                return new Scene(root.gameObject.SceneHandle);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                // As in Unity, a RectTransform replaces the plain Transform, keeping its place in the hierarchy.
                Transform old = transform;
                var rect = new RectTransform();
                rect.CopyFrom(old);
                _components[0] = rect;
                rect.AttachTo(this);
                old.Destroyed = true;
                Live.Remove(old);
                return rect;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(component);
            // ParticleSystem brings its renderer along, as in Unity.
            if (component is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null)
                AttachComponent(new ParticleSystemRenderer());
            // Awake is sent here even when the GameObject is inactive, and OnEnable and Start are
            // never sent. Unity holds Awake back until the object is active, and then sends
            // OnEnable.
            if (component is MonoBehaviour) SendMessageTo(component, "Awake");
            return component;
        }

        private void AttachComponent(Component component)
        {
            _components.Add(component);
            component.AttachTo(this);
        }

        internal void DetachComponent(Component component) => _components.Remove(component);

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t && !c.Destroyed) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T t in GetComponentsInChildren<T>(includeInactive)) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go._components)
                if (c is T t && !c.Destroyed) results.Add(t);
            foreach (Transform child in go.transform.Children)
                Collect(child.gameObject, includeInactive, results);
        }

        // The nearest on this object or a parent, among the active ones.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void OnDestroying()
        {
            foreach (Transform child in transform.Children.ToArray())
                child.gameObject.OnDestroying();
            for (int i = _components.Count - 1; i >= 0; i--)
            {
                Component c = _components[i];
                if (!c.Destroyed) c.DestroyAsPart();
            }
            transform.SetParent(null);
            base.OnDestroying();
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void AttachTo(GameObject owner) => _gameObject = owner;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        internal override string GetName() => _gameObject != null ? _gameObject.name : base.GetName();
        internal override void SetName(string value)
        {
            if (_gameObject != null) _gameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        // Destroyed on its own: leaves its GameObject.
        internal override void OnDestroying()
        {
            if (this is Transform) return; // Unity doesn't destroy a Transform apart from its GameObject
            DestroyAsPart();
            _gameObject?.DetachComponent(this);
        }

        // Destroyed with its GameObject, or on its own.
        internal void DestroyAsPart()
        {
            if (this is MonoBehaviour) SendMessageTo(this, "OnDestroy");
            base.OnDestroying();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag in this stub. Unity sends OnEnable or OnDisable when it changes on
        /// an active object.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new object in this stub, unlike Unity's
        /// CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        // Every live object of the type, active or not, assets too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.Live.ToArray())
                if (o is T t && !o.Destroyed) found.Add(t);
            return found.ToArray();
        }
    }
}
