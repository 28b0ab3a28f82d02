// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock: plain state (a shader's name and
// declared properties; a material's shader, property values, keywords and render queue), no rendering.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly object IdLock = new object();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<Shader> Loaded = new List<Shader>();
        private static readonly Dictionary<int, Texture> GlobalTextures = new Dictionary<int, Texture>();

        private readonly List<string> _propertyNames = new List<string>();
        private readonly List<ShaderPropertyType> _propertyTypes = new List<ShaderPropertyType>();

        private Shader() { }

        // Host hook: loads a shader as the game's assets would bring it, with its name and declared properties;
        // assets load once, so a shader already loaded under that name is the one returned.
        public static Shader Create(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            Shader shader = Find(name);
            if (shader != null) return shader;
            shader = new Shader { name = name };
            foreach (var p in properties)
            {
                shader._propertyNames.Add(p.name);
                shader._propertyTypes.Add(p.type);
            }
            lock (Loaded) Loaded.Add(shader);
            return shader;
        }

        /// <summary>
        /// Shader.Find in this stub sees only shaders made through Create and not yet destroyed;
        /// Unity also finds shaders built into the player or loaded from its resources.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (Loaded)
            {
                Loaded.RemoveAll(s => s == null);
                foreach (Shader s in Loaded) if (s.name == name) return s;
            }
            return null;
        }

        /// <summary>
        /// IDs in this stub count up from 1 in the order names are first asked for, and all shaders
        /// and materials share them. Unity's IDs follow no such order, so the numbers here differ
        /// from Unity's.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (IdLock)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalTexture(int nameID, Texture value) => GlobalTextures[nameID] = value;
        public static Texture GetGlobalTexture(string name) => GlobalTextures.TryGetValue(PropertyToID(name), out Texture t) ? t : null;

        public int FindPropertyIndex(string propertyName) => _propertyNames.IndexOf(propertyName);

        public ShaderPropertyType GetPropertyType(int propertyIndex) => _propertyTypes[propertyIndex];

        internal bool Declares(int nameID) => _propertyNames.Exists(n => PropertyToID(n) == nameID);
    }

    public class Material : Object
    {
        // Floats and integers share one slot, as colours and vectors do.
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly List<string> _keywords = new List<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._vectors) _vectors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            _keywords.AddRange(source._keywords);
        }

        public Shader shader { get; }

        // Until it is set, the shader's queue, which is Geometry (2000) here.
        public int renderQueue { get; set; } = 2000;

        public string[] shaderKeywords => _keywords.ToArray();

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        // A property the shader declares, or one that has been given a value.
        public bool HasProperty(int nameID) => (shader != null && shader.Declares(nameID))
            || _floats.ContainsKey(nameID) || _vectors.ContainsKey(nameID) || _textures.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// A float that was never set reads 0 in this stub, even when the shader declares it. Unity
        /// gives the shader's default value for that property.
        /// </summary>
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public int GetInteger(int nameID) => (int)GetFloat(nameID);
        public void SetInteger(int nameID, int value) => _floats[nameID] = value;

        public Color GetColor(int nameID) => _vectors.TryGetValue(nameID, out Vector4 v) ? (Color)v : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => _vectors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public Vector4 GetVector(int nameID) => _vectors.TryGetValue(nameID, out Vector4 v) ? v : default;
        public void SetVector(int nameID, Vector4 value) => _vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture value) => _textures[Shader.PropertyToID(name)] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        public bool isEmpty => _vectors.Count == 0 && _textures.Count == 0;

        public void Clear()
        {
            _vectors.Clear();
            _textures.Clear();
        }

        public bool HasColor(int nameID) => _vectors.ContainsKey(nameID);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => _textures.ContainsKey(nameID);

        public Color GetColor(string name) => _vectors.TryGetValue(Shader.PropertyToID(name), out Vector4 v) ? (Color)v : default;
        public void SetColor(int nameID, Color value) => _vectors[nameID] = value;

        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;

        // For Renderer.Get/SetPropertyBlock: replaces the target's values with this block's.
        internal void CopyTo(MaterialPropertyBlock target)
        {
            if (target == null || ReferenceEquals(target, this)) return;
            target.Clear();
            foreach (var kv in _vectors) target._vectors[kv.Key] = kv.Value;
            foreach (var kv in _textures) target._textures[kv.Key] = kv.Value;
        }
    }
}
