/*
 * Removes the grass from the depth that HTrace's GBuffer pass reads. GrassPatch records the
 * material each grass renderer is using; while the effect is active those materials are moved to
 * GrassQueue, and their earlier queues are kept in OriginalQueue so they can be put back.
 * HTracePatch's prefix draws a depth-only pass of every opaque renderer outside that queue into a
 * per-camera RTHandle and writes it into the frame's cameraDepthTexture. Its finalizer writes the
 * saved stock handle back. ForOcclusion and Refresh gate all of this on both hooks being ready,
 * and any exception turns the effect off for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace LightGreen.Systems
{
    // Depth occlusion: HTraceAO traces from the camera depth buffer, so the grass
    // blades darken the ground around and under them. While active, the grass
    // materials are moved to their own render queue, a depth pass is drawn with
    // every opaque queue except that one, and HTrace's GBuffer pass is handed that
    // depth in place of the camera depth. The stock depth is put back right after.
    internal static class GrassFreeDepth
    {
        /// <summary>
        /// The depth pass draws the opaque queues below and above this value, so it must lie
        /// strictly inside the opaque range. Any other material sitting at this queue is left out
        /// of the depth as well.
        /// </summary>
        internal const int GrassQueue = 2137;

        /// <summary>
        /// Resolved by name through reflection and null when the game has no such type or field.
        /// When the field is null, GrassPatch's postfix returns at once.
        /// </summary>
        static readonly Type? GrassType = AccessTools.TypeByName("TerrainGrassRenderer");
        static readonly FieldInfo? GrassMaterialField = GrassType == null ? null : AccessTools.Field(GrassType, "materialInstance");

        /// <summary>
        /// Built once when the class is initialised. ForOcclusion refuses to switch on while this
        /// is null, which is what the `!` uses in HTracePatch rely on.
        /// </summary>
        static readonly Action<UniversalResourceData, TextureHandle>? SetCameraDepth = BuildDepthSetter();

        // (grass renderer → the material it uses right now).
        static readonly Dictionary<MonoBehaviour, Material> Grass = new Dictionary<MonoBehaviour, Material>();
        /// <summary>
        /// Scratch list for PruneGrass, so entries are removed after the dictionary has been
        /// enumerated rather than during it.
        /// </summary>
        static readonly List<MonoBehaviour> GoneGrass = new List<MonoBehaviour>();
        /// <summary>
        /// The first queue recorded for a material is kept, so marking the same material again
        /// never overwrites its original queue with GrassQueue.
        /// </summary>
        static readonly Dictionary<Material, int> OriginalQueue = new Dictionary<Material, int>();
        /// <summary>
        /// Only renderers whose shaders have one of these pass tags write into the depth without
        /// grass.
        /// </summary>
        static readonly List<ShaderTagId> DepthPasses = new List<ShaderTagId>()
        {
            new ShaderTagId("DepthNormals"),
            new ShaderTagId("DepthNormalsOnly"),
            new ShaderTagId("SRPDefaultUnlit")
        };
        /// <summary>
        /// Format of the throwaway colour attachment; it falls back to half float when 8-bit signed
        /// normalized can't be rendered to.
        /// </summary>
        static readonly GraphicsFormat NormalsFormat = SystemInfo.IsFormatSupported(GraphicsFormat.R8G8B8A8_SNorm, GraphicsFormatUsage.Render)
            ? GraphicsFormat.R8G8B8A8_SNorm
            : GraphicsFormat.R16G16B16A16_SFloat;
        static readonly ProfilingSampler Sampler = new ProfilingSampler("LightGreen depth without grass");

        // One RT handle per rendering camera.
        static readonly Dictionary<Camera, RTHandle> Depths = new Dictionary<Camera, RTHandle>();

        /// <summary>
        /// Scratch list for DepthFor's pruning of destroyed cameras.
        /// </summary>
        static readonly List<Camera> Gone = new List<Camera>();
        /// <summary>
        /// The requested state; _active is the state in effect, and it also needs the grass hook
        /// and no earlier failure.
        /// </summary>
        static bool _forOcclusion;
        static bool _active;
        static bool _swapped;              // set while HTrace is fed the depth without grass
        static TextureHandle _cameraDepth; // stock texture saved while swapped
        /// <summary>
        /// Set by the first failure and never cleared, so the effect stays off afterwards.
        /// </summary>
        static bool _failureLogged;
        /// <summary>
        /// Camera that Draw last drew for, and the handle it produced; both are cleared at the
        /// start of every camera's rendering.
        /// </summary>
        static Camera? _drawnCamera;
        static TextureHandle _drawn;
        static bool _listening;

        internal static bool GrassHooked; // game grass hook ready
        internal static bool HTraceHooked;

        // Binds URP's cameraDepthTexture setter; null when it can't be bound.
        static Action<UniversalResourceData, TextureHandle>? BuildDepthSetter()
        {
            MethodInfo? set = AccessTools.PropertySetter(typeof(UniversalResourceData), "cameraDepthTexture");
            if (set == null) { return null; }
            try { return (Action<UniversalResourceData, TextureHandle>)Delegate.CreateDelegate(typeof(Action<UniversalResourceData, TextureHandle>), set); }
            catch (Exception e) { CoreLog.FailedOnce("ao:depthsetter", "Ambient occlusion: couldn't bind URP cameraDepthTexture setter; falling back to vanilla depth", e); }
            return null;
        }

        internal static void ForOcclusion(bool on)
        {
            // Forced to false unless the HTrace hook is in place and the setter is bound, so a
            // true _forOcclusion always comes with a usable SetCameraDepth.
            on &= HTraceHooked && SetCameraDepth != null;
            // Asking for the current state again does nothing.
            if (on == _forOcclusion) { return; }
            _forOcclusion = on;
            Refresh();
        }

        static void Refresh()
        {
            bool active = _forOcclusion && GrassHooked && !_failureLogged;
            // MarkAll runs before the change check, so every Refresh made while active also marks
            // grass collected since the last one.
            if (active) { MarkAll(); }
            Listen(active);
            if (active == _active) { return; }
            _active = active;
            // Switching off puts back every recorded queue and empties OriginalQueue.
            if (!active) { UnmarkAll(); }
            if (active) { Plugin.LogChange("ao-grass", "Ambient occlusion: worked out without the grass blades."); }
        }

        // Release the depth textures and forget the camera keys. DepthFor also prunes dead cameras.
        internal static void ReleaseDepths()
        { PruneGrass(); if (Depths.Count == 0) { return; } foreach (KeyValuePair<Camera, RTHandle> kv in Depths) { RTHandle lost = kv.Value; if (lost != null) { lost.Release(); } } Depths.Clear(); _drawnCamera = null; _drawn = TextureHandle.nullHandle; }

        internal static void Destroy()
        {
            // Clearing the request and then calling Refresh unmarks the grass and unsubscribes
            // before the textures are released.
            _forOcclusion = false;
            Refresh();
            ReleaseDepths();
        }

        // While active, the drawn depth is forgotten at the start of every camera's rendering.
        static void Listen(bool on)
        {
            if (on == _listening) { return; }
            _listening = on;
            if (on) { RenderPipelineManager.beginCameraRendering += ForgetDrawn; }
            else { RenderPipelineManager.beginCameraRendering -= ForgetDrawn; }
            _drawnCamera = null;
        }

        /// <summary>
        /// Because this runs per camera, Draw's reuse only applies within one camera's rendering.
        /// Two game cameras in the same frame each get their own draw.
        /// </summary>
        static void ForgetDrawn(ScriptableRenderContext context, Camera camera)
        {
            _drawnCamera = null;
            _drawn = TextureHandle.nullHandle;
        }

        // Forgets grass renderers or materials that have been destroyed.
        static void PruneGrass()
        {
            if (Grass.Count == 0) { return; }
            GoneGrass.Clear();
            foreach (KeyValuePair<MonoBehaviour, Material> kv in Grass)
            {
                // Unity's overloaded == reports destroyed objects as null, while the destroyed
                // object still works as a dictionary key.
                if (kv.Key == null || kv.Value == null) { GoneGrass.Add(kv.Key); }
            }
            for (int i = 0; i < GoneGrass.Count; i++)
            {
                MonoBehaviour key = GoneGrass[i];
                // The reference check lets a destroyed material's entry still be removed from
                // OriginalQueue.
                if (Grass.TryGetValue(key, out Material? material) && (object?)material != null) { OriginalQueue.Remove(material); }
                Grass.Remove(key);
            }
            GoneGrass.Clear();
        }

        static void MarkAll()
        {
            PruneGrass();
            foreach (Material material in Grass.Values) { Mark(material); }
        }

        static void Mark(Material material)
        {
            // A material already at GrassQueue is not recorded, so UnmarkAll leaves it at
            // GrassQueue.
            if (material.renderQueue == GrassQueue) { return; }
            if (!OriginalQueue.ContainsKey(material)) { OriginalQueue[material] = material.renderQueue; }
            material.renderQueue = GrassQueue;
        }

        static void UnmarkAll()
        {
            foreach (KeyValuePair<Material, int> kv in OriginalQueue)
            {
                // Only materials still at GrassQueue are put back, so a queue someone else changed
                // after marking is kept.
                if (kv.Key != null && kv.Key.renderQueue == GrassQueue) { kv.Key.renderQueue = kv.Value; }
            }
            OriginalQueue.Clear();
            PruneGrass();
        }

        static bool IsStereo(Camera camera) { return camera.stereoEnabled || Vr.IsRunning; }

        static RTHandle DepthFor(Camera camera, RenderTextureDescriptor desc)
        {
            // Destroyed cameras are pruned only when there is more than one entry.
            if (Depths.Count > 1)
            {
                // Release the depth of cameras that have since been destroyed and forget them.
                Gone.Clear();
                foreach (Camera key in Depths.Keys)
                {
                    if (key == null) { Gone.Add(key); }
                }
                foreach (Camera lost in Gone)
                {
                    Depths[lost]?.Release();
                    Depths.Remove(lost);
                }
            }

            Depths.TryGetValue(camera, out RTHandle? rt);
            // A new handle is allocated when rt is null or no longer matches desc, for example
            // after the window is resized. It uses point filtering and clamp wrapping.
            RenderingUtils.ReAllocateHandleIfNeeded(ref rt, ref desc, FilterMode.Point, TextureWrapMode.Clamp, 1, 0f, "LightGreen depth without grass");
            Depths[camera] = rt;
            return rt;
        }

        static TextureHandle Draw(RenderGraph renderGraph, ContextContainer frameData)
        {
            UniversalCameraData camera = frameData.Get<UniversalCameraData>();

            // Only game cameras; other and stereo cameras keep the stock depth.
            // A camera already drawn this round reuses its depth.
            if (camera.cameraType != CameraType.Game || camera.camera == null || IsStereo(camera.camera)) { return TextureHandle.nullHandle; }
            // A second call for the same camera in the same camera's rendering returns the already
            // imported handle instead of drawing again.
            if (_drawnCamera != null && _drawnCamera == camera.camera) { return _drawn; }

            UniversalRenderingData rendering = frameData.Get<UniversalRenderingData>();
            UniversalLightData lighting = frameData.Get<UniversalLightData>();
            RenderTextureDescriptor desc = camera.cameraTargetDescriptor;
            // With no colour format and a 32-bit float depth format, the texture is depth-only. It
            // is single-sample with no mips, whatever the camera target uses.
            desc.graphicsFormat = GraphicsFormat.None;
            desc.depthStencilFormat = GraphicsFormat.D32_SFloat;
            desc.msaaSamples = 1;
            desc.bindMS = false;
            desc.useMipMap = false;
            desc.autoGenerateMips = false;
            desc.enableRandomWrite = false;
            TextureHandle depth = renderGraph.ImportTexture(DepthFor(camera.camera, desc));
            // The DepthNormals passes write normals, so a colour attachment is bound. It is
            // created per graph and never read.
            TextureDesc normalsDesc = new TextureDesc(desc.width, desc.height, false, false) { format = NormalsFormat, name = "LightGreen normals (unused)", clearBuffer = false };
            TextureHandle normals = renderGraph.CreateTexture(normalsDesc);

            var settings = RenderingUtils.CreateDrawingSettings(DepthPasses, rendering, camera, lighting, SortingCriteria.CommonOpaque);
            // The lists are split around GrassQueue. With URP's opaque range of 0 to 2500 they
            // cover 0 to 2136 and 2138 to 2500, so only the grass queue is dropped.
            RendererListHandle below = renderGraph.CreateRendererList(new RendererListParams(
                rendering.cullResults, settings, new FilteringSettings(new RenderQueueRange(RenderQueueRange.opaque.lowerBound, GrassQueue - 1))));
            RendererListHandle above = renderGraph.CreateRendererList(new RendererListParams(
                rendering.cullResults, settings, new FilteringSettings(new RenderQueueRange(GrassQueue + 1, RenderQueueRange.opaque.upperBound))));

            using (IRasterRenderGraphBuilder builder = renderGraph.AddRasterRenderPass<PassData>("LightGreen depth without grass", out var d, Sampler))
            {
                d.Below = below;
                d.Above = above;
                builder.UseRendererList(ref below);
                builder.UseRendererList(ref above);
                builder.SetRenderAttachment(normals, 0);
                builder.SetRenderAttachmentDepth(depth);
                // Culling is disabled so the graph never drops this pass.
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc<PassData>(static (d, context) =>
                {
                    // The RTHandle persists between frames, so depth is cleared to the far value 1
                    // before anything is drawn.
                    context.cmd.ClearRenderTarget(RTClearFlags.Depth, Color.clear, 1f, 0);
                    context.cmd.DrawRendererList(d.Below);
                    context.cmd.DrawRendererList(d.Above);
                });
            }

            _drawnCamera = camera.camera;
            _drawn = depth;
            return depth;
        }

        sealed class PassData
        {
            internal RendererListHandle Below;
            internal RendererListHandle Above;
        }

        static void Fail(Exception e)
        {
            if (_failureLogged) { return; }
            _failureLogged = true;
            Plugin.Log.LogError($"The depth without grass failed, so it's off until the game restarts: {e}");
            // With _failureLogged now set, Refresh computes inactive, puts the queues back and
            // stops listening.
            Refresh();
        }

        // Tracks the material instance of each terrain grass renderer so it can be
        // moved to GrassQueue while active and put back afterwards.
        [HarmonyPatch]
        internal static class GrassPatch
        {
            static readonly PatchGuard Guard = new PatchGuard("Grass material hook");

            static MethodBase? TargetMethod() => GrassType == null ? null : AccessTools.Method(GrassType, "UpdateRenderParams");

            static void Postfix(object __instance)
            {
                if (GrassMaterialField == null || Guard.Broken) { return; }
                try
                {
                    if (!(__instance is MonoBehaviour mono) || mono == null) { return; }
                    if (!(GrassMaterialField.GetValue(__instance) is Material material) || material == null) { return; }

                    // Destroyed entries are pruned only once the map holds more than 16 entries,
                    // which keeps this per-update hook cheap.
                    if (Grass.Count > 16) { PruneGrass(); }

                    // A renderer that switched materials gets the previous one's queue back.
                    if (Grass.TryGetValue(mono, out Material? previous) && (object?)previous != null && !ReferenceEquals(previous, material))
                    {
                        // The old material gets its original queue back only if it is still at
                        // GrassQueue; its record is dropped either way.
                        if (previous != null && OriginalQueue.TryGetValue(previous, out int original) && previous.renderQueue == GrassQueue)
                        {
                            previous.renderQueue = original;
                        }
                        OriginalQueue.Remove(previous);
                    }
                    Grass[mono] = material;
                    // While active, a new material is marked at once, so newly seen grass leaves
                    // the depth without waiting for a Refresh.
                    if (_active) { Mark(material); }
                }
                catch (Exception e) { Guard.Fail(e); }
            }
        }

        // Around HTrace's GBuffer pass: hands it the depth without grass as the
        // camera depth, and restores the stock depth afterwards.
        [HarmonyPatch]
        internal static class HTracePatch
        {
            static MethodBase? TargetMethod()
            {
                Type? pass = AccessTools.TypeByName("HTraceAO.Rendering.URP.Passes.GBufferPassURP");
                return pass == null ? null : AccessTools.Method(pass, "RecordRenderGraph");
            }

            static void Prefix(RenderGraph renderGraph, ContextContainer frameData)
            {
                // Both flags are checked because Fail can clear _active while _forOcclusion is
                // still true.
                if (!_active || !_forOcclusion) { return; }
                try
                {
                    UniversalResourceData resources = frameData.Get<UniversalResourceData>();
                    TextureHandle stock = resources.cameraDepthTexture;
                    // With no stock depth there is nothing to replace or restore, so _swapped
                    // stays false.
                    if (!stock.IsValid()) { return; }
                    TextureHandle depth = Draw(renderGraph, frameData);
                    // Draw returns a null handle for non-game and stereo cameras, which then keep
                    // the stock depth.
                    if (!depth.IsValid()) { return; }
                    // The stock handle is saved and _swapped set before the setter runs, so the
                    // finalizer can always put it back.
                    _cameraDepth = stock;
                    _swapped = true;
                    SetCameraDepth!(resources, depth);
                }
                catch (Exception e) { Fail(e); }
            }

            /// <summary>
            /// Harmony runs the finalizer whether or not RecordRenderGraph threw. Returning
            /// __exception passes any exception on unchanged.
            /// </summary>
            static Exception? Finalizer(Exception __exception, ContextContainer frameData)
            {
                // The stock depth is written back only after a prefix swap, and _swapped is
                // cleared first so a failing restore isn't retried.
                if (_swapped)
                {
                    _swapped = false;
                    try { SetCameraDepth!(frameData.Get<UniversalResourceData>(), _cameraDepth); }
                    catch (Exception e) { Fail(e); }
                }
                return __exception;
            }
        }
    }
}
