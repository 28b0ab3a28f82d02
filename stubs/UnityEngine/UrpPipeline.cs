// Stand-in for URP's pipeline side (UnityEngine.Rendering.Universal): the pipeline asset's shadow, light and grading settings,
// the frame data items a render-graph pass reads, and the RenderingUtils helpers the plugin calls. Plain state only, no rendering.
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum LightRenderingMode
    {
        Disabled = 0,
        PerVertex = 2,
        PerPixel = 1
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float m_ShadowDistance = 50f;
        int m_ColorGradingLutSize = 32;

        // Host hook: get-only in Unity (set in the asset's inspector); settable so the host can build an asset.
        public bool supportsMainLightShadows { get; set; } = true;

        // Host hook: internal set in Unity; settable so the host can build an asset.
        public LightRenderingMode additionalLightsRenderingMode { get; set; } = LightRenderingMode.PerPixel;

        public int mainLightShadowmapResolution { get; set; } = 2048;

        public float shadowDistance
        {
            get => m_ShadowDistance;
            set => m_ShadowDistance = Mathf.Max(0f, value);
        }

        public float cascade2Split { get; set; } = 0.25f;
        public Vector2 cascade3Split { get; set; } = new Vector2(0.1f, 0.3f);
        public Vector3 cascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);

        public int colorGradingLutSize
        {
            get => m_ColorGradingLutSize;
            set => m_ColorGradingLutSize = Mathf.Clamp(value, 16, 65);
        }
    }

    public sealed class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    public class UniversalResourceData : ContextItem
    {
        // Unity's setter is internal; the plugin binds it by name through reflection.
        public TextureHandle cameraDepthTexture { get; internal set; }

        public override void Reset() => cameraDepthTexture = TextureHandle.nullHandle;
    }

    public class UniversalCameraData : ContextItem
    {
        public Camera camera;
        public CameraType cameraType;
        public RenderTextureDescriptor cameraTargetDescriptor;

        public override void Reset()
        {
            camera = null;
            cameraType = default;
            cameraTargetDescriptor = default;
        }
    }

    public class UniversalRenderingData : ContextItem
    {
        public CullingResults cullResults;

        public override void Reset() => cullResults = default;
    }

    public class UniversalLightData : ContextItem
    {
        public override void Reset() { }
    }

    public static class RenderingUtils
    {
        public static DrawingSettings CreateDrawingSettings(List<ShaderTagId> shaderTagIdList, UniversalRenderingData renderingData,
            UniversalCameraData cameraData, UniversalLightData lightData, SortingCriteria sortingCriteria) => new DrawingSettings();

        // A new handle when there is none or its descriptor no longer matches; returns whether it allocated.
        public static bool ReAllocateHandleIfNeeded(ref RTHandle handle, in RenderTextureDescriptor descriptor, FilterMode filterMode = FilterMode.Point,
            TextureWrapMode wrapMode = TextureWrapMode.Repeat, int anisoLevel = 1, float mipMapBias = 0, string name = "")
        {
            if (handle != null && handle.descriptor.Equals(descriptor)) return false;
            handle?.Release();
            handle = new RTHandle { descriptor = descriptor, name = name };
            return true;
        }
    }
}
