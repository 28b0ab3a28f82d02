// Stand-in for the game's rendering pieces (PostProcessingManager, TerrainGrassRenderer), the HTrace AO package and the game's fog volume: plain state only, no rendering.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>The game's post-processing volumes; both are read by field name.</summary>
public class PostProcessingManager : SingletonBehaviour<PostProcessingManager>
{
    private Volume baseVolume;
    private Volume courseVolume;
}

/// <summary>Draws the terrain's grass.</summary>
public class TerrainGrassRenderer : MonoBehaviour
{
    /// <summary>The grass material; UpdateRenderParams makes the instance drawn with from it.</summary>
    public Material material;

    private Material materialInstance;

    /// <summary>Batches drawn by LodBatchJobData.Render.</summary>
    public int renderedBatches;

    /// <summary>Readies the material the grass is drawn with (patched).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRenderParams()
    {
        if (materialInstance == null && material != null) materialInstance = new Material(material);
    }

    /// <summary>One level of detail's batch of grass.</summary>
    public struct LodBatchJobData
    {
        public TerrainGrassRenderer renderer;

        /// <summary>Draws the batch: counts it on its renderer (patched).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render()
        {
            if (renderer != null) renderer.renderedBatches++;
        }
    }
}

namespace HTraceAO.Rendering.Shared.Globals
{
    public enum AmbientOcclusionMode
    {
        GroundTruth,
    }

    public enum URPInjectionPoint
    {
        BeforeRenderingTransparents,
    }

    public enum GTAODenoisingMode
    {
        MaximumQuality,
    }

    public enum GTAOResolutionMode
    {
        FullResolution,
        HalfResolution,
        QuarterResolution,
    }
}

namespace HTraceAO.Rendering.URP.Infrastructure
{
    using HTraceAO.Rendering.Shared.Globals;

    /// <summary>HTrace's ambient occlusion settings on a volume. What they start at is a placeholder: the plugin overrides every one before it turns the volume on.</summary>
    public class HTraceAOVolume : VolumeComponent
    {
        public BoolParameter Enable = new BoolParameter(false);
        public VolumeParameter<global::HTraceAO.Rendering.Shared.Globals.AmbientOcclusionMode> AmbientOcclusionMode = new VolumeParameter<global::HTraceAO.Rendering.Shared.Globals.AmbientOcclusionMode>();
        public VolumeParameter<URPInjectionPoint> InjectionPoint = new VolumeParameter<URPInjectionPoint>();
        public BoolParameter ReconstructNormals = new BoolParameter(false);
        public VolumeParameter<GTAOResolutionMode> GTAOResolution = new VolumeParameter<GTAOResolutionMode>();
        public IntParameter GTAOSliceCount = new IntParameter(0);
        public IntParameter GTAOStepCount = new IntParameter(0);
        public FloatParameter GTAOWorldSpaceRadius = new FloatParameter(0f);
        public VolumeParameter<GTAODenoisingMode> GTAODenoising = new VolumeParameter<GTAODenoisingMode>();
        public FloatParameter Intensity = new FloatParameter(0f);
        public FloatParameter DirectLightingOcclusion = new FloatParameter(0f);
    }
}

namespace HTraceAO.Rendering.URP.Passes
{
    using UnityEngine.Rendering.RenderGraphModule;
    using UnityEngine.Rendering.Universal;

    /// <summary>HTrace's GBuffer pass, found by name.</summary>
    public class GBufferPassURP
    {
        /// <summary>The camera depth the pass last read.</summary>
        public TextureHandle lastCameraDepth;

        /// <summary>Records the pass: reads the camera depth (patched; host-callable).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            lastCameraDepth = frameData.Get<UniversalResourceData>().cameraDepthTexture;
        }
    }
}

namespace Game.Rendering.Fog
{
    /// <summary>The game's distance fog, set on a volume. What it starts at is a placeholder: the plugin sets all three whenever it turns the fog on.</summary>
    public class EnvironmentFogOverride : VolumeComponent
    {
        public ColorParameter fogColor = new ColorParameter(Color.black);
        public FloatParameter fogStart = new FloatParameter(0f);
        public FloatParameter fogEnd = new FloatParameter(0f);
    }
}
