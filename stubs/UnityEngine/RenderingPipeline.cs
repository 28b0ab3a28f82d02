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

    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { this.name = name; }

        public string name { get; set; }
    }

    public abstract class ContextItem
    {
        public abstract void Reset();
    }

    public class ContextContainer : IDisposable
    {
        readonly Dictionary<Type, ContextItem> m_Items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new()
        {
            if (!m_Items.TryGetValue(typeof(T), out ContextItem item)) throw new InvalidOperationException($"Type {typeof(T).FullName} has not been created yet.");
            return (T)item;
        }

        public T Create<T>() where T : ContextItem, new()
        {
            if (m_Items.ContainsKey(typeof(T))) throw new InvalidOperationException($"Type {typeof(T).FullName} has already been created.");
            var item = new T();
            m_Items[typeof(T)] = item;
            return item;
        }

        public T GetOrCreate<T>() where T : ContextItem, new() => Contains<T>() ? Get<T>() : Create<T>();

        public bool Contains<T>() where T : ContextItem, new() => m_Items.ContainsKey(typeof(T));

        public void Dispose()
        {
            foreach (ContextItem item in m_Items.Values) item.Reset();
            m_Items.Clear();
        }
    }

    public struct ShaderTagId : IEquatable<ShaderTagId>
    {
        public static readonly ShaderTagId none = default;

        public ShaderTagId(string name) { this.name = name; }

        public string name { get; }

        public bool Equals(ShaderTagId other) => name == other.name;
        public override bool Equals(object obj) => obj is ShaderTagId other && Equals(other);
        public override int GetHashCode() => name == null ? 0 : name.GetHashCode();
        public static bool operator ==(ShaderTagId a, ShaderTagId b) => a.Equals(b);
        public static bool operator !=(ShaderTagId a, ShaderTagId b) => !a.Equals(b);
    }

    // A render texture handle: its name and the descriptor it was allocated for.
    public class RTHandle
    {
        internal RenderTextureDescriptor descriptor;

        public string name { get; internal set; }

        public void Release() { }
    }

    [Flags]
    public enum SortingCriteria
    {
        None = 0,
        SortingLayer = 1,
        RenderQueue = 2,
        BackToFront = 4,
        QuantizedFrontToBack = 8,
        OptimizeStateChanges = 16,
        CanvasOrder = 32,
        RendererPriority = 64,
        CommonOpaque = SortingLayer | RenderQueue | QuantizedFrontToBack | OptimizeStateChanges | CanvasOrder,
        CommonTransparent = SortingLayer | RenderQueue | BackToFront | OptimizeStateChanges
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

        public static RenderQueueRange all => new RenderQueueRange(0, 5000);
        public static RenderQueueRange opaque => new RenderQueueRange(0, 2500);
        public static RenderQueueRange transparent => new RenderQueueRange(2501, 5000);
    }

    public struct FilteringSettings
    {
        public FilteringSettings(RenderQueueRange? renderQueueRange = null, int layerMask = -1, uint renderingLayerMask = uint.MaxValue, int excludeMotionVectorObjects = 0)
        {
            this.renderQueueRange = renderQueueRange ?? RenderQueueRange.all;
            this.layerMask = layerMask;
            this.renderingLayerMask = renderingLayerMask;
            this.excludeMotionVectorObjects = excludeMotionVectorObjects != 0;
        }

        public RenderQueueRange renderQueueRange { get; set; }
        public int layerMask { get; set; }
        public uint renderingLayerMask { get; set; }
        public bool excludeMotionVectorObjects { get; set; }
    }

    public struct CullingResults
    {
    }

    public struct RendererListParams
    {
        public CullingResults cullingResults;
        public DrawingSettings drawSettings;
        public FilteringSettings filteringSettings;

        public RendererListParams(CullingResults cullingResults, DrawingSettings drawSettings, FilteringSettings filteringSettings)
        {
            this.cullingResults = cullingResults;
            this.drawSettings = drawSettings;
            this.filteringSettings = filteringSettings;
        }
    }

    [Flags]
    public enum RTClearFlags
    {
        None = 0,
        Color = 1,
        Depth = 2,
        Stencil = 4,
        DepthStencil = Depth | Stencil,
        ColorDepth = Color | Depth,
        ColorStencil = Color | Stencil,
        All = Color | Depth | Stencil
    }

    // The command buffer a raster pass records into; the stand-in records nothing.
    public class RasterCommandBuffer
    {
        public void ClearRenderTarget(RTClearFlags clearFlags, Color backgroundColor, float depth = 1f, uint stencil = 0u) { }

        public void DrawRendererList(RendererUtils.RendererList rendererList) { }
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }
}

namespace UnityEngine.Rendering.RendererUtils
{
    public struct RendererList
    {
        internal int handle;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 4,
        R8G8B8A8_UNorm = 8,
        R8G8B8A8_SNorm = 12,
        R16G16B16A16_SFloat = 48,
        R32G32B32A32_SFloat = 52,
        D16_UNorm = 90,
        D24_UNorm_S8_UInt = 92,
        D32_SFloat = 93,
        D32_SFloat_S8_UInt = 94
    }

    [Flags]
    public enum GraphicsFormatUsage
    {
        None = 0,
        Sample = 1,
        Linear = 2,
        Sparse = 4,
        Render = 16,
        Blend = 32,
        GetPixels = 64,
        SetPixels = 128,
        SetPixels32 = 256,
        ReadPixels = 512,
        LoadStore = 1024,
        MSAA2x = 2048,
        MSAA4x = 4096,
        MSAA8x = 8192,
        StencilSampling = 65536
    }
}
