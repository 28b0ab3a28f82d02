/*
 * Collects light requests from any feature and, on each Apply, maps the highest-ranked ones onto
 * 24 persistent Unity lights. Requests pile up through Request until Apply scores them by
 * priority, brightness, range and distance from the camera, sorts them, and gives slot i to the
 * i-th best. A SlotState array mirrors what was last written to each light, so only changed
 * properties are set. Slots without a request are switched off. Restore and leaving a hole turn
 * every light off. A failure stops all further requests.
 */
using System.Collections.Generic;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace LightGreen.Systems
{
    /// <summary>
    /// A small, fixed set of URP lights repositioned each frame from the requests features make.
    /// Requests are ranked and the best take the slots; at most <see cref="MaxShadows"/> of them
    /// cast shadows. The pool holds point and spot lights, sits disabled between requests, and
    /// lives on a root under <c>DontDestroyOnLoad</c>. Property guards are deliberate so a steady
    /// frame writes nothing; disabled lights are touched only on the transition.
    /// </summary>
    internal sealed class LightPool : IFeature
    {
        private const int Size = 24;
        private const int MaxShadows = 2;
        /// <summary>
        /// Caps the backlog between Applies; extra requests in the same batch are dropped, whatever
        /// their priority.
        /// </summary>
        private const int MaxRequests = 512;
        /// <summary>Shadow strength of every light in the pool.</summary>
        private const float ShadowStrength = 0.85f;

        private readonly List<LightRequest> _requests = new List<LightRequest>();
        private readonly Light[] _lights = new Light[Size];
        /// <summary>
        /// Mirror of the last values written to each light; Active false means the next use must
        /// write every property.
        /// </summary>
        private readonly SlotState[] _slots = new SlotState[Size];
        private GameObject _root;
        /// <summary>
        /// True while any slot may be lit, which lets Apply and Restore skip all work when nothing
        /// is on and nothing is asked for.
        /// </summary>
        private bool _anyOn;
        private bool _broken;

        public string Name => "Light pool";

        /// <summary>True when the render pipeline draws additional lights at all.</summary>
        internal bool CanRender
        {
            get
            {
                if (_broken) return false;
                try
                {
                    UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
                    return asset != null && asset.additionalLightsRenderingMode != LightRenderingMode.Disabled;
                }
                catch (System.Exception)
                {
                    // An unreadable pipeline counts as not rendering.
                    return false;
                }
            }
        }

        internal void Request(LightRequest request)
        {
            // Near-zero intensity or range is dropped here, so a fading light frees its slot
            // instead of taking one while invisible.
            if (_broken || !GameEvents.InHole || _requests.Count >= MaxRequests) return;
            if (request.Intensity <= 1e-3f || request.Range <= 0.01f) return;
            _requests.Add(request);
        }

        public void Apply()
        {
            if (!GameEvents.InHole)
            {
                Restore();
                return;
            }
            // Still runs with no requests when lights are on, because the slot loop is what
            // switches them off.
            if (_requests.Count == 0 && !_anyOn) return;

            try
            {
                EnsureLights();
                // With no camera the distance is measured from the world origin, which only
                // changes the ranking.
                Vector3 eye = GameManager.Camera != null ? GameManager.Camera.transform.position : Vector3.zero;

                for (int i = 0; i < _requests.Count; i++)
                {
                    LightRequest r = _requests[i];
                    // LightRequest is copied out of the list, so the ranked copy must be written
                    // back before sorting.
                    r.Rank = Score(r, eye);
                    _requests[i] = r;
                }
                // Descending by Rank, so index 0 holds the best request.
                _requests.Sort(ByRank);

                int shadows = 0;
                bool anyOn = false;
                for (int i = 0; i < Size; i++)
                {
                    Light light = _lights[i];
                    if (light == null) continue;
                    ref SlotState slot = ref _slots[i];

                    // Slots past the request count are switched off once; the guard stops a light
                    // that is already off from being written every frame.
                    if (i >= _requests.Count)
                    {
                        if (slot.Active || light.enabled)
                        {
                            light.enabled = false;
                            slot.Active = false;
                        }
                        continue;
                    }

                    LightRequest r = _requests[i];
                    LightType type = r.SpotAngle > 0f ? LightType.Spot : LightType.Point;
                    // Shadows go to the first two shadow-asking requests in rank order; lower ones
                    // are still lit, but without shadows.
                    bool castShadows = r.Shadows && shadows < MaxShadows;
                    if (castShadows) shadows++;
                    LightShadows mode = castShadows ? LightShadows.Soft : LightShadows.None;

                    // A slot coming back on has a stale mirror, so !slot.Active forces every
                    // property below to be written.
                    if (!slot.Active || slot.Position != r.Position)
                    {
                        light.transform.position = r.Position;
                        slot.Position = r.Position;
                    }

                    bool typeChanged = !slot.Active || slot.Type != type;
                    if (typeChanged)
                    {
                        light.type = type;
                        slot.Type = type;
                    }

                    if (type == LightType.Spot)
                    {
                        Quaternion rot = r.HasRotation ? r.Rotation : DownRotation;
                        if (typeChanged || slot.Rotation != rot)
                        {
                            light.transform.rotation = rot;
                            slot.Rotation = rot;
                        }

                        if (typeChanged || !Mathf.Approximately(slot.SpotAngle, r.SpotAngle))
                        {
                            light.spotAngle = r.SpotAngle;
                            // The inner cone is 60% of the outer cone, so a 40° spot has a 24°
                            // full-brightness core.
                            light.innerSpotAngle = r.SpotAngle * 0.6f;
                            slot.SpotAngle = r.SpotAngle;
                        }
                    }

                    if (!slot.Active || slot.Color != r.Color)
                    {
                        light.color = r.Color;
                        slot.Color = r.Color;
                    }
                    if (!slot.Active || !Mathf.Approximately(slot.Intensity, r.Intensity))
                    {
                        light.intensity = r.Intensity;
                        slot.Intensity = r.Intensity;
                    }
                    if (!slot.Active || !Mathf.Approximately(slot.Range, r.Range))
                    {
                        light.range = r.Range;
                        slot.Range = r.Range;
                    }
                    if (!slot.Active || slot.Shadows != mode)
                    {
                        light.shadows = mode;
                        slot.Shadows = mode;
                    }
                    if (!slot.Active || !light.enabled)
                    {
                        light.enabled = true;
                        slot.Active = true;
                    }
                    anyOn = true;
                }
                _anyOn = anyOn;
                _requests.Clear();
            }
            catch
            {
                // No more requests after a failure; the lights still get switched off.
                _broken = true;
                // Marks lights as possibly on so the next Restore walks every slot and switches
                // them off; the exception still reaches the caller.
                _anyOn = true;
                throw;
            }
        }

        // Priority dominates; within a priority, bright, wide and close lights rank higher.
        private static float Score(LightRequest r, Vector3 eye)
        {
            // Priority is multiplied by 1000, and the other term stays small. The ground strike
            // light (intensity 24, range 18) adds log(433) × 4 ≈ 24.3 at the camera and half that
            // 30 units away, so any 0.1 priority gap (100 points) outranks it.
            return r.Priority * 1000f + Mathf.Log(1f + r.Intensity * r.Range) * 4f /
                   (1f + Vector3.Distance(r.Position, eye) / 30f);
        }

        /// <summary>
        /// The default for spots without a rotation: pointing straight down, with world forward as
        /// up.
        /// </summary>
        private static readonly Quaternion DownRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);

        private static readonly System.Comparison<LightRequest> ByRank = (a, b) => b.Rank.CompareTo(a.Rank);

        private void EnsureLights()
        {
            if (_root != null) return;
            // Built lazily on the first Apply that has work. All lights start disabled as
            // pixel-lit point lights without shadows.
            _root = new GameObject("LightGreen lights");
            // Kept out of scene saves and asset unloading.
            _root.hideFlags = HideFlags.DontSave;
            Object.DontDestroyOnLoad(_root);
            for (int i = 0; i < Size; i++)
            {
                var go = new GameObject($"LightGreen light {i}");
                go.hideFlags = HideFlags.DontSave;
                go.transform.SetParent(_root.transform, false);
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.shadowStrength = ShadowStrength;
                light.renderMode = LightRenderMode.ForcePixel;
                light.enabled = false;
                _lights[i] = light;
            }
        }

        public void Restore()
        {
            _requests.Clear();
            // Skips the loop when nothing is on; _requests is still cleared so a request made
            // outside a hole can't carry over.
            if (!_anyOn) return;
            _anyOn = false;
            for (int i = 0; i < Size; i++)
            {
                if (_lights[i] != null) _lights[i].enabled = false;
                _slots[i].Active = false;
            }
        }

        internal void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            // New lights have nothing written yet, so every slot must write every property.
            System.Array.Clear(_slots, 0, Size);
        }

        /// <summary>
        /// One slot's last written state, compared against each new request so that unchanged
        /// properties are never set again.
        /// </summary>
        private struct SlotState
        {
            internal bool Active;
            internal Vector3 Position;
            internal LightType Type;
            internal Quaternion Rotation;
            internal float SpotAngle;
            internal Color Color;
            internal float Intensity;
            internal float Range;
            internal LightShadows Shadows;
        }
    }
}
