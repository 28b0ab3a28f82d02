using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems;

/// <summary>
/// Lights the city at night. Building and vehicle materials that carry an emissive texture
/// get their emissive keyword turned on, and the scene's lampposts get lights of their own.
/// Everything here happens inside a hole on the city biome.
/// </summary>
internal sealed class CityNight : IFeature, IMapAware
{
    public string Name => "City night";

    private readonly LightPool _pool;
    private readonly EnvironmentController _environment;

    // Material name prefixes that glow at night: buildings and vehicles.
    private static readonly string[] GlowPrefixes = { "M_Buildings_", "Bus ", "SmallCar", "Van", "Police Car" };
    /// <summary>
    /// "Bus Station" would otherwise match the "Bus " prefix, so it is excluded explicitly.
    /// </summary>
    private static readonly string[] NoGlow = { "Bus Station" };

    private const string Emissive = "_EMISSIVEENABLE_ON";
    private const string EmissiveToggle = "_EmissiveEnable"; // int gate on the emissive colour
    private const string EmissiveColor = "_EmissiveColor";
    private const string EmissiveTex = "_EmissiveTex";
    private const float Glow = 1.5f;                     // emissive scale at full night
    private static readonly Color LampColor = new Color(1f, 0.95f, 0.85f);
    private const float LampGroundBrightness = 0.8f;
    private const float LampSpotAngle = 117f;        // outer cone angle of the light a lamppost throws

    internal CityNight(LightPool pool, EnvironmentController environment)
    {
        _pool = pool;
        _environment = environment;
    }

    public void Apply()
    {
        // Outside a hole, every material edit is put back and the sweeps stop.
        if (!GameEvents.InHole)
        {
            Restore();
            return;
        }
        Update(_pool, _environment, Settings.CityNight.Value);
    }

    public void OnBiomeChanged()
    {
        // The glowing cast is specific to the city.
        Restore();
        // Restore first so materials from the previous biome are put back before the next scan
        // judges anything.
        Rescan();
    }

    public void OnHoleChanged()
    {
        Rescan();
    }

    /// <summary>
    /// Requests a fresh scan of the whole scene.
    /// </summary>
    internal void Rescan()
    {
        // With _scanned false, the next night update starts a fresh renderer pass, and its
        // completion starts a fresh lamp sweep. Clearing _logged lets that visit log its summary
        // again.
        _lampSweep.Stop();
        _scanned = false;
        _logged = false;
    }

    private readonly MaterialEdits _edits = new();
    private readonly List<Material> _glowing = new();
    private readonly HashSet<Material> _checked = new();
    private readonly List<Lamp> _lamps = new();
    private readonly List<Material> _shared = new();
    private readonly ObjectSweep<Renderer> _sweep = new();
    // Lampposts are found through a sweep of their own, so scene load never waits on it.
    private readonly ObjectSweep<Transform> _lampSweep = new();
    // What the lamp sweep has found so far, published only once the pass completes.
    private readonly List<Lamp> _foundLamps = new();

    private void Update(LightPool pool, EnvironmentController environment, float strength)
    {
        // Outside the city the level is always 0. For example, darkness 0.8 at strength 0.5 gives
        // 0.4.
        float level = GameEvents.CurrentBiome == Biome.City ? Mathf.Clamp01(environment.Darkness) * strength : 0f;
        // Anything up to 0.01 counts as daylight.
        if (level <= 0.01f)
        {
            // Daylight or another biome: put the materials back. The sweeps stop too; the
            // next night rescans.
            if (_glowing.Count > 0 || _scanned)
            {
                Restore();
            }
            return;
        }

        // The renderers are visited a few frames at a time so entering a hole never waits on
        // the scene, and visited again every so often to catch scenery streamed in later.
        if (!_scanned || _sweep.Running || Time.unscaledTime >= _nextScan)
        {
            Scan();
        }
        if (_lampSweep.Running)
        {
            FindLamps();
        }
        ApplyGlow(level);
        foreach (var lamp in _lamps)
        {
            pool.Request(new LightRequest
            {
                Position = lamp.Position,
                Color = LampColor,
                Intensity = lamp.Intensity * level,
                Range = lamp.Range,
                Shadows = true,
                Priority = Glow,
                SpotAngle = LampSpotAngle,
            });
        }
    }

    private int _added;
    private float _nextScan;
    private bool _scanned;
    private bool _logged;
    private int _skipped;
    private bool _sweepFirst;

    private void Scan()
    {
        if (!_sweep.Running)
        {
            // Only a pass that starts from an unscanned state goes on to start the lamp sweep. The
            // periodic 15 s repasses leave the lamps as they are.
            _sweepFirst = !_scanned;
            _scanned = true;
            _nextScan = Time.unscaledTime + 15f;
            // Materials destroyed since the last pass are dropped, so neither list holds dead
            // references.
            _edits.ForgetDestroyed();
            _glowing.RemoveAll(m => m == null);
            _added = 0;
            _sweep.Start(FindObjectsInactive.Exclude);
        }
        _sweep.BeginFrame();
        while (_sweep.Next(out var renderer))
        {
            renderer.GetSharedMaterials(_shared);
            foreach (var m in _shared)
            {
                // _checked makes each material judged once per visit, whichever way the test went.
                // Later passes only look at materials not seen before.
                if (m != null && _checked.Add(m) && ShouldGlow(m))
                {
                    _glowing.Add(m);
                    _added++;
                }
            }
        }
        // The buffer is only scratch, and clearing it keeps no materials referenced between
        // frames.
        _shared.Clear();
        if (!_sweep.EndFrame())
        {
            return;
        }
        if (_added > 0)
        {
            // Forces ApplyGlow to rewrite every material, so the newly added ones light up even
            // when the level has not moved.
            _appliedLevel = -1f;
        }
        // The first completed pass starts the lamppost sweep.
        if (_sweepFirst)
        {
            _foundLamps.Clear();
            _lampSweep.Start(FindObjectsInactive.Exclude);
        }
    }

    private bool ShouldGlow(Material m)
    {
        // Unity appends " (Instance)" to per-renderer material copies, so the prefixes are matched
        // against the bare name.
        string name = m.name.Replace(" (Instance)", "");
        if (!StartsWithAny(name, GlowPrefixes) || StartsWithAny(name, NoGlow))
        {
            return false;
        }
        if (!m.HasProperty(EmissiveTex) || m.GetTexture(EmissiveTex) == null || !m.HasProperty(EmissiveColor))
        {
            return false;
        }
        // Skip what already glows.
        if (m.IsKeywordEnabled(Emissive))
        {
            return false;
        }
        if (!ToonEmissive.HasVariant(m))
        {
            // Counted only for the summary log.
            _skipped++;
            return false;
        }
        return true;
    }

    private float _appliedLevel = -1f;

    private void ApplyGlow(float level)
    {
        // A change below 0.01 leaves the materials alone, so a steady night does not rewrite every
        // material each frame.
        if (Mathf.Abs(level - _appliedLevel) < 0.01f)
        {
            return;
        }
        _appliedLevel = level;
        foreach (var m in _glowing)
        {
            if (m == null)
            {
                continue;
            }
            _edits.SetKeyword(m, Emissive, true);
            // The toon shader gates its emissive colour behind an integer toggle.
            if (m.HasProperty(EmissiveToggle))
            {
                _edits.SetFloat(m, EmissiveToggle, 1f);
            }
            // Scaling starts from the stock colour, so repeated writes do not compound. For
            // example, stock (0.4, 0.4, 0.2) at level 0.5 gives g = 0.75 and (0.3, 0.3, 0.15).
            // Alpha is kept.
            var c = _edits.StockColor(m, EmissiveColor);
            float g = Glow * level;
            _edits.SetColor(m, EmissiveColor,
                new Color(c.r * g, c.g * g, c.b * g, c.a));
        }
    }

    private void FindLamps()
    {
        _lampSweep.BeginFrame();
        while (_lampSweep.Next(out var t))
        {
            if (!IsLamppost(t))
            {
                continue;
            }
            // A lamppost part under another lamppost belongs to that one.
            if (t.parent != null && IsLamppost(t.parent))
            {
                continue;
            }
            // A lamp that carries its own light needs no second one.
            if (t.GetComponentInChildren<Light>(true) != null)
            {
                continue;
            }
            // The light comes off the actual lamp geometry.
            var renderers = t.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                continue;
            }
            var b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                b.Encapsulate(renderers[i].bounds);
            }
            float height = b.size.y;
            // Bounds below 2 m or above 30 m tall are not taken as lampposts.
            if (height < 2f || height > 30f)
            {
                continue;
            }
            // The head sits below the top of the model, pulled along the horizontal offset
            // between the root and the geometry; an offset that is too large is ignored and
            // the head goes above the geometry's centre instead.
            var p = t.position;
            // A root 1.2 m to the side of the geometry's centre gives a 2.4 m offset. Anything
            // beyond 5 m falls back to the centre.
            var offset = new Vector3(b.center.x - p.x, 0f, b.center.z - p.z) * 2f;
            if (offset.magnitude > 5f)
            {
                offset = Vector3.zero;
            }
            var head = new Vector3(p.x, b.max.y - LampGroundBrightness, p.z) + offset;
            if (offset == Vector3.zero)
            {
                head = new Vector3(b.center.x, b.max.y - LampGroundBrightness, b.center.z);
            }
            // from is the head's height above the bottom of the bounds, at least 2. At from 6 this
            // gives intensity 28.8 and range 10.8. At from 2 the clamps give 5 and 8.
            float from = Mathf.Max(2f, head.y - b.min.y);
            _foundLamps.Add(new Lamp
            {
                Position = head,
                Intensity = Mathf.Clamp(LampGroundBrightness * from * from, 5f, 200f),
                Range = Mathf.Clamp(from * 1.8f, 8f, 30f),
            });
        }
        // A pass that has not finished publishes nothing yet.
        if (!_lampSweep.EndFrame())
        {
            return;
        }
        // The old lamps stay lit until a full pass replaces them, so a rescan never leaves the
        // street dark.
        _lamps.Clear();
        _lamps.AddRange(_foundLamps);
        _foundLamps.Clear();
        if (!_logged)
        {
            // Logged once per visit.
            _logged = true;
            Plugin.Log.LogInfo($"City night: {_glowing.Count} materials glow ("
                + string.Join(", ", _glowing.Take(8).Select(m => m.name)) + (_glowing.Count > 8 ? ", …" : "")
                + $"); {_lamps.Count} lampposts lit"
                + (_skipped > 0 ? $"; {_skipped} left dark (no glowing variant in the game's toon shader)." : ".")
                + $" Looked through {_sweep.Count} renderers and {_lampSweep.Count} objects in {_sweep.Frames + _lampSweep.Frames} frames.");
        }
    }

    private static bool IsLamppost(Transform t)
    {
        // Both spellings are matched as scene objects name them.
        return t.name.StartsWith("Lamppost", System.StringComparison.Ordinal)
            || t.name.StartsWith("Lampost", System.StringComparison.Ordinal);
    }

    private static bool StartsWithAny(string name, string[] prefixes)
    {
        foreach (var p in prefixes)
        {
            if (name.StartsWith(p, System.StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    public void Restore()
    {
        _sweep.Stop();
        _lampSweep.Stop();
        _foundLamps.Clear();
        // If nothing was ever scanned or changed there is nothing to put back. The sweeps above
        // stop either way.
        if (_glowing.Count == 0 && !_scanned && _checked.Count == 0)
        {
            return;
        }
        // Puts every material back to the state recorded before its first edit.
        _edits.Restore();
        _glowing.Clear();
        _checked.Clear();
        _lamps.Clear();
        _scanned = false; // the props streamed back for the next visit are scanned again
        _skipped = 0;
        _appliedLevel = -1f;
    }

    private struct Lamp
    {
        internal Vector3 Position;
        internal float Intensity;
        internal float Range;
    }
}
