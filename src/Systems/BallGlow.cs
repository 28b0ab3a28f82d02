/*
 * Makes golf balls glow at night by writing an emissive colour and texture into each ball
 * renderer's property block, scaled by the setting, the darkness and whether the ball belongs to
 * the local player. Balls come from a static list fed by a postfix on GolfBall's Awake and seeded
 * once from a scene search. When that hook is not in use, a search run at most once a second takes
 * its place. Each Apply glows every renderer of each eligible ball, then unglows any renderer
 * glowed earlier but not reached this time. Material keyword and float changes go through
 * MaterialEdits, so Restore can undo them together with the property blocks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems;

internal sealed class BallGlow : IFeature, IMapAware
{
    static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    static readonly int EmissiveTexId = Shader.PropertyToID("_EmissiveTex");
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int MainTexId = Shader.PropertyToID("_MainTex");

    /// <summary>
    /// Records every keyword and float this class changes on a shared material, so Restore can put
    /// each one back.
    /// </summary>
    readonly MaterialEdits _edits = new();
    readonly MaterialPropertyBlock _block = new();
    /// <summary>
    /// Maps each renderer that is glowing now to what Unglow needs to undo it; _thisFrame and _done
    /// are scratch collections reused by every Apply call.
    /// </summary>
    readonly Dictionary<Renderer, GlowState> _glowing = new();
    readonly HashSet<Renderer> _thisFrame = new();
    readonly List<Renderer> _done = new();

    // Toons already caught with the glow off and no way to turn it on - say so once,
    // not every second.
    readonly HashSet<Material> _cantGlow = new();

    // The local player's ball glows brightest; the other balls on the course glow too,
    // which is what makes a ball easy to spot.
    internal const float OwnGlow = 0.75f;
    /// <summary>
    /// Worked level: with the setting at 1 and darkness 0.8, the player's own ball gets 0.75 × 1 ×
    /// 0.8 = 0.6 and any other ball gets 0.5 × 0.8 = 0.4.
    /// </summary>
    internal const float OtherGlow = 0.5f;

    readonly EnvironmentController _environment;

    // Our list of balls. Filled when GolfBall wakes - that is how the game makes one,
    // whenever a ball appears.
    // The poll below is only there if that hook ever stops firing.
    static readonly List<GolfBall> Made = new();
    /// <summary>
    /// MadeSet holds the same balls as Made, so Remember can skip duplicates quickly, while the
    /// list keeps indexed access for Apply's loop.
    /// </summary>
    static readonly HashSet<GolfBall> MadeSet = new();
    /// <summary>
    /// Uses Unity's overloaded equality, so it also matches balls whose native object has been
    /// destroyed but whose reference is still held.
    /// </summary>
    static readonly Predicate<GolfBall> Destroyed = b => b == null;

    // The game built a ball: remember it for ours to glow.
    [HarmonyPatch(typeof(GolfBall), "Awake")]
    internal static class AwakePatch
    {
        internal static readonly PatchGuard Guard = new("Ball list hook");
        /// <summary>
        /// Once the guard reports broken, the postfix returns at once; any exception goes to the
        /// guard instead of escaping into the game's Awake.
        /// </summary>
        static void Postfix(GolfBall __instance)
        {
            if (Guard.Broken)
            {
                return;
            }

            try
            {
                Remember(__instance);
            }
            catch (Exception e)
            {
                Guard.Fail(e);
            }
        }
    }

    /// <summary>
    /// Set outside this class; while it is false, or the guard has broken, Balls polls the scene
    /// instead of using the list.
    /// </summary>
    internal static bool Hooked;
    /// <summary>
    /// Static like the list, so the seeding search runs once per process rather than once per
    /// BallGlow.
    /// </summary>
    static bool _seeded;

    static void Remember(GolfBall ball)
    {
        if (ball != null && MadeSet.Add(ball))
        {
            Made.Add(ball);
        }
    }

    static bool Listing => Hooked && !AwakePatch.Guard.Broken;

    float _nextScan;
    GolfBall[] _balls = Array.Empty<GolfBall>();

    // For the local player, but also for the other balls on the course.
    IReadOnlyList<GolfBall> Balls()
    {
        // Fallback path: the scene search runs at most once per second of unscaled time, and
        // between searches the cached array is returned, which may hold destroyed balls that
        // Apply's null check skips.
        if (!Listing)
        {
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 1f;
                _balls = UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None);
            }

            return _balls;
        }

        if (!_seeded)
        {
            _seeded = true;

            // Whatever already exists when this starts is missed otherwise.
            foreach (var ball in UnityEngine.Object.FindObjectsByType<GolfBall>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Remember(ball);
            }
        }

        // Destroyed balls are pruned once a second; the set is only pruned when the list lost
        // something, since both hold the same balls.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 1f;
            if (Made.RemoveAll(Destroyed) > 0)
            {
                MadeSet.RemoveWhere(Destroyed);
            }
        }

        return Made;
    }

    internal BallGlow(EnvironmentController environment) => _environment = environment;

    public string Name => "Ball glow";

    public void Apply()
    {
        var want = Settings.BallGlow.Value;
        var darkness = _environment.Darkness;

        // Outside a hole, with the setting at zero or below, or with darkness at 0.01 or less,
        // everything glowed is put back and nothing else runs.
        if (!GameEvents.InHole || want <= 0f || darkness <= 0.01f)
        {
            Restore();
            return;
        }

        var balls = Balls();
        var ownOnly = Settings.BallGlowOwnOnly.Value;
        _thisFrame.Clear();

        for (var b = 0; b < balls.Count; b++)
        {
            var ball = balls[b];
            if (ball == null || !ball.isActiveAndEnabled || ball.IsHidden)
            {
                continue;
            }

            var isLocal = ball.Owner != null && ball.Owner.isLocalPlayer;
            if (ownOnly && !isLocal)
            {
                continue;
            }

            var level = (isLocal ? OwnGlow : OtherGlow) * want * darkness;

            // The list overload refills _ballRenderers on each call; false leaves out inactive
            // renderers.
            ball.GetComponentsInChildren(false, _ballRenderers);
            foreach (var r in _ballRenderers)
            {
                if (Glow(r, level))
                {
                    _thisFrame.Add(r);
                }
            }
        }

        // A renderer glowed earlier but not reached now, whether its ball is gone, hidden,
        // disabled or excluded by the own-only setting, is unglowed. Keys are first copied into
        // _done because Unglow removes entries from _glowing.
        _ballRenderers.Clear();
        _done.Clear();
        foreach (var r in _glowing.Keys)
        {
            if (!_thisFrame.Contains(r))
            {
                _done.Add(r);
            }
        }

        foreach (var r in _done)
        {
            Unglow(r);
        }
    }

    readonly List<Renderer> _ballRenderers = new();

    /// <summary>
    /// Returns true when the renderer glows at level after the call. False leaves it untouched, and
    /// if it glowed before, Apply then unglows it.
    /// </summary>
    bool Glow(Renderer r, float level)
    {
        if (r == null || r is not MeshRenderer)
        {
            return false;
        }

        var material = r.sharedMaterial;
        if (material == null)
        {
            return false;
        }

        // Already glowing at this level: nothing to change.
        var had = _glowing.TryGetValue(r, out var state);
        // Fast path: the same material with its keyword still on needs no shader checks. A level
        // change of 0.001 or more falls through and rewrites the block.
        if (had && state.Material == material && material.IsKeywordEnabled("_EMISSIVEENABLE_ON"))
        {
            if (Mathf.Abs(state.Level - level) < 0.001f)
            {
                return true;
            }
        }
        else
        {
            // First glow, a swapped material, or a keyword turned off: the material must be a toon
            // material not already judged unable to glow.
            if (!ToonEmissive.IsToon(material) || _cantGlow.Contains(material))
            {
                return false;
            }

            if (!material.IsKeywordEnabled("_EMISSIVEENABLE_ON"))
            {
                var stock = material.HasProperty(EmissiveColorId) ? material.GetColor(EmissiveColorId) : Color.black;

                // Without its variant, switching the glow on changes how the skin is drawn.
                if (!ToonEmissive.HasVariant(material) || stock.maxColorComponent > 0.001f)
                {
                    _cantGlow.Add(material);
                    Plugin.LogChange("hole:ballglow:" + material.name, "Ball glow: " + material.name + " doesn't glow (it can't be switched to glow without changing how it's drawn).");
                    return false;
                }

                _edits.SetKeyword(material, "_EMISSIVEENABLE_ON", true);
                if (material.HasProperty("_EmissiveEnable"))
                {
                    _edits.SetFloat(material, "_EmissiveEnable", 1f);
                }
            }
            else if (!_edits.IsTracked(material))
            {
                // something else left it on - our restore would switch away a glow that isn't ours
                var stock = material.HasProperty(EmissiveColorId) ? material.GetColor(EmissiveColorId) : Color.black;
                // A non-black stock colour means the material already glows by something other
                // than this class, so it is left alone; a black one is glowed without touching its
                // keyword.
                if (stock.maxColorComponent > 0.001f)
                {
                    _cantGlow.Add(material);
                    return false;
                }
            }
        }

        // Tint for the glow. For example, a base colour of (1, 0.5, 0.2) at level 0.6 gives an
        // emissive colour of (0.6, 0.3, 0.12, 1).
        var c = material.HasProperty(BaseColorId) ? material.GetColor(BaseColorId)
            : material.HasProperty(ColorId) ? material.GetColor(ColorId)
            : Color.white;
        var tex = material.HasProperty(MainTexId) ? material.GetTexture(MainTexId) : null;

        // Whether the renderer had a block of its own is only read at first glow. Later calls keep
        // that answer, since by then the renderer always carries this class's block.
        var hadBlock = had ? state.HadBlock : r.HasPropertyBlock();
        // Reads the renderer's current block first, so values set by others are kept next to the
        // emissive ones.
        r.GetPropertyBlock(_block);
        _block.SetColor(EmissiveColorId, new Color(c.r * level, c.g * level, c.b * level, 1f));

        // The shader multiplies its emission by this too - where a skin has none, fall
        // back to white.
        _block.SetTexture(EmissiveTexId, tex != null ? tex : Texture2D.whiteTexture);
        r.SetPropertyBlock(_block);

        // Replaces the whole entry, so Level and Material always describe what was written last.
        _glowing[r] = new GlowState { HadBlock = hadBlock, Material = material, Level = level };
        return true;
    }

    void Unglow(Renderer r)
    {
        // The entry is removed before the null check, so a destroyed renderer is simply forgotten.
        if (!_glowing.TryGetValue(r, out var state))
        {
            return;
        }

        _glowing.Remove(r);
        if (r == null)
        {
            return;
        }

        r.GetPropertyBlock(_block);
        // With no block of its own before, the whole block is cleared, but only while both
        // emissive entries are still in it.
        if (!state.HadBlock)
        {
            if (_block.HasColor(EmissiveColorId) && _block.HasTexture(EmissiveTexId))
            {
                r.SetPropertyBlock(null);
            }

            return;
        }

        // With a block of its own, the two entries are overwritten with the material's emissive
        // colour and texture (black or white where missing), so the other entries survive.
        var m = r.sharedMaterial;
        _block.SetColor(EmissiveColorId, m != null && m.HasProperty(EmissiveColorId) ? m.GetColor(EmissiveColorId) : Color.black);
        var tex = m != null && m.HasProperty(EmissiveTexId) ? m.GetTexture(EmissiveTexId) : null;
        _block.SetTexture(EmissiveTexId, tex != null ? tex : Texture2D.whiteTexture);
        r.SetPropertyBlock(_block);
    }

    public void OnBiomeChanged()
    {
        Restore();
        if (Made.RemoveAll(Destroyed) > 0)
        {
            MadeSet.RemoveWhere(Destroyed);
        }
    }

    public void OnHoleChanged()
    {
        if (Made.RemoveAll(Destroyed) > 0)
        {
            MadeSet.RemoveWhere(Destroyed);
        }
    }

    /// <summary>
    /// Unglows every renderer, undoes the material edits, and empties every cache, _cantGlow
    /// included, so materials are judged afresh. The zeroed _nextScan makes the next fallback
    /// search run at once.
    /// </summary>
    public void Restore()
    {
        if (_glowing.Count > 0)
        {
            _done.Clear();
            _done.AddRange(_glowing.Keys);
            foreach (var r in _done)
            {
                Unglow(r);
            }
        }

        _edits.Restore();
        _glowing.Clear();
        _thisFrame.Clear();
        _done.Clear();
        _cantGlow.Clear();
        _ballRenderers.Clear();
        _balls = Array.Empty<GolfBall>();
        _nextScan = 0f;
    }


    /// <summary>
    /// What Unglow needs per renderer: whether it had a block before, plus the material and level
    /// last used, which the fast path in Glow compares against.
    /// </summary>
    struct GlowState
    {
        internal bool HadBlock;
        internal Material Material;
        internal float Level;
    }
}
