/*
 * Collects light requests from the effects during a frame and, on Apply, maps the highest-ranked
 * ones onto a fixed set of pooled Light components, switching the rest off. The request list is
 * cleared at the end of each Apply, so a requester must submit again every frame it wants light.
 * The lights are built on the first Apply that has work to do. They live under one root object
 * that survives scene loads until Destroy. Outside a hole, Restore drops pending requests and
 * turns every pooled light off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LightGreen.Core;

namespace LightGreen.Systems
{
    /// <summary>
    /// A fixed set of real <see cref="Light"/> components that every light effect in the mod draws from.
    /// Each additional dynamic light costs the forward pass a little per pixel, so the count stays
    /// modest, and each frame only the strongest <see cref="Size"/> requests win.
    /// </summary>
    internal sealed class LightPool : IFeature
    {
        private const int Size = 24;
        private const int MaxShadows = 2;
        private const float ShadowStrength = 0.85f;

        private readonly List<LightRequest> _requests = new List<LightRequest>();
        private readonly Light[] _lights = new Light[Size];
        private GameObject _root;
        /// <summary>
        /// True when the last Apply enabled at least one light. It lets Apply and Restore skip all
        /// work when nothing is queued and everything is already off.
        /// </summary>
        private bool _anyOn;

        public string Name => "Light pool";

        internal void Request(LightRequest request)
        {
            // Requests too dim or too short-ranged to show are dropped here, so they never take a
            // pooled light.
            if (request.Intensity > 0.001f && request.Range > 0.01f) _requests.Add(request);
        }

        public void Apply()
        {
            if (!GameEvents.InHole) { Restore(); return; }
            // With nothing queued and all lights already off there is nothing to do. This also
            // avoids building the lights before any effect needs one.
            if (_requests.Count == 0 && !_anyOn) return;

            EnsureLights();
            Camera cam = GameManager.Camera;
            // With no camera, distances are measured from the world origin.
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;

            // Each request is ranked against the eye position and stored back. The list is then
            // sorted highest rank first, so entry i of the sorted list drives pooled light i.
            for (int i = 0; i < _requests.Count; i++)
            {
                LightRequest r = _requests[i];
                r.Rank = Score(r, eye);
                _requests[i] = r;
            }
            _requests.Sort(ByRank);

            int shadowsUsed = 0;
            _anyOn = false;
            for (int i = 0; i < _lights.Length; i++)
            {
                Light light = _lights[i];
                if (light == null) continue;

                // Pool slots beyond the number of requests are switched off. Requests beyond the
                // pool's 24 slots are not shown this frame.
                if (i >= _requests.Count)
                {
                    if (light.enabled) light.enabled = false;
                    continue;
                }

                LightRequest r = _requests[i];
                light.transform.position = r.Position;

                // A positive spot angle gives a spotlight aimed straight down, and zero or less
                // gives a point light. The inner cone is 60% of the outer, so 50° gives 30°.
                LightType wanted = r.SpotAngle > 0f ? LightType.Spot : LightType.Point;
                if (light.type != wanted) light.type = wanted;
                if (wanted == LightType.Spot)
                {
                    light.spotAngle = r.SpotAngle;
                    light.innerSpotAngle = r.SpotAngle * 0.6f;
                    light.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
                }

                light.color = r.Color;
                light.intensity = r.Intensity;
                light.range = r.Range;

                // Soft shadows go to the first two shadow-requesting entries in rank order. Later
                // ones render unshadowed even if they asked.
                bool wantShadows = r.Shadows && shadowsUsed < MaxShadows;
                if (wantShadows) shadowsUsed++;
                LightShadows wantShadowType = wantShadows ? LightShadows.Soft : LightShadows.None;
                if (light.shadows != wantShadowType) light.shadows = wantShadowType;

                if (!light.enabled) light.enabled = true;
                _anyOn = true;
            }
            _requests.Clear();
        }

        /// <summary>
        /// For example, priority 3.5, intensity 24 and range 18 at 30 units from the eye gives 3500
        /// + 432 / 2 = 3716. At 30 units the second term is halved.
        /// </summary>
        private static float Score(LightRequest r, Vector3 eye)
        {
            // Priority dominates: a higher priority wins regardless of distance.
            return r.Priority * 1000f + r.Intensity * r.Range / (1f + Vector3.Distance(r.Position, eye) / 30f);
        }

        /// <summary>
        /// Sorts by rank in descending order. List.Sort is unstable, so requests with equal rank
        /// may swap slots between frames.
        /// </summary>
        private static readonly Comparison<LightRequest> ByRank = (a, b) => b.Rank.CompareTo(a.Rank);

        private void EnsureLights()
        {
            // The pool is built only once. After Destroy clears _root, the whole set is built
            // again.
            if (_root != null) return;
            _root = new GameObject("LightGreen lights");
            _root.hideFlags = HideFlags.DontSave;
            UnityEngine.Object.DontDestroyOnLoad(_root);

            for (int i = 0; i < _lights.Length; i++)
            {
                var go = new GameObject("LightGreen light " + i);
                go.hideFlags = HideFlags.DontSave;
                go.transform.SetParent(_root.transform, false);
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.shadowStrength = ShadowStrength;
                // ForcePixel keeps every pooled light per-pixel instead of letting Unity render it
                // as a vertex light.
                light.renderMode = LightRenderMode.ForcePixel;
                // Lights start off, and Apply enables only the slots it fills.
                light.enabled = false;
                _lights[i] = light;
            }
        }

        public void Restore()
        {
            // Pending requests are dropped even when all lights are already off.
            _requests.Clear();
            if (!_anyOn) return;
            _anyOn = false;
            foreach (Light light in _lights)
                if (light != null) light.enabled = false;
        }

        internal void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }
    }
}
