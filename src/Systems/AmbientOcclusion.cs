/*
 * Turns on the game's HTrace AO through a hidden global volume that is built once and then kept.
 * Apply multiplies the player's setting by the biome preset's strength and checks for a hole and
 * for VR. If occlusion should show, it overrides every AO parameter afresh; otherwise it hands
 * over to Restore, which only disables the volume. Both tell GrassFreeDepth whether to keep grass
 * out and add or remove a per-camera hook. Destroy calls Restore first and then frees the
 * GameObject, profile and components.
 */
using HarmonyLib;
using LightGreen.Core;
using LightGreen.Presets;
using UnityEngine;
using UnityEngine.Rendering;

namespace LightGreen.Systems;

/// <summary>
/// Ambient occlusion from the game's own HTrace AO, through a global volume of the mod's own. On in a hole while
/// Effects.AmbientOcclusion and the biome's strength are above 0, off while a VR headset is running. Its detail
/// follows Quality.AmbientOcclusionQuality; the grass blades are left out of it unless there is no grass on screen.
/// </summary>
internal sealed class AmbientOcclusion : IFeature
{
    /// <summary>The volume's priority.</summary>
    private const float Priority = 2002f;

    /// <summary>The mod's own look at its default strength (1).</summary>
    private const float TunedIntensity = 0.5f;

    private const float Radius = 1f;    // world-space radius, metres

    /// <summary>
    /// Apply checks it for null before reading Hidden; when it is null, only the game's own grass
    /// setting decides.
    /// </summary>
    private readonly GrassToggle _grass;    // may be null

    private GameObject? _root;
    private Volume? _volume;
    private VolumeProfile? _profile;
    private HTraceAO.Rendering.URP.Infrastructure.HTraceAOVolume? _ao;

    /// <summary>
    /// Tracks whether ClearOcclusionTexture is subscribed, so repeated Apply calls never add it
    /// twice.
    /// </summary>
    private bool _hooked;
    /// <summary>
    /// Starts null, so the first enable always logs; later it logs again only when the quality
    /// setting changes, not each time the volume is re-enabled.
    /// </summary>
    private AOQuality? _loggedQuality;

    internal AmbientOcclusion(GrassToggle grass)
    {
        _grass = grass;
    }

    public string Name => "Ambient occlusion";

    public void Apply()
    {
        BiomePreset biome = PresetStore.ForBiome(GameEvents.CurrentBiome);
        // A negative biome value is clamped to 0 and so turns occlusion off. Example: setting 1
        // and biome 0.8 give 0.8, hence intensity 0.4; setting 4 and biome 2 give 8, whose
        // intensity 4.0 is capped at 4 further down.
        float strength = Settings.AmbientOcclusion.Value * Mathf.Max(0f, biome.ambientOcclusion);
        if (!GameEvents.InHole || strength <= 0f || Vr.IsRunning)
        {
            Restore();
            return;
        }

        // _ao is assigned the first time through EnsureVolume, which is why the lines below
        // dereference it with !.
        EnsureVolume();
        // Every parameter is overridden on each Apply, so changes to the settings take effect on
        // the next call without rebuilding the volume.
        _ao!.Enable.Override(true);
        _ao.AmbientOcclusionMode.Override(HTraceAO.Rendering.Shared.Globals.AmbientOcclusionMode.GroundTruth);
        _ao.InjectionPoint.Override(HTraceAO.Rendering.Shared.Globals.URPInjectionPoint.BeforeRenderingTransparents);
        _ao.ReconstructNormals.Override(true);
        ApplyQuality(Settings.AmbientOcclusionQuality.Value);
        _ao.GTAOWorldSpaceRadius.Override(Radius);

        _ao.GTAODenoising.Override(HTraceAO.Rendering.Shared.Globals.GTAODenoisingMode.MaximumQuality);

        // Only indirect light is occluded; direct light is left alone.
        _ao.Intensity.Override(Mathf.Clamp(TunedIntensity * strength, 0f, 4f));
        _ao.DirectLightingOcclusion.Override(0f);

        // Enabled only after every parameter is set, so no frame renders a half-configured volume.
        _volume!.enabled = true;
        if (Settings.AmbientOcclusionQuality.Value != _loggedQuality)
        {
            _loggedQuality = Settings.AmbientOcclusionQuality.Value;
            Plugin.Log.LogInfo("Ambient occlusion: on, " + _loggedQuality + " quality.");
        }

        // See ClearOcclusionTexture.
        Hook(true);

        // Grass counts as hidden if the mod's toggle hides it or the game's own Grass quality is
        // Off; either one means there is no grass to leave out of the occlusion.
        bool grassHidden = (_grass != null && _grass.Hidden) || VanillaGrassOff();
        GrassFreeDepth.ForOcclusion(!grassHidden);  // before the first frame that renders it
        if (grassHidden) GrassFreeDepth.ReleaseDepths();  // no grass to leave out: free its depth
    }

    /// <summary>How much work the screen space trace does: the resolution it runs at, down to a quarter.</summary>
    /// <remarks>
    /// The slice count stays at 2 at each setting; Low also takes fewer steps (12 instead of 16).
    /// </remarks>
    private void ApplyQuality(AOQuality quality)
    {
        // Only the resolution and step count differ between levels; any value other than Low or
        // High falls to the Medium settings.
        switch (quality)
        {
            case AOQuality.Low:
                _ao!.GTAOResolution.Override(HTraceAO.Rendering.Shared.Globals.GTAOResolutionMode.QuarterResolution);
                _ao.GTAOSliceCount.Override(2);
                _ao.GTAOStepCount.Override(12);
                return;
            case AOQuality.High:
                _ao!.GTAOResolution.Override(HTraceAO.Rendering.Shared.Globals.GTAOResolutionMode.FullResolution);
                _ao.GTAOSliceCount.Override(2);
                _ao.GTAOStepCount.Override(16);
                return;
            default:  // Medium
                _ao!.GTAOResolution.Override(HTraceAO.Rendering.Shared.Globals.GTAOResolutionMode.HalfResolution);
                _ao.GTAOSliceCount.Override(2);
                _ao.GTAOStepCount.Override(16);
                return;
        }
    }

    public void Restore()
    {
        // The volume is only disabled, not destroyed, so turning occlusion back on reuses it.
        if (_volume != null) _volume.enabled = false;

        Hook(false);
        GrassFreeDepth.ForOcclusion(false);

        // Outside a hole, with the setting at 0 or in VR, the grass-free depth is freed as well.
        if (!GameEvents.InHole || Settings.AmbientOcclusion.Value <= 0f || Vr.IsRunning) GrassFreeDepth.ReleaseDepths();
    }

    /// <summary>The global screen-space occlusion texture the renderer reads.</summary>
    private static readonly int OcclusionTextureId = Shader.PropertyToID("_ScreenSpaceOcclusionTexture");

    /// <summary>
    /// Before each camera renders, sets the global screen-space occlusion texture to plain white (no occlusion).
    /// </summary>
    private static void ClearOcclusionTexture(ScriptableRenderContext context, Camera camera)
    {
        // White means no darkening for anything that samples this global before something else
        // writes it during that camera's rendering.
        Shader.SetGlobalTexture(OcclusionTextureId, Texture2D.whiteTexture);
    }

    private void Hook(bool on)
    {
        // Makes the subscription idempotent: asking for the current state does nothing.
        if (on == _hooked) return;
        if (on) RenderPipelineManager.beginCameraRendering += ClearOcclusionTexture;
        else RenderPipelineManager.beginCameraRendering -= ClearOcclusionTexture;
        _hooked = on;
    }

    internal void Destroy()
    {
        // Restore runs first so the static render-pipeline event no longer points at this
        // instance.
        Restore();
        GrassFreeDepth.Destroy();

        // Object.Destroy is deferred to the end of the frame, and the profile is a
        // ScriptableObject that is not owned by _root, so it needs its own destroy.
        if (_root != null) Object.Destroy(_root);
        // The profile and its components are objects of their own: destroy them too.
        if (_profile != null)
        {
            foreach (VolumeComponent component in _profile.components)
                if (component != null) Object.Destroy(component);
            Object.Destroy(_profile);
        }
        _root = null;
        _profile = null;
    }

    /// <summary>
    /// The body of <see cref="VanillaGrassOff"/>, kept out of line so a game build without these types fails only
    /// here, where <see cref="VanillaGrassOff"/> catches it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ReadVanillaGrassOff()
    {
        // Before the game's settings exist, grass is treated as shown.
        if (!GameSettings.IsInitialized) return false;
        var all = GameSettings.All;
        return all != null && all.Graphics?.GrassQuality == GameSettings.GraphicsSettings.Quality.Off;
    }

    /// <summary>Set once the game's Grass quality setting couldn't be read; it isn't tried again.</summary>
    private static bool _grassQualityBroken;

    /// <summary>True when the game's own Grass quality setting is Off: the screen holds no grass. False when it can't be read.</summary>
    private static bool VanillaGrassOff()
    {
        // After a type or member load failure, the read is never tried again; any other exception
        // returns false for this call only, and the read is tried again next time.
        if (_grassQualityBroken) return false;
        try { return ReadVanillaGrassOff(); }
        catch (global::System.Exception ex) when (ex is global::System.MissingMemberException or global::System.TypeLoadException)
        {
            _grassQualityBroken = true;
            Core.CoreLog.FailedOnce("ao:grassquality", "Couldn't read the game's Grass quality setting", ex);
            return false;
        }
        catch { return false; }
    }

    private void EnsureVolume()
    {
        if (_root != null) return;

        _root = new GameObject("LightGreen ambient occlusion");
        // DontSave together with DontDestroyOnLoad keeps the volume across scene loads, so the
        // volume survives moving between holes.
        _root.hideFlags = HideFlags.DontSave;
        Object.DontDestroyOnLoad(_root);

        _profile = ScriptableObject.CreateInstance<VolumeProfile>();
        _profile.hideFlags = HideFlags.DontSave;
        // overrides: false leaves every parameter un-overridden, so the profile changes nothing
        // until Apply sets each one.
        _ao = _profile.Add<HTraceAO.Rendering.URP.Infrastructure.HTraceAOVolume>(overrides: false);

        _volume = _root.AddComponent<Volume>();
        _volume.isGlobal = true;
        _volume.priority = Priority;
        _volume.weight = 1f;
        _volume.sharedProfile = _profile;
        // Created disabled; only Apply turns it on.
        _volume.enabled = false;
    }
}
