/*
 * Every Set call looks up the material's Stock first. The first touch of a property there
 * snapshots its live value, and that snapshot is then used for every later change. A write that
 * differs from the snapshot is also noted, per property id, in an Origins table that maps the
 * written value back to the stock value. The Adopt methods read those tables, or the stock
 * material's own record, to give a material instance its stock value. ForgetDestroyed prunes
 * records of destroyed materials. Restore writes every snapshot back and then clears all state.
 */
namespace LightGreen.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// A record of what each material looked like before LightGreen changed it, and the way back to that.
// The game's own value is read off a material the first time it is touched and never moves; Restore puts every
// recorded value back. The record is dropped when the material goes, so a later one that happens to reuse its
// instance id cannot inherit it.
//
// Records are keyed by the material that was actually edited. Stock materials are also indexed by name, so a
// material instance made from one (named with the " (Instance)" suffix) can be traced back to it.
//
// A material instance made after LightGreen changed its stock material already carries the changed value; the
// Adopt methods record the stock value for such an instance so that restoring covers it too.
internal sealed class MaterialEdits
{
    private const string InstanceSuffix = " (Instance)";
    /// <summary>
    /// A shared cache from property name to id. NameOf searches only this cache, so an id can be
    /// turned back into a name only if it came through PropId.
    /// </summary>
    private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>(StringComparer.Ordinal);
    private static int PropId(string property)
    {
        if (!PropertyIds.TryGetValue(property, out int id)) PropertyIds[property] = id = Shader.PropertyToID(property);
        return id;
    }

    internal int Count => _stock.Count;

    private Stock For(Material m)
    {
        // The first touch creates an empty record. Values are then added one property at a time,
        // as they are read or set.
        if (!_stock.TryGetValue(m, out Stock s))
        {
            _stock[m] = s = new Stock();
            // Only stock materials are indexed by name, and the first live one of a name keeps it.
            string name = m.name;
            // Unity reports a destroyed material as == null, so a live stock material can take
            // over a name held by a dead one. Instance names are never indexed, so they cannot
            // shadow a stock material.
            if (!name.EndsWith(InstanceSuffix, StringComparison.Ordinal) && (!_byName.TryGetValue(name, out Material rival) || rival == null)) _byName[name] = m;
        }
        return s;
    }

    // The stock material an instance was made from, if the material is an instance and its stock one is still
    // tracked.
    private Material OriginalMaterialOf(Material copy)
    {
        string name = copy.name;
        if (!name.EndsWith(InstanceSuffix, StringComparison.Ordinal)) return null;
        while (name.EndsWith(InstanceSuffix, StringComparison.Ordinal)) name = name.Substring(0, name.Length - InstanceSuffix.Length);
        // The match has to be alive and tracked, and it cannot be the copy itself.
        return _byName.TryGetValue(name, out Material original) && original != null && original != copy && _stock.ContainsKey(original) ? original : null;
    }

    // The material's own record of whether the keyword is enabled - what is there now if nothing has touched
    // it, otherwise what was there before this mod started changing it.
    internal bool StockKeyword(Material m, string keyword)
    {
        Stock s = For(m);
        // The live state is read only when no record exists yet. Once recorded, the value stays
        // fixed until Restore clears it.
        if (!s.Keywords.TryGetValue(keyword, out bool was)) s.Keywords[keyword] = was = m.IsKeywordEnabled(keyword);
        return was;
    }

    private static bool IsInteger(Material m, int id)
    {
        Shader shader = m.shader;
        if (shader == null) return false;
        var key = (shader.GetInstanceID(), id);
        if (!IntegerProperties.TryGetValue(key, out bool integer))
        {
            int index = shader.FindPropertyIndex(NameOf(id));
            integer = index >= 0 && shader.GetPropertyType(index) == UnityEngine.Rendering.ShaderPropertyType.Int;
            // The cache is cleared in one go once it passes 512 entries, which keeps it bounded.
            if (IntegerProperties.Count > 512) IntegerProperties.Clear();
            IntegerProperties[key] = integer;
        }
        return integer;
    }

    private static string NameOf(int id)
    {
        foreach (KeyValuePair<string, int> known in PropertyIds) if (known.Value == id) return known.Key;
        return "";
    }

    /// <summary>
    /// An integer slot is read with GetInteger and widened to float. This keeps the recorded values
    /// comparable with those read from float slots.
    /// </summary>
    private static float ReadFloat(Material m, int id) => IsInteger(m, id) ? m.GetInteger(id) : m.GetFloat(id);

    // An integer slot only takes an integer: a float set would be converted and can leave the slot at another
    // value while still reporting one, and the record would then put back a number nothing ever had.
    private static void WriteFloat(Material m, int id, float value)
    {
        // The value is rounded to the nearest integer, so 2.6 is written as 3.
        if (IsInteger(m, id)) m.SetInteger(id, Mathf.RoundToInt(value));
        else m.SetFloat(id, value);
    }

    internal float StockFloat(Material m, string property)
    {
        int id = PropId(property);
        Stock s = For(m);
        // Calling StockFloat before any set records today's value as the stock value.
        if (!s.Floats.TryGetValue(id, out float was)) s.Floats[id] = was = ReadFloat(m, id);
        return was;
    }

    internal Color StockColor(Material m, string property)
    {
        int id = PropId(property);
        Stock s = For(m);
        if (!s.Colors.TryGetValue(id, out Color was)) s.Colors[id] = was = m.GetColor(id);
        return was;
    }

    internal Vector4 StockVector(Material m, string property)
    {
        int id = PropId(property);
        Stock s = For(m);
        if (!s.Vectors.TryGetValue(id, out Vector4 was)) s.Vectors[id] = was = m.GetVector(id);
        return was;
    }

    internal void SetKeyword(Material m, string keyword, bool on)
    {
        // The keyword's stock state is recorded before anything is toggled. No check for the
        // keyword is made here, unlike the property setters.
        StockKeyword(m, keyword);
        if (m.IsKeywordEnabled(keyword) == on) return;
        if (on) m.EnableKeyword(keyword);
        else m.DisableKeyword(keyword);
    }

    internal void SetFloat(Material m, string property, float value)
    {
        int id = PropId(property);
        // A property the shader lacks is neither recorded nor written, so Restore never touches
        // it.
        if (!m.HasProperty(id)) return;
        Stock s = For(m);
        if (!s.Floats.TryGetValue(id, out float was)) s.Floats[id] = was = ReadFloat(m, id);
        // An integer slot holds the rounded value, so that is what the origin is kept under.
        if (IsInteger(m, id)) value = Mathf.RoundToInt(value);
        // Writing the stock value itself records no origin.
        if (value != was) Remember(_floatOrigins, id, value, was);
        WriteFloat(m, id, value);
    }

    internal void SetColor(Material m, string property, Color value)
    {
        int id = PropId(property);
        if (!m.HasProperty(id)) return;
        Stock s = For(m);
        if (!s.Colors.TryGetValue(id, out Color was)) s.Colors[id] = was = m.GetColor(id);
        if (value != was) Remember(_colorOrigins, id, value, was);
        m.SetColor(id, value);
    }

    internal void SetVector(Material m, string property, Vector4 value)
    {
        int id = PropId(property);
        if (!m.HasProperty(id)) return;
        Stock s = For(m);
        if (!s.Vectors.TryGetValue(id, out Vector4 was)) s.Vectors[id] = was = m.GetVector(id);
        if (value != was) Remember(_vectorOrigins, id, value, was);
        m.SetVector(id, value);
    }

    // Every value LightGreen writes is remembered, per property, with the stock value it replaced.
    private static void Remember<T>(Dictionary<int, Origins<T>> origins, int id, T value, T stock)
    {
        if (!origins.TryGetValue(id, out Origins<T> by)) origins[id] = by = new Origins<T>();
        by.Remember(value, stock);
    }

    private static bool Origin<T>(Dictionary<int, Origins<T>> origins, Dictionary<int, T> originalStock, int id, T value, T originalValue, out T stock)
    {
        // The stock material's record answers when the instance still shows the stock material's current value;
        // otherwise a value LightGreen is known to have written stands for the stock value it replaced.
        if (originalStock != null && originalStock.TryGetValue(id, out stock) && EqualityComparer<T>.Default.Equals(value, originalValue)) return true;
        // The first lookup may already have set stock, so it is reset before the fallback lookup.
        stock = default;
        return origins.TryGetValue(id, out Origins<T> by) && by.TryGet(value, out stock);
    }

    internal bool IsTracked(Material m) => _stock.ContainsKey(m);

    private static bool IsInstanceCopy(Material m) => m.name.EndsWith(InstanceSuffix, StringComparison.Ordinal);

    // A material instance whose property has no record yet gets the stock value behind the value it carries, if
    // one is known. Returns whether a record was made.
    internal bool AdoptColor(Material m, string property)
    {
        if (!IsInstanceCopy(m)) return false;
        int id = PropId(property);
        if (!m.HasProperty(id)) return false;
        // A record that already exists wins, and the call reports that nothing was made.
        if (_stock.TryGetValue(m, out Stock s) && s.Colors.ContainsKey(id)) return false;
        Material original = OriginalMaterialOf(m);
        // With no traceable original there is no original record to pass, so only the Origins
        // table can answer.
        Color originalValue = original != null && original.HasProperty(id) ? original.GetColor(id) : default;
        if (!Origin(_colorOrigins, original != null ? _stock[original].Colors : null, id, m.GetColor(id), originalValue, out Color stock)) return false;
        // For creates the instance's record. The instance is not indexed by name because its name
        // ends with the suffix.
        For(m).Colors[id] = stock;
        return true;
    }

    internal bool AdoptVector(Material m, string property)
    {
        if (!IsInstanceCopy(m)) return false;
        int id = PropId(property);
        if (!m.HasProperty(id)) return false;
        if (_stock.TryGetValue(m, out Stock s) && s.Vectors.ContainsKey(id)) return false;
        Material original = OriginalMaterialOf(m);
        Vector4 originalValue = original != null && original.HasProperty(id) ? original.GetVector(id) : default;
        if (!Origin(_vectorOrigins, original != null ? _stock[original].Vectors : null, id, m.GetVector(id), originalValue, out Vector4 stock)) return false;
        For(m).Vectors[id] = stock;
        return true;
    }

    internal bool AdoptFloat(Material m, string property)
    {
        if (!IsInstanceCopy(m)) return false;
        int id = PropId(property);
        if (!m.HasProperty(id)) return false;
        if (_stock.TryGetValue(m, out Stock s) && s.Floats.ContainsKey(id)) return false;
        Material original = OriginalMaterialOf(m);
        // The value is read through ReadFloat, so integer slots are compared in the same form they
        // were recorded in.
        float originalValue = original != null && original.HasProperty(id) ? ReadFloat(original, id) : 0f;
        if (!Origin(_floatOrigins, original != null ? _stock[original].Floats : null, id, ReadFloat(m, id), originalValue, out float stock)) return false;
        For(m).Floats[id] = stock;
        return true;
    }

    // Records a keyword's stock state unless one is on record already.
    internal void AdoptKeyword(Material m, string keyword, bool stock)
    {
        Stock s = For(m);
        // An existing record is kept, and the stock argument is ignored.
        if (!s.Keywords.ContainsKey(keyword)) s.Keywords[keyword] = stock;
    }

    // A material that has been destroyed cannot hold an edit, and its stock record can describe a different
    // material entirely if the identifier is reused.
    internal void ForgetDestroyed()
    {
        // The keys are copied with ToList first, because removing entries from a dictionary while
        // enumerating it throws.
        foreach (Material dead in _stock.Keys.Where(m => m == null).ToList()) _stock.Remove(dead);
        foreach (string name in _byName.Where(pair => pair.Value == null).Select(pair => pair.Key).ToList()) _byName.Remove(name);
    }

    // Every material LightGreen has set goes back to how it was, and the record goes with them.
    internal void Restore()
    {
        foreach (KeyValuePair<Material, Stock> entry in _stock)
        {
            Material m = entry.Key;
            if (m == null) continue;
            Stock s = entry.Value;
            // Floats go back through WriteFloat, so integer slots get integers again.
            foreach (KeyValuePair<int, float> f in s.Floats) WriteFloat(m, f.Key, f.Value);
            foreach (KeyValuePair<int, Color> c in s.Colors) m.SetColor(c.Key, c.Value);
            foreach (KeyValuePair<int, Vector4> v in s.Vectors) m.SetVector(v.Key, v.Value);
            // A switch is only thrown where it differs from the record.
            foreach (KeyValuePair<string, bool> k in s.Keywords)
                if (m.IsKeywordEnabled(k.Key) != k.Value) { if (k.Value) m.EnableKeyword(k.Key); else m.DisableKeyword(k.Key); }
        }
        // The Origins tables are cleared as well, including their ambiguous values, so recording
        // starts fresh after a restore.
        _stock.Clear();
        _byName.Clear();
        _colorOrigins.Clear();
        _vectorOrigins.Clear();
        _floatOrigins.Clear();
    }

    private readonly Dictionary<Material, Stock> _stock = new Dictionary<Material, Stock>();
    private readonly Dictionary<string, Material> _byName = new Dictionary<string, Material>();
    private readonly Dictionary<int, Origins<Color>> _colorOrigins = new Dictionary<int, Origins<Color>>();
    private readonly Dictionary<int, Origins<Vector4>> _vectorOrigins = new Dictionary<int, Origins<Vector4>>();
    private readonly Dictionary<int, Origins<float>> _floatOrigins = new Dictionary<int, Origins<float>>();

    // Keyed by shader and property id: a name alone would answer from whichever shader reused it.
    private static readonly Dictionary<(int shader, int id), bool> IntegerProperties = new Dictionary<(int, int), bool>();

    /// <summary>
    /// A per-material snapshot. Properties are keyed by id and keywords by name.
    /// </summary>
    private sealed class Stock
    {
        internal readonly Dictionary<string, bool> Keywords = new Dictionary<string, bool>();
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
    }

    // The stock value behind each value LightGreen has written. Where the same value has been written over two
    // different stock values, which one is not certain, so it is left out rather than guessed, and it stays out
    // until the memory is cleared.
    internal sealed class Origins<T>
    {
        private readonly Dictionary<T, T> _stock = new Dictionary<T, T>();
        private readonly HashSet<T> _ambiguous = new HashSet<T>();

        internal void Remember(T value, T stock)
        {
            // This runs on every set, so the memory is bounded: once it is full it starts over.
            if (_stock.Count + _ambiguous.Count > MemoryLimit) { _stock.Clear(); _ambiguous.Clear(); }
            if (_ambiguous.Contains(value)) return;
            // If 0.5 was written over a stock 1 and later over a stock 2, then 0.5 becomes
            // ambiguous. Any later Remember of 0.5 is ignored until the memory is cleared.
            if (_stock.TryGetValue(value, out T known) && !EqualityComparer<T>.Default.Equals(known, stock)) { _stock.Remove(value); _ambiguous.Add(value); return; }
            _stock[value] = stock;
        }

        internal bool TryGet(T value, out T stock) => _stock.TryGetValue(value, out stock);

        private const int MemoryLimit = 4096;
    }
}
