namespace LightGreen.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.Rendering;

    /// <summary>
    /// The stock state of materials written while a filter is on, its adoption by instance copies,
    /// and its restoring.
    /// </summary>
    internal sealed class MaterialEdits
    {
        /// <summary>
        /// This counts destroyed materials until ForgetDestroyed drops them.
        /// </summary>
        internal int Count { get { return _stock.Count; } }

        // A copy the game makes of a material shows up as a new "X (Instance)"; its stock state lives
        // on the original.
        private const string InstanceSuffix = " (Instance)";

        /// <summary>
        /// The entry is created on first touch. Only non-instance names are indexed, so a copy is
        /// never taken as another copy's original.
        /// </summary>
        private Stock For(Material m)
        {
            Stock stock;
            if (!_stock.TryGetValue(m, out stock))
            {
                _stock[m] = stock = new Stock();
                string name = m.name;
                if (!name.EndsWith(InstanceSuffix, StringComparison.Ordinal))
                {
                    Material known;
                    // The first live material of a name keeps the slot; a destroyed one compares
                    // equal to null and is replaced.
                    if (!_byName.TryGetValue(name, out known) || known == null) _byName[name] = m;
                }
            }
            return stock;
        }

        /// <summary>The tracked original an instance copy was made from, or null.</summary>
        private Material OriginalMaterialOf(Material copy)
        {
            string name = copy.name;
            if (!name.EndsWith(InstanceSuffix, StringComparison.Ordinal)) return null;
            // Every suffix is stripped, so "Rock (Instance) (Instance)" looks up "Rock".
            while (name.EndsWith(InstanceSuffix, StringComparison.Ordinal))
                name = name.Substring(0, name.Length - InstanceSuffix.Length);
            Material original;
            // The original needs stock state of its own, and a material is never its own original.
            if (_byName.TryGetValue(name, out original) && original != null && original != copy && _stock.ContainsKey(original))
                return original;
            return null;
        }

        /// <summary>
        /// What a keyword was at the first time the mod saw it on this material.
        /// </summary>
        internal bool StockKeyword(Material m, string keyword)
        {
            Stock stock = For(m);
            bool on;
            // The first read wins; later calls return it even after the keyword changes.
            if (!stock.Keywords.TryGetValue(keyword, out on))
                stock.Keywords[keyword] = on = m.IsKeywordEnabled(keyword);
            return on;
        }

        /// <summary>
        /// Whether the shader declares this property as an integer, which <see cref="Material.GetFloat(string)"/>
        /// and <see cref="Material.SetFloat(string, float)"/> do not handle.
        /// </summary>
        private static bool IsInteger(Material m, string property)
        {
            Shader shader = m.shader;
            if (shader == null) return false;
            // A property the shader lacks has index -1 and reads as not integer.
            int index = shader.FindPropertyIndex(property);
            return index >= 0 && shader.GetPropertyType(index) == ShaderPropertyType.Int;
        }

        private static float ReadFloat(Material m, string property)
        {
            return IsInteger(m, property) ? m.GetInteger(property) : m.GetFloat(property);
        }

        private static void WriteFloat(Material m, string property, float value)
        {
            // Integer properties are stored rounded to the nearest whole number.
            if (IsInteger(m, property)) m.SetInteger(property, Mathf.RoundToInt(value));
            else m.SetFloat(property, value);
        }

        /// <summary>
        /// What a property was at the first time the mod saw it on <paramref name="m"/>.  Integer-typed
        /// properties are read through <see cref="ReadFloat"/>.
        /// </summary>
        internal float StockFloat(Material m, string property)
        {
            Stock stock = For(m);
            float stockValue;
            // The value is recorded once, and every later call returns that first-seen value.
            if (!stock.Floats.TryGetValue(property, out stockValue))
                stock.Floats[property] = stockValue = ReadFloat(m, property);
            return stockValue;
        }

        /// <summary>What a colour was at before the mod first touched it (see <see cref="StockFloat"/>).</summary>
        internal Color StockColor(Material m, string property)
        {
            Stock stock = For(m);
            Color color;
            if (!stock.Colors.TryGetValue(property, out color))
                stock.Colors[property] = color = m.GetColor(property);
            return color;
        }

        /// <summary>What a vector was at before the mod first touched it (see <see cref="StockFloat"/>).</summary>
        internal Vector4 StockVector(Material m, string property)
        {
            Stock stock = For(m);
            Vector4 vector;
            if (!stock.Vectors.TryGetValue(property, out vector))
                stock.Vectors[property] = vector = m.GetVector(property);
            return vector;
        }

        internal void SetKeyword(Material m, string keyword, bool on)
        {
            // Record the stock state before the first change; write only on a change.
            StockKeyword(m, keyword);
            if (m.IsKeywordEnabled(keyword) == on) return;
            if (on) m.EnableKeyword(keyword); else m.DisableKeyword(keyword);
        }

        internal void SetFloat(Material m, string property, float value)
        {
            // Properties the shader lacks are skipped, so no stock state is recorded for them.
            if (!m.HasProperty(property)) return;
            // The stock value must be read before the write below, or the written value would be
            // recorded as stock.
            float stock = StockFloat(m, property);
            // An integer property holds the rounded value, so that is what the origin is kept under.
            if (IsInteger(m, property)) value = Mathf.RoundToInt(value);
            // Writing the stock value itself is not recorded as an origin.
            if (value != stock) Remember(_floatOrigins, property, value, stock);
            WriteFloat(m, property, value);
        }

        internal void SetColor(Material m, string property, Color value)
        {
            if (!m.HasProperty(property)) return;
            Color stock = StockColor(m, property);
            if (value != stock) Remember(_colorOrigins, property, value, stock);
            m.SetColor(property, value);
        }

        internal void SetVector(Material m, string property, Vector4 value)
        {
            if (!m.HasProperty(property)) return;
            Vector4 stock = StockVector(m, property);
            if (value != stock) Remember(_vectorOrigins, property, value, stock);
            m.SetVector(property, value);
        }

        /// <summary>
        /// Record that the mod wrote <paramref name="value"/> over <paramref name="stock"/> for this
        /// property, so a copy holding that value can be traced back to its stock value.  A value seen
        /// under two different stock values has no answer and is dropped.
        /// </summary>
        private static void Remember<T>(Dictionary<string, Origins<T>> origins, string property, T value, T stock)
        {
            Origins<T> found;
            if (!origins.TryGetValue(property, out found)) origins[property] = found = new Origins<T>();
            found.Remember(value, stock);
        }

        private static bool Origin<T>(Dictionary<string, Origins<T>> origins, Dictionary<string, T> originalStock,
                                      string property, T value, T originalValue, out T stock)
        {
            // When the copy still equals the original's current value, it takes the original's
            // recorded stock. This needs the original to have stock for this property.
            if (originalStock != null && originalStock.TryGetValue(property, out stock) && EqualityComparer<T>.Default.Equals(value, originalValue)) return true;
            stock = default(T);
            Origins<T> found;
            // Otherwise the value table answers; an unseen or ambiguous value gives false.
            return origins.TryGetValue(property, out found) && found.TryGet(value, out stock);
        }

        /// <summary>Whether <paramref name="m"/> is one the mod has written to.</summary>
        internal bool IsTracked(Material m)
        {
            return _stock.ContainsKey(m);
        }

        /// <summary>
        /// Take a copy's stock value for a property, once: the original's stock value while the copy
        /// still holds the original's current value, otherwise the stock value its current value is
        /// known to stand for (see <see cref="Remember{T}"/>).
        /// </summary>
        internal bool AdoptColor(Material m, string property)
        {
            // False means nothing was adopted: the property is missing, stock already exists, or
            // no origin is known.
            if (!m.HasProperty(property)) return false;
            Stock copy = For(m);
            if (copy.Colors.ContainsKey(property)) return false;
            Material original = OriginalMaterialOf(m);
            // Without an original, default(Color) is never compared, because Origin goes straight
            // to the value table.
            Color originalStock = original != null && original.HasProperty(property) ? original.GetColor(property) : default(Color);
            Color stock;
            // The lookup cannot throw, because OriginalMaterialOf returns only keys of _stock.
            if (!Origin(_colorOrigins, original != null ? _stock[original].Colors : null, property, m.GetColor(property), originalStock, out stock)) return false;
            copy.Colors[property] = stock;
            return true;
        }

        internal bool AdoptVector(Material m, string property)
        {
            if (!m.HasProperty(property)) return false;
            Stock copy = For(m);
            if (copy.Vectors.ContainsKey(property)) return false;
            Material original = OriginalMaterialOf(m);
            Vector4 originalStock = original != null && original.HasProperty(property) ? original.GetVector(property) : default(Vector4);
            Vector4 stock;
            if (!Origin(_vectorOrigins, original != null ? _stock[original].Vectors : null, property, m.GetVector(property), originalStock, out stock)) return false;
            copy.Vectors[property] = stock;
            return true;
        }

        internal bool AdoptFloat(Material m, string property)
        {
            if (!m.HasProperty(property)) return false;
            Stock copy = For(m);
            if (copy.Floats.ContainsKey(property)) return false;
            Material original = OriginalMaterialOf(m);
            float originalStock = original != null && original.HasProperty(property) ? ReadFloat(original, property) : 0f;
            float stock;
            if (!Origin(_floatOrigins, original != null ? _stock[original].Floats : null, property, ReadFloat(m, property), originalStock, out stock)) return false;
            copy.Floats[property] = stock;
            return true;
        }

        /// <summary>Take <paramref name="m"/>'s keyword stock state from its original, once.</summary>
        internal void AdoptKeyword(Material m, string keyword, bool stock)
        {
            Stock copy = For(m);
            // A recorded state is kept; the passed one fills only a keyword never seen on this
            // material.
            if (!copy.Keywords.ContainsKey(keyword)) copy.Keywords[keyword] = stock;
        }

        /// <summary>Drop the stock and <see cref="_byName"/> entries of destroyed materials.</summary>
        internal void ForgetDestroyed()
        {
            // Destroyed objects stay as keys that compare equal to null. ToList is needed because
            // a dictionary cannot be modified while it is being enumerated.
            foreach (Material destroyed in _stock.Keys.Where(m => m == null).ToList()) _stock.Remove(destroyed);
            foreach (string name in _byName.Where(pair => pair.Value == null).Select(pair => pair.Key).ToList())
                _byName.Remove(name);
        }

        /// <summary>Return every touched material to its stock state and free its saved state.</summary>
        internal void Restore()
        {
            foreach (KeyValuePair<Material, Stock> pair in _stock)
            {
                Material m = pair.Key;
                if (m == null) continue;  // destroyed with its scene -- nothing left to restore
                Stock stock = pair.Value;
                // Keywords are written only where they differ from stock.
                foreach (KeyValuePair<string, float> prop in stock.Floats) WriteFloat(m, prop.Key, prop.Value);
                foreach (KeyValuePair<string, Color> prop in stock.Colors) m.SetColor(prop.Key, prop.Value);
                foreach (KeyValuePair<string, Vector4> prop in stock.Vectors) m.SetVector(prop.Key, prop.Value);
                foreach (KeyValuePair<string, bool> kw in stock.Keywords)
                    if (m.IsKeywordEnabled(kw.Key) != kw.Value) { if (kw.Value) m.EnableKeyword(kw.Key); else m.DisableKeyword(kw.Key); }
            }
            // After this, the next write starts a fresh stock record.
            _stock.Clear();
            _byName.Clear();
        }

        private sealed class Stock
        {
            internal readonly Dictionary<string, bool> Keywords = new Dictionary<string, bool>();
            internal readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
            internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
            internal readonly Dictionary<string, Vector4> Vectors = new Dictionary<string, Vector4>();
        }

        private readonly Dictionary<Material, Stock> _stock = new Dictionary<Material, Stock>();
        /// <summary>
        /// This maps a base name to its first live non-instance material.
        /// </summary>
        private readonly Dictionary<string, Material> _byName = new Dictionary<string, Material>();
        /// <summary>
        /// The origin tables are keyed by property name and shared by all materials.
        /// </summary>
        private readonly Dictionary<string, Origins<Color>> _colorOrigins = new Dictionary<string, Origins<Color>>();
        private readonly Dictionary<string, Origins<Vector4>> _vectorOrigins = new Dictionary<string, Origins<Vector4>>();
        private readonly Dictionary<string, Origins<float>> _floatOrigins = new Dictionary<string, Origins<float>>();

        /// <summary>
        /// What a property's written value has turned out to be the stock value of, across copies.  A
        /// value is only worth something while it points at exactly one stock value: seen again under a
        /// different one it is <see cref="_ambiguous"/> and never answered.  The dictionary is cleared
        /// once it grows past its bound, which only ever forgets a value -- never hands one out wrongly.
        /// </summary>
        internal sealed class Origins<T>
        {
            internal void Remember(T value, T stock)
            {
                // Past 4096 values both tables reset; a known answer becomes no answer, never a
                // wrong one.
                if (_stock.Count > 4096) { _stock.Clear(); _ambiguous.Clear(); }
                // An ambiguous value stays unanswered until the reset.
                if (_ambiguous.Contains(value)) return;
                T known;
                // The same value with the same stock is just rewritten.
                if (_stock.TryGetValue(value, out known) && !EqualityComparer<T>.Default.Equals(known, stock))
                {
                    _stock.Remove(value);
                    _ambiguous.Add(value);
                    return;
                }
                _stock[value] = stock;
            }

            internal bool TryGet(T value, out T stock)
            {
                return _stock.TryGetValue(value, out stock);
            }

            private readonly Dictionary<T, T> _stock = new Dictionary<T, T>();
            private readonly HashSet<T> _ambiguous = new HashSet<T>();
        }
    }
}
