/*
 * Each frame in a city hole at night, finds materials to glow and lampposts to light, then raises
 * the glow and requests lights, all scaled by darkness and the setting. Materials come from
 * MaterialTuner's known list plus its OnMaterialSeen event when it has a shared sweep, or
 * otherwise from an ObjectSweep over renderers spread across frames. Either way, the first scan
 * after a Rescan or Restore starts a frame-budgeted walk of the scene hierarchy for lampposts.
 * Failures inside the event handler are stored and rethrown from Apply. Rescan drops scan progress
 * but keeps edits, which only Restore undoes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LightGreen.Systems;

// The city at night: the lampposts get lights of their own and the building windows glow.
//
// The lampposts carry no light of their own, so each gets one source near the top of
// the post, sized by its height.
//
// The windows have an emissive channel that is switched off. Switching on
// _EMISSIVEENABLE_ON, setting _EmissiveEnable to 1 and raising _EmissiveColor lights them.
internal sealed class CityNight : IFeature, IMapAware
{
    readonly LightPool _pool;
    readonly EnvironmentController _environment;
    readonly MaterialTuner _materials;

    const string Emissive = "_EMISSIVEENABLE_ON";
    const string EmissiveToggle = "_EmissiveEnable";
    const string EmissiveColor = "_EmissiveColor";
    const string EmissiveTex = "_EmissiveTex";

    readonly MaterialEdits _edits = new();
    /// <summary>
    /// _glowing holds the materials chosen to glow. _checked holds every material already judged,
    /// so each one is decided only once until Restore clears it.
    /// </summary>
    readonly List<Material> _glowing = new();
    readonly HashSet<Material> _checked = new();
    readonly List<Lamp> _lamps = new();
    /// <summary>
    /// -1 can never match a real level, so the next ApplyGlow always writes.
    /// </summary>
    float _appliedLevel = -1f;

    // Materials whose names start with these may glow.
    static readonly string[] GlowPrefixes =
    {
        "M_Buildings_", "Bus ", "SmallCar", "Van", "Police Car",
    };

    // Shares a prefix above but never glows.
    static readonly string[] NoGlow = { "Bus Station" };

    static readonly Color LampColor = new Color(1f, 0.95f, 0.85f);

    /// <summary>
    /// Serves both as the emissive multiplier and as the priority of every lamp light request.
    /// </summary>
    const float Glow = 1.5f;

    /// <summary>
    /// Used twice: as the drop of each light below the top of its post, and as the factor in lamp
    /// intensity.
    /// </summary>
    const float LampGroundBrightness = 0.8f;
    const float LampSpotAngle = 117f;
    /// <summary>
    /// Half a millisecond in Stopwatch ticks; at 10,000,000 ticks a second that is 5,000 ticks.
    /// </summary>
    static readonly long LampBudget = (long)(0.5 * Stopwatch.Frequency / 1000.0);

    bool _lampWalking;
    bool _lampsReady;
    int _lampWalkCount;
    int _lampWalkFrames;
    /// <summary>
    /// _sweepFirst and _added carry state across the frames of one ObjectSweep, so its tally and
    /// the lamp walk start wait until the sweep ends.
    /// </summary>
    bool _sweepFirst;
    int _added;
    float _nextScan;
    bool _scanned;
    bool _logged;
    int _skipped;
    /// <summary>
    /// Set by the event handler, which must not throw into the tuner; Apply rethrows it once and
    /// clears it.
    /// </summary>
    Exception _sharedFailure;

    // Lamp scratch buffers, reused across scans to avoid per-hole GC allocations.
    readonly Stack<Transform> _lampStack = new Stack<Transform>(256);
    readonly List<GameObject> _sceneRoots = new List<GameObject>(64);
    readonly List<Renderer> _lampRenderers = new List<Renderer>(16);
    readonly List<Lamp> _foundLamps = new List<Lamp>();

    struct Lamp { internal Vector3 Position; internal float Intensity, Range; }

    readonly List<Material> _shared = new();
    readonly ObjectSweep<Renderer> _sweep = new();

    internal CityNight(LightPool pool, EnvironmentController environment, MaterialTuner materials = null)
    {
        _pool = pool;
        _environment = environment;
        _materials = materials;
        if (_materials != null)
        {
            _materials.OnMaterialSeen += OnSharedMaterial;
        }
    }

    public string Name => "City night";

    public void Apply()
    {
        // The stored failure is cleared before throwing, so it surfaces exactly once.
        if (_sharedFailure != null)
        {
            var failure = _sharedFailure;
            _sharedFailure = null;
            throw new InvalidOperationException("City night failed while inspecting a shared material.", failure);
        }
        if (!GameEvents.InHole)
        {
            Restore();
            return;
        }

        Update(_pool, _environment, Settings.CityNight.Value);
    }

    public void OnBiomeChanged()
    {
        Restore();
        Rescan();
    }

    public void OnHoleChanged()
    {
        // A new hole is new buildings - look again.
        Rescan();
    }

    /// <summary>
    /// Keeps _checked with its count of materials left dark, _glowing, a stored failure and the
    /// material edits, and keeps the old lamps requested until a new walk finishes. With _scanned
    /// false, the next Update scans again and restarts the lamp walk.
    /// </summary>
    internal void Rescan()
    {
        _sweep.Stop();
        StopLampWalk();
        _lampsReady = false;
        _scanned = false;
        _logged = false;
    }

    void OnSharedMaterial(Material m)
    {
        // Ignored outside the city and before the first scan, since Scan reads the known list
        // itself then.
        if (_sharedFailure != null || m == null || GameEvents.CurrentBiome != Biome.City || !_scanned)
        {
            return;
        }

        try
        {
            if (!_checked.Add(m))
            {
                return;
            }

            if (ShouldGlow(m))
            {
                _glowing.Add(m);
                // Forces ApplyGlow to write, so the new material lights even if the level hasn't
                // moved.
                _appliedLevel = -1f;
            }
        }
        catch (Exception failure)
        {
            _sharedFailure = failure;
        }
    }

    void Update(LightPool pool, EnvironmentController environment, float strength)
    {
        // For example, darkness 0.8 and strength 1 give 0.8. Outside the city the level is 0,
        // which restores everything.
        var level = GameEvents.CurrentBiome == Biome.City
            ? Mathf.Clamp01(environment.Darkness) * strength
            : 0f;

        // Below this the glow is back where the game left it.
        if (level <= 0.01f)
        {
            Restore();
            return;
        }

        // Scans when nothing has been scanned yet, when a sweep is partway through, or when 15
        // seconds have passed.
        if (!_scanned || _sweep.Running || Time.unscaledTime >= _nextScan)
        {
            Scan();
        }

        if (_lampWalking)
        {
            FindLamps();
        }

        if (!_logged && _lampsReady && !_lampWalking && !_sweep.Running)
        {
            // Not while the tuner is still sweeping: the count would promise windows it
            // hasn't reached yet.
            if (_materials == null || !_materials.Sweeping)
            {
                _logged = true;

                _glowing.RemoveAll(m => m == null);    // the tuner forgetting one must not count
                Plugin.Log.LogInfo(
                    $"City night: {_glowing.Count} materials glow ("
                    + string.Join(", ", _glowing.Take(8).Select(m => m.name))
                    + $"{(_glowing.Count > 8 ? ", …" : "")}); {_lamps.Count} lampposts lit"
                    + (_skipped > 0 ? $"; {_skipped} left dark (no glowing variant in the game's toon shader)." : ".")
                    + $" Looked through {_lampWalkCount} objects in {_lampWalkFrames} frames.");
            }
        }

        ApplyGlow(level);

        // Every lamp is requested anew each frame; a lamp of intensity 21.6 at level 0.5 asks for
        // 10.8.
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

    void Scan()
    {
        var useSharedSweep = _materials != null && _materials.HasSharedSweep;
        // Shared path: finishes within one call by reading the tuner's known materials, so there
        // is no per-frame sweep state.
        if (!_sweep.Running && useSharedSweep)
        {
            var first = !_scanned;
            _scanned = true;
            _nextScan = Time.unscaledTime + 15f;
            _edits.ForgetDestroyed();
            _glowing.RemoveAll(m => m == null);
            _checked.RemoveWhere(m => m == null);

            var added = 0;
            foreach (var m in _materials.KnownMaterials)
            {
                if (m == null || !_checked.Add(m))
                {
                    continue;
                }

                if (ShouldGlow(m))
                {
                    _glowing.Add(m);
                    added++;
                }
            }

            // New materials need the glow applied even if the level hasn't moved.
            if (added > 0)
            {
                _appliedLevel = -1f;
            }

            if (first)
            {
                StartLampWalk();
            }

            return;
        }

        // Own sweep: state is set up only when it starts, and later frames carry on from where the
        // last one stopped.
        if (!_sweep.Running)
        {
            _sweepFirst = !_scanned;
            _scanned = true;
            _nextScan = Time.unscaledTime + 15f;
            _edits.ForgetDestroyed();
            _glowing.RemoveAll(m => m == null);
            _checked.RemoveWhere(m => m == null);
            _added = 0;
            _sweep.Start(FindObjectsInactive.Exclude);
        }

        _sweep.BeginFrame();
        while (_sweep.Next(out var renderer))
        {
            renderer.GetSharedMaterials(_shared);
            foreach (var m in _shared)
            {
                if (m == null || !_checked.Add(m))
                {
                    continue;
                }

                if (ShouldGlow(m))
                {
                    _glowing.Add(m);
                    _added++;
                }
            }
        }

        _shared.Clear();
        // False means the sweep goes on next frame, so the re-apply flag and lamp walk start wait
        // until it reports finished.
        if (!_sweep.EndFrame())
        {
            return;
        }

        if (_added > 0)
        {
            _appliedLevel = -1f;
        }

        if (_sweepFirst)
        {
            StartLampWalk();
        }
    }

    // The walk is spread over several frames.
    void StartLampWalk()
    {
        // Seeds the walk with the active root objects of every loaded scene; FindLamps then visits
        // them a bit at a time.
        _foundLamps.Clear();
        _lampStack.Clear();

        var count = SceneManager.sceneCount;
        for (var i = 0; i < count; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (!scene.isLoaded) continue;

            _sceneRoots.Clear();
            scene.GetRootGameObjects(_sceneRoots);
            for (var j = 0; j < _sceneRoots.Count; j++)
            {
                var r = _sceneRoots[j];
                if (r == null || !r.activeSelf) continue;

                _lampStack.Push(r.transform);
            }
        }
        _sceneRoots.Clear();

        _lampWalkCount = 0;
        _lampWalkFrames = 0;
        _lampWalking = true;
    }

    void StopLampWalk()
    {
        _lampWalking = false;
        _lampStack.Clear();
        _foundLamps.Clear();
    }

    static bool IsLamppost(Transform t)
    {
        var n = t.name;
        return n.StartsWith("Lamppost", StringComparison.Ordinal) || n.StartsWith("Lampost", StringComparison.Ordinal);
    }

    bool ShouldGlow(Material m)
    {
        // Instance copies are judged by their stock name. For example, "Bus Station Roof" passes
        // the "Bus " prefix but is then refused by NoGlow.
        var name = m.name.Replace(" (Instance)", "");
        if (!StartsWithAny(name, GlowPrefixes) || StartsWithAny(name, NoGlow))
        {
            return false;
        }

        // Any other material has no emissive mask bound.
        if (!m.HasProperty(EmissiveTex) || m.GetTexture(EmissiveTex) == null || !m.HasProperty(EmissiveColor))
        {
            return false;
        }

        // The game already lit these.
        if (m.IsKeywordEnabled(Emissive))
        {
            return false;
        }

        if (!ToonEmissive.HasVariant(m))
        {
            // Counts only materials that passed every other test, so the log reports windows left
            // dark for want of a variant.
            _skipped++;
            return false;
        }

        return true;
    }

    void ApplyGlow(float level)
    {
        // Changes smaller than 0.01 are skipped, so a steady level writes nothing to the materials
        // each frame.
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
            if (m.HasProperty(EmissiveToggle))
            {
                _edits.SetFloat(m, EmissiveToggle, 1f);
            }

            var stock = _edits.StockColor(m, EmissiveColor);

            // Alpha is the timing's to set.
            var glow = Glow * level;
            // Scales the stock colour from _edits rather than the current one, so repeated calls
            // don't compound. Stock (1, 0.8, 0.5) at level 0.5 gives glow 0.75 and (0.75, 0.6,
            // 0.375).
            _edits.SetColor(m, EmissiveColor, new Color(stock.r * glow, stock.g * glow, stock.b * glow, stock.a));
        }
    }

    // Walks the hierarchy for at most half a millisecond a frame.
    void FindLamps()
    {
        // The deadline is checked only every 16 visited objects and never before the first, so
        // every frame makes some progress.
        var deadline = Stopwatch.GetTimestamp() + LampBudget;
        _lampWalkFrames++;
        var since = 0;

        while (_lampStack.Count > 0)
        {
            if ((since & 0xF) == 0 && since > 0 && Stopwatch.GetTimestamp() > deadline)
            {
                return;
            }

            var t = _lampStack.Pop();
            if (t == null || !t.gameObject.activeInHierarchy)
            {
                continue;
            }

            since++;
            _lampWalkCount++;
            // A lamppost's own children are never pushed, so parts below a post are not walked.
            if (IsLamppost(t))
            {
                // Posts that already carry a Light, even a disabled one, get no extra light.
                if (t.GetComponentInChildren<Light>(true) == null)
                {
                    // The post's whole extent.
                    _lampRenderers.Clear();
                    t.GetComponentsInChildren<Renderer>(false, _lampRenderers);
                    if (_lampRenderers.Count > 0)
                    {
                        var bounds = _lampRenderers[0].bounds;
                        for (var i = 1; i < _lampRenderers.Count; i++)
                        {
                            bounds.Encapsulate(_lampRenderers[i].bounds);
                        }

                        var height = bounds.size.y;
                        if (height >= 2f && height <= 30f)
                        {
                            var pos = t.position;
                            // Doubles the horizontal offset of the bounds centre from the pivot to
                            // reach toward the arm. Centre offset (0.6, 0.4) gives (1.2, 0, 0.8),
                            // length 1.44. Beyond 5 the offset is dropped and the bounds centre is
                            // used instead.
                            var raw = new Vector3(bounds.center.x - pos.x, 0f, bounds.center.z - pos.z) * 2f;
                            if (raw.magnitude > 5f)
                                raw = Vector3.zero;
                            var source = new Vector3(pos.x, bounds.max.y - LampGroundBrightness, pos.z)
                                        + raw;
                            if (raw == Vector3.zero)
                            {
                                source = new Vector3(bounds.center.x, bounds.max.y - LampGroundBrightness, bounds.center.z);
                            }

                            // Brightness and reach grow with the drop from the light to the ground.
                            var drop = Mathf.Max(2f, source.y - bounds.min.y);
                            _foundLamps.Add(new Lamp
                            {
                                Position = source,
                                Intensity = Mathf.Clamp(LampGroundBrightness * drop * drop, 5f, 200f),
                                Range = Mathf.Clamp(drop * 1.8f, 8f, 30f),
                            });
                        }
                    }

                    _lampRenderers.Clear();
                }
            }
            else
            {
                // Anything else: look through its children.
                for (var i = 0; i < t.childCount; i++)
                {
                    var child = t.GetChild(i);
                    if (child != null && child.gameObject.activeSelf)
                    {
                        _lampStack.Push(child);
                    }
                }
            }
        }

        // Found lamps replace the old list in one step, so the previous lights stay in use until a
        // walk completes.
        _lampWalking = false;
        _lampsReady = true;
        _lamps.Clear();
        _lamps.AddRange(_foundLamps);
        _foundLamps.Clear();
    }

    static bool StartsWithAny(string name, string[] prefixes)
    {
        foreach (var p in prefixes)
        {
            if (name.StartsWith(p, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    public void Restore()
    {
        _sweep.Stop();
        StopLampWalk();
        _lampsReady = false;
        _sharedFailure = null;
        // Stopping the sweep and the walk happens even when nothing was ever applied; the rest is
        // only undone when something is there to undo.
        if (_glowing.Count == 0 && !_scanned && _checked.Count == 0 && _lamps.Count == 0)
        {
            return;
        }

        _edits.Restore();
        _glowing.Clear();
        _checked.Clear();
        _lamps.Clear();
        _scanned = false;
        _skipped = 0;
        _appliedLevel = -1f;
    }
}
