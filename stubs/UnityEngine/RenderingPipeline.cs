// Stand-in for the SRP core types the plugin names (UnityEngine.Rendering): camera-rendering event, pipeline asset, render
// context, profiling sampler, frame data container, RT handles, renderer-list settings, command buffer and a few enums.
// Plain state only, no rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        // Host hook: Unity raises this before rendering each camera; the host raises it for its cameras.
        public static void RaiseBeginCameraRendering(ScriptableRenderContext context, Camera camera) => beginCameraRendering?.Invoke(context, camera);
    }

    public struct ScriptableRenderContext
    {
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    // Nothing here profiles, so the sampler keeps nothing of its name.
    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { }
    }

    public abstract class ContextItem
    {
    }

    // The frame's data items, one of each type; getting one not created yet throws.
    public class ContextContainer : IDisposable
    {
        readonly Dictionary<Type, ContextItem> m_Items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new() => (T)m_Items[typeof(T)];

        public T Create<T>() where T : ContextItem, new()
        {
            var item = new T();
            m_Items.Add(typeof(T), item);
            return item;
        }

        public void Dispose() => m_Items.Clear();
    }

    // Nothing here draws, so a pass tag, like the draw and filter settings below, keeps nothing of what it was made with.
    public struct ShaderTagId
    {
        public ShaderTagId(string name) { }
    }

    // A render texture handle: the descriptor it was allocated for.
    public class RTHandle
    {
        internal RenderTextureDescriptor descriptor;

        public void Release() { }
    }

    public enum SortingCriteria
    {
        CommonOpaque
    }

    public struct DrawingSettings
    {
    }

    public struct RenderQueueRange
    {
        public RenderQueueRange(int lowerBound, int upperBound)
        {
            this.lowerBound = lowerBound;
            this.upperBound = upperBound;
        }

        public int lowerBound { get; set; }
        public int upperBound { get; set; }

        public static RenderQueueRange opaque => new RenderQueueRange(0, 2500);
    }

    public struct FilteringSettings
    {
        public FilteringSettings(RenderQueueRange renderQueueRange) { }
    }

    public struct CullingResults
    {
    }

    public struct RendererListParams
    {
        public RendererListParams(CullingResults cullingResults, DrawingSettings drawSettings, FilteringSettings filteringSettings) { }
    }

    public enum RTClearFlags
    {
        Depth
    }

    // The command buffer a raster pass records into; the stand-in records nothing.
    public class RasterCommandBuffer
    {
        public void ClearRenderTarget(RTClearFlags clearFlags, Color backgroundColor, float depth, uint stencil) { }

        public void DrawRendererList(RendererUtils.RendererList rendererList) { }
    }

    public enum ShadowCastingMode
    {
        Off
    }

    // The plugin stores these as numbers in a material's blend settings, so they keep Unity's numbers.
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture,
        Int
    }
}

namespace UnityEngine.Rendering.RendererUtils
{
    public struct RendererList
    {
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None,
        R8G8B8A8_SNorm,
        R16G16B16A16_SFloat,
        D32_SFloat
    }

    public enum GraphicsFormatUsage
    {
        Render
    }
}
