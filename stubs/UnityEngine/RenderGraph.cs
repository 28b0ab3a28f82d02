// Stand-in for the Core RP render graph (UnityEngine.Rendering.RenderGraphModule): handles to imported and created textures
// and renderer lists, and raster passes recorded with their render functions. Plain state only, no rendering.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RendererUtils;

namespace UnityEngine.Rendering.RenderGraphModule
{
    public struct TextureHandle
    {
        public static readonly TextureHandle nullHandle = default;

        internal int id;

        internal TextureHandle(int id) { this.id = id; }

        public bool IsValid() => id != 0;

        public bool Equals(TextureHandle other) => id == other.id;
    }

    // Nothing draws a renderer list here, so its handle keeps nothing.
    public struct RendererListHandle
    {
        public static implicit operator RendererList(RendererListHandle rendererList) => new RendererList();
    }

    public struct TextureDesc
    {
        public GraphicsFormat format;
        public string name;
        public bool clearBuffer;

        /// <summary>
        /// Width, height and both flags are dropped, unlike Unity, which keeps the size in the
        /// descriptor.
        /// </summary>
        public TextureDesc(int width, int height, bool dynamicResolution, bool xrReady) : this() { }
    }

    public enum AccessFlags
    {
        Write
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public class RasterGraphContext
    {
        public RasterCommandBuffer cmd;
    }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseRendererList(in RendererListHandle input);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    public class RenderGraph
    {
        // A recorded raster pass: its data and the function that would draw it.
        internal sealed class RasterPass : IRasterRenderGraphBuilder
        {
            internal object data;
            internal Action<RasterGraphContext> render;

            public void UseRendererList(in RendererListHandle input) { }
            public void AllowPassCulling(bool value) { }
            public void AllowGlobalStateModification(bool value) { }
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write) { }

            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
            {
                var passData = (PassData)data;
                render = context => renderFunc(passData, context);
            }

            public void Dispose() { }
        }

        int m_NextId;
        readonly List<RasterPass> m_Passes = new List<RasterPass>();

        /// <summary>
        /// Neither the texture nor the descriptor is kept: each call only hands out the next id, so
        /// nothing is allocated or imported.
        /// </summary>
        public TextureHandle ImportTexture(RTHandle rt) => new TextureHandle(++m_NextId);

        public TextureHandle CreateTexture(in TextureDesc desc) => new TextureHandle(++m_NextId);

        public RendererListHandle CreateRendererList(in RendererListParams desc) => new RendererListHandle();

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData, ProfilingSampler sampler)
            where PassData : class, new()
        {
            passData = new PassData();
            var pass = new RasterPass { data = passData };
            m_Passes.Add(pass);
            return pass;
        }

        // Host hook: Unity executes the recorded graph after recording; the host runs the recorded passes' render functions and
        // starts a new recording. Returns how many passes ran.
        public int Execute()
        {
            var context = new RasterGraphContext { cmd = new RasterCommandBuffer() };
            int ran = 0;
            foreach (RasterPass pass in m_Passes)
            {
                // Every pass that was given a render function runs, and AllowPassCulling is
                // ignored; Unity culls passes whose results nothing uses unless culling is turned
                // off for them.
                if (pass.render == null) continue;
                pass.render(context);
                ran++;
            }
            m_Passes.Clear();
            return ran;
        }
    }
}
