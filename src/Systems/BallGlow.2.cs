using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LightGreen.Core;
using Mirror;
using UnityEngine;
using Time = UnityEngine.Time;

namespace LightGreen.Systems
{
    /// <summary>
    /// A fixed glow on each ball: a floor under the light level rather than a light of its own, so a ball stays
    /// visible in the dark. Own ball or every ball, by setting.
    ///
    /// Only toon materials are touched. One whose emissive variant is off is switched on only if it has that
    /// variant and draws no emission of its own; otherwise switching it would change how it is drawn, not
    /// whether it glows. The glow itself goes through each renderer's property block: the ball's own color and
    /// texture, or white when there is no texture, scaled by the level.
    /// </summary>
    internal sealed class BallGlow : IFeature, IMapAware
    {
        public string Name => "Ball glow";

        private const float OwnGlow = 0.75f;
        private const float OtherGlow = 0.5f;

        private readonly EnvironmentController _environment;

        /// <summary>The keyword and property changes made to shared materials, undone on restore.</summary>
        private readonly MaterialEdits _edits = new();

        private readonly MaterialPropertyBlock _block = new();

        /// <summary>Per renderer: whether it had its own property block at all, so restoring puts back what was there rather than leaving a block of its own behind.</summary>
        private readonly Dictionary<Renderer, bool> _glowing = new();

        private readonly HashSet<Renderer> _thisFrame = new();
        private readonly List<Renderer> _done = new();

        /// <summary>Materials this looked at and found it could not switch to glow without changing how they are drawn. Cleared on restore.</summary>
        private readonly HashSet<Material> _cantGlow = new();

        internal BallGlow(EnvironmentController environment) => _environment = environment;

        /// <summary>Set once the ball list hook is in place; until then the balls are found by scanning the scene.</summary>
        internal static bool Hooked;
        /// <summary>
        /// Static like the ball list and never reset by Restore, so the seeding scan happens once
        /// per process.
        /// </summary>
        private static bool _seeded;
        private float _nextScan;

        /// <summary>True while the Awake hook is the list and it has not proven broken.</summary>
        private static bool Listing => Hooked && !AwakePatch.Guard.Broken;

        // Every ball that woke up, recorded in the patch below, including the ones the game keeps hidden or
        // inactive, which a scan of the scene would not find.
        private static readonly List<GolfBall> Made = new();
        private static readonly HashSet<GolfBall> MadeSet = new();
        /// <summary>
        /// Unity's null comparison is also true for destroyed objects.
        /// </summary>
        private static readonly System.Predicate<GolfBall> Destroyed = ball => ball == null;

        private static void Remember(GolfBall ball)
        {
            // The set stops duplicates, since the seeding scan and the Awake hook can both report
            // the same ball.
            if (ball != null && MadeSet.Add(ball))
                Made.Add(ball);
        }

        /// <summary>
        /// The balls to glow: the recorded ones, seeded once by a scan that includes inactive balls, with the
        /// destroyed ones dropped once a second. While the hook is not working, a scan of the active balls once a
        /// second instead.
        /// </summary>
        private IReadOnlyList<GolfBall> Balls()
        {
            if (!Listing)
            {
                // The patch could not hook, so the list would never grow: look instead -- once a second.
                if (Time.unscaledTime >= _nextScan)
                {
                    _nextScan = Time.unscaledTime + 1f;
                    // Finds only active balls. Between scans the cached array may hold destroyed
                    // balls, which Apply skips by its null check.
                    _balls = Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None);
                }

                return _balls;
            }

            if (!_seeded)
            {
                _seeded = true;
                foreach (var ball in Object.FindObjectsByType<GolfBall>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    Remember(ball);
            }

            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 1f;
                // Both collections hold the same balls, so the set needs pruning only when the
                // list dropped something.
                if (Made.RemoveAll(Destroyed) > 0)
                    MadeSet.RemoveWhere(Destroyed);
            }

            return Made;
        }

        public void Apply()
        {
            float level = Settings.BallGlow.Value;
            float darkness = _environment.Darkness;
            if (!GameEvents.InHole || level <= 0 || darkness <= 0.01f)
            {
                Restore();
                return;
            }

            var balls = Balls();
            bool ownOnly = Settings.BallGlowOwnOnly.Value;
            _thisFrame.Clear();

            for (int i = 0; i < balls.Count; i++)
            {
                var ball = balls[i];
                if (ball == null || !ball.isActiveAndEnabled || ball.IsHidden)
                    continue;
                // A ball with no owner counts as someone else's.
                bool own = ball.Owner != null && ball.Owner.isLocalPlayer;
                if (ownOnly && !own)
                    continue;

                // The floor this puts under the light: brighter on the own ball than on the others, scaled by the
                // setting and by how dark the scene is, so a lit scene gets next to none.
                float floor = (own ? OwnGlow : OtherGlow) * level * darkness;
                // One reused list for all balls, so no list is allocated per ball.
                ball.GetComponentsInChildren(false, _ballRenderers);
                foreach (var renderer in _ballRenderers)
                    if (Glow(renderer, floor))
                        _thisFrame.Add(renderer);
            }

            // Cleared so no renderer references are held between frames.
            _ballRenderers.Clear();

            // Anything that glowed last frame but not now -- its owner went, or the mesh moved off the ball.
            _done.Clear();
            foreach (var renderer in _glowing.Keys)
                if (!_thisFrame.Contains(renderer))
                    _done.Add(renderer);
            foreach (var renderer in _done)
                Unglow(renderer);
        }

        private bool Glow(Renderer r, float level)
        {
            if (r == null || r is not MeshRenderer)
                return false;
            var mat = r.sharedMaterial; // Never the instance: that would copy the material (and its keywords) onto the mesh for every ball.
            // A rejected material is skipped without a second check or log line.
            if (!ToonEmissive.IsToon(mat) || _cantGlow.Contains(mat))
                return false;

            // Switch the emissive variant on only where the material has one and draws no emission of its own:
            // anywhere else, switching it would change how it is drawn, not whether it glows.
            if (!mat.IsKeywordEnabled("_EMISSIVEENABLE_ON"))
            {
                var stock = mat.HasProperty(EmissiveColorProp) ? _edits.StockColor(mat, "_EmissiveColor") : Color.black;
                if (!ToonEmissive.HasVariant(mat) || stock.maxColorComponent > 0.001f)
                {
                    _cantGlow.Add(mat);
                    Plugin.LogChange($"hole:ballglow:{mat.name}",
                        $"Ball glow: {mat.name} doesn't glow (it can't be switched to glow without changing how it's drawn).");
                    return false;
                }

                // These edit the shared material, so every renderer using it changes. _edits
                // records them so Restore can undo them.
                _edits.SetKeyword(mat, "_EMISSIVEENABLE_ON", true);
                if (mat.HasProperty("_EmissiveEnable"))
                    _edits.SetFloat(mat, "_EmissiveEnable", 1f);
            }

            var color = mat.HasProperty(BaseColorProp) ? mat.GetColor(BaseColorProp)
                : mat.HasProperty(ColorProp) ? mat.GetColor(ColorProp)
                : Color.white;
            var tex = mat.HasProperty(MainTexProp) ? mat.GetTexture(MainTexProp) : null;

            // Recorded only on first sight. Later frames would see this class's own block and
            // record the wrong answer.
            if (!_glowing.ContainsKey(r))
                _glowing[r] = r.HasPropertyBlock();
            // Read first so any other properties already in the renderer's block are kept.
            r.GetPropertyBlock(_block);
            // For example, a base color of (1, 0.5, 0.5) at level 0.375 gives (0.375, 0.1875,
            // 0.1875).
            _block.SetColor(EmissiveColorProp, new Color(color.r * level, color.g * level, color.b * level, 1f));
            _block.SetTexture(EmissiveTexProp, tex != null ? tex : Texture2D.whiteTexture);
            r.SetPropertyBlock(_block);
            return true;
        }

        private void Unglow(Renderer r)
        {
            if (!_glowing.TryGetValue(r, out var hadBlock))
                return;
            // Removed before the null check, so destroyed renderers don't stay in the dictionary.
            _glowing.Remove(r);
            if (r == null)
                return;
            r.GetPropertyBlock(_block);
            if (!hadBlock)
            {
                // It had no block before: drop the one this added, if it still holds both properties this wrote.
                if (_block.HasColor(EmissiveColorProp) && _block.HasTexture(EmissiveTexProp))
                    r.SetPropertyBlock(null);
                return;
            }

            // The renderer had a block of its own, so only the two emissive properties go back to
            // the material's values. Its other properties stay.
            var mat = r.sharedMaterial;
            _block.SetColor(EmissiveColorProp, mat != null && mat.HasProperty(EmissiveColorProp) ? mat.GetColor(EmissiveColorProp) : Color.black);
            var tex = mat != null && mat.HasProperty(EmissiveTexProp) ? mat.GetTexture(EmissiveTexProp) : null;
            _block.SetTexture(EmissiveTexProp, tex != null ? tex : Texture2D.whiteTexture);
            r.SetPropertyBlock(_block);
        }

        public void OnBiomeChanged()
        {
            Restore();
            // A biome change is where destroyed balls are also pruned outside the once-a-second
            // check.
            if (Made.RemoveAll(Destroyed) > 0)
                MadeSet.RemoveWhere(Destroyed);
        }

        public void OnHoleChanged()
        {
            // Nothing to do: Apply follows the balls and the light level every frame.
        }

        public void Restore()
        {
            if (_glowing.Count > 0)
            {
                _done.Clear();
                // Copied because Unglow removes each key from _glowing.
                _done.AddRange(_glowing.Keys);
                foreach (var renderer in _done)
                    Unglow(renderer);
            }

            // Material edits are undone after every renderer's block is back.
            _edits.Restore();
            _glowing.Clear();
            _cantGlow.Clear();
            _thisFrame.Clear();
            _done.Clear();
            _ballRenderers.Clear();
            _balls = System.Array.Empty<GolfBall>();
            // Zero makes the next fallback Apply scan at once rather than wait up to a second.
            _nextScan = 0;
        }

        private static readonly int EmissiveColorProp = Shader.PropertyToID("_EmissiveColor");
        private static readonly int EmissiveTexProp = Shader.PropertyToID("_EmissiveTex");
        private static readonly int BaseColorProp = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorProp = Shader.PropertyToID("_Color");
        private static readonly int MainTexProp = Shader.PropertyToID("_MainTex");
        private GolfBall[] _balls = System.Array.Empty<GolfBall>();
        private readonly List<Renderer> _ballRenderers = new();

        /// <summary>
        /// Records every ball as it wakes up, so the glow also sees the balls a scan of the scene would miss: the
        /// ones the game keeps hidden or inactive.
        /// </summary>
        [HarmonyPatch(typeof(GolfBall), "Awake")]
        internal static class AwakePatch
        {
            /// <summary>
            /// After one failure, Broken stops the postfix and turns Listing false, so Balls falls
            /// back to scanning.
            /// </summary>
            internal static readonly PatchGuard Guard = new("Ball list hook");

            private static void Postfix(GolfBall __instance)
            {
                if (Guard.Broken)
                    return;
                try
                {
                    Remember(__instance);
                }
                catch (System.Exception e)
                {
                    Guard.Fail(e);
                }
            }
        }
    }
}
