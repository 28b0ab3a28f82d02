// Stand-in for URP's pipeline side (UnityEngine.Rendering.Universal): the pipeline asset's shadow, light and grading settings,
// the frame data items a render-graph pass reads, and the RenderingUtils helpers the plugin calls. Plain state only, no rendering.
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum LightRenderingMode
    {
        Disabled,
        PerPixel
    }

    // The defaults stand for the game's own settings, which the plugin reads, puts back and reports.
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        // Host hook: get-only in Unity (set in the asset's inspector); settable so the host can build an asset.
        public bool supportsMainLightShadows { get; set; } = true;

        // Host hook: internal set in Unity; settable so the host can build an asset.
        public LightRenderingMode additionalLightsRenderingMode { get; set; } = LightRenderingMode.PerPixel;

        public int mainLightShadowmapResolution { get; set; } = 2048;

        public float shadowDistance { get; set; } = 50f;

        public float cascade2Split { get; set; } = 0.25f;
        public Vector2 cascade3Split { get; set; } = new Vector2(0.1f, 0.3f);
        public Vector3 cascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);

        public int colorGradingLutSize { get; set; } = 32;
    }

    public sealed class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    public class UniversalResourceData : ContextItem
    {
        // Unity's setter is internal; the plugin binds it by name through reflection.
        public TextureHandle cameraDepthTexture { get; internal set; }
    }

    public class UniversalCameraData : ContextItem
    {
        public Camera camera;
        public CameraType cameraType;
        public RenderTextureDescriptor cameraTargetDescriptor;
    }

    public class UniversalRenderingData : ContextItem
    {
        public CullingResults cullResults;
    }

    public class UniversalLightData : ContextItem
    {
    }

    public static class RenderingUtils
    {
        public static DrawingSettings CreateDrawingSettings(List<ShaderTagId> shaderTagIdList, UniversalRenderingData renderingData,
            UniversalCameraData cameraData, UniversalLightData lightData, SortingCriteria sortingCriteria) => new DrawingSettings();

        // A new handle when there is none or its descriptor no longer matches; returns whether it allocated.
        public static bool ReAllocateHandleIfNeeded(ref RTHandle handle, in RenderTextureDescriptor descriptor, FilterMode filterMode,
            TextureWrapMode wrapMode, int anisoLevel, float mipMapBias, string name)
        {
            if (handle != null && handle.descriptor.Equals(descriptor)) return false;
            handle?.Release();
            handle = new RTHandle { descriptor = descriptor };
            return true;
        }
    }
}
