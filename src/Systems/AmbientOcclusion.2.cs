using HTraceAO.Rendering.Shared.Globals;
using HTraceAO.Rendering.URP.Infrastructure;
using LightGreen.Core;
using LightGreen.Presets;
using UnityEngine;
using UnityEngine.Rendering;

namespace LightGreen.Systems
{
    /// <summary>
    /// Ambient occlusion: dark contact shadows in crevices and under overhangs, which is what makes a darker
    /// scene look grounded rather than flat.
    ///
    /// This drives HTrace's ground-truth ambient occlusion through a global volume of its own, injected into
    /// URP's Forward+ main pass, only while in a hole and never in VR; its strength follows the setting and the
    /// biome's preset.
    /// </summary>
    internal sealed class AmbientOcclusion : IFeature
    {
        public string Name => "Ambient occlusion";

        // The volume has to outrank everything else driving Ambient Occlusion's per-parameter blend, or a
        // parameter someone else has overridden (the game's, or a mod) holds its value while the rest blend in.
        private const float Priority = 2002f;

        private const float TunedIntensity = 0.5f;
        private const float Radius = 1f;

        private static readonly int OcclusionTextureId = Shader.PropertyToID("_ScreenSpaceOcclusionTexture");

        private GameObject? _root;
        private Volume? _volume;
        private VolumeProfile? _profile;
        private HTraceAOVolume? _ao;
        private bool _hooked;
        private AOQuality? _loggedQuality;

        public void Apply()
        {
            var preset = PresetStore.ForBiome(GameEvents.CurrentBiome);
            // Negative preset values count as zero, so a preset can turn occlusion off but never
            // invert it.
            float amount = Settings.AmbientOcclusion.Value * Mathf.Max(0, preset.ambientOcclusion);

            // While off, Restore runs on every Apply. It is repeatable: the volume just stays
            // disabled and Hook returns early.
            if (!GameEvents.InHole || amount <= 0 || Vr.IsRunning)
            {
                Restore();
                return;
            }

            // Created once; the overrides below are set again on every Apply, so a changed setting
            // shows on the next one.
            EnsureVolume();
            // On, in ground-truth mode, injected into the Forward+ main pass, with normals reconstructed from depth.
            _ao!.Enable.Override(true);
            _ao.AmbientOcclusionMode.Override(AmbientOcclusionMode.GroundTruthBase);
            _ao.InjectionPoint.Override(URPInjectionPoint.HTRACE_FORWARD_PLUS_ACCUMULATE_MAIN);
            _ao.ReconstructNormals.Override(true);
            ApplyQuality(Settings.AmbientOcclusionQuality.Value);
            _ao.GTAOWorldSpaceRadius.Override(Radius);

            // The strongest denoising.
            _ao.GTAODenoising.Override(GTAODenoisingMode.Maximum);

            // Scaled by the setting and the biome's preset.
            _ao.Intensity.Override(Mathf.Clamp(TunedIntensity * amount, 0f, 4f));

            // Occlusion darkens ambient light only, never direct light.
            _ao.DirectLightingOcclusion.Override(0f);

            _volume!.enabled = true;

            // Starts null, so the first enable logs, and after that only a change of quality does.
            if (_loggedQuality != Settings.AmbientOcclusionQuality.Value)
            {
                _loggedQuality = Settings.AmbientOcclusionQuality.Value;
                Plugin.Log.LogInfo($"Ambient occlusion: on, {_loggedQuality} quality.");
            }

            Hook(true);
            GrassFreeDepth.ForOcclusion(true);
        }

        // Resolution and steps for each quality level; the slices stay at two.
        private void ApplyQuality(AOQuality quality)
        {
            switch (quality)
            {
                case AOQuality.Low:
                    _ao!.GTAOResolution.Override(GTAOResolutionMode.Quarter);
                    _ao.GTAOSliceCount.Override(2);
                    _ao.GTAOStepCount.Override(12);
                    break;
                case AOQuality.High:
                    _ao!.GTAOResolution.Override(GTAOResolutionMode.Full);
                    _ao.GTAOSliceCount.Override(2);
                    _ao.GTAOStepCount.Override(16);
                    break;
                default: // Medium.
                    _ao!.GTAOResolution.Override(GTAOResolutionMode.Half);
                    _ao.GTAOSliceCount.Override(2);
                    _ao.GTAOStepCount.Override(16);
                    break;
            }
        }

        public void Restore()
        {
            if (_volume != null)
                _volume.enabled = false;
            Hook(false);
            GrassFreeDepth.ForOcclusion(false);
        }

        /// <summary>
        /// While on, resets URP's screen-space occlusion texture to white before every camera renders, so a camera
        /// that draws no occlusion of its own is not darkened by a texture left over from another.
        /// </summary>
        private void Hook(bool on)
        {
            // Keeps the handler subscribed at most once; a double subscription would need two
            // removals.
            if (on == _hooked)
                return;
            if (on)
                RenderPipelineManager.beginCameraRendering += ClearOcclusionTexture;
            else
                RenderPipelineManager.beginCameraRendering -= ClearOcclusionTexture;
            _hooked = on;
        }

        private static void ClearOcclusionTexture(ScriptableRenderContext context, Camera camera) =>
            // White: no occlusion unless something draws it.
            Shader.SetGlobalTexture(OcclusionTextureId, Texture2D.whiteTexture);

        internal void Destroy()
        {
            // Restore first, so the camera handler is removed before the objects go.
            Restore();
            GrassFreeDepth.Destroy();
            if (_root != null)
                Object.Destroy(_root);
            if (_profile != null)
                Object.Destroy(_profile);
            // EnsureVolume checks only _root, so nulling it lets a later Apply build the volume
            // again.
            _root = null;
        }

        private void EnsureVolume()
        {
            if (_root != null)
                return;

            _root = new GameObject("LightGreen ambient occlusion")
            {
                hideFlags = HideFlags.DontSave
            };
            // Kept across scene loads, so the volume outlives hole changes.
            Object.DontDestroyOnLoad(_root);

            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _profile.hideFlags = HideFlags.DontSave;
            // No parameter starts overridden. Only those Apply overrides outrank other volumes.
            _ao = _profile.Add<HTraceAOVolume>(overrides: false);

            _volume = _root.AddComponent<Volume>();
            _volume.isGlobal = true; // Everywhere, not only inside a collider.
            _volume.priority = Priority;
            _volume.weight = 1f;
            _volume.sharedProfile = _profile;
            // Created off; Apply enables it only after every override is set.
            _volume.enabled = false;
        }
    }
}
