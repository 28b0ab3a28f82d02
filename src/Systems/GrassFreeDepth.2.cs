using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using RenderQueueRange = UnityEngine.Rendering.RenderQueueRange;

namespace LightGreen.Systems
{
    // HTrace's ambient occlusion is worked out from the camera's depth texture, and grass
    // blades are ordinary geometry, so they end up in it and the occlusion forms around
    // the blades. This records a copy of that depth with the grass taken out and hands it
    // to HTrace's generation pass while that pass records, putting the camera's own depth
    // back afterwards.
    //
    // It's only on while ambient occlusion is wanted, HTrace and the grass renderer are
    // hooked, and the camera is a non-stereo game camera with VR not running.
    internal static class GrassFreeDepth
    {
        // The render queue grass materials are moved to while this is on, so the depth
        // redraw can leave that one queue out.
        internal const int GrassQueue = 2137;


        // --- the grass's own drawing -------------------------------------------------
        private static readonly Type GrassType = AccessTools.TypeByName("TerrainGrassRenderer");
        /// <summary>
        /// Null when the grass type isn't found; the postfix then returns at once and no grass is
        /// ever collected.
        /// </summary>
        private static readonly FieldInfo GrassMaterialField = GrassType == null ? null : AccessTools.Field(GrassType, "materialInstance");

        /// <summary>
        /// Every grass material seen so far, whether or not this is on, so MarkAll can mark them
        /// later.
        /// </summary>
        private static readonly HashSet<Material> Grass = new HashSet<Material>();
        /// <summary>
        /// Only materials this class has moved, each with the queue it had before the first move.
        /// </summary>
        private static readonly Dictionary<Material, int> OriginalQueue = new Dictionary<Material, int>();

        // Collects each grass renderer's material instance, and marks it right away
        // while this is on.
        [HarmonyPatch]
        internal static class GrassPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Grass material hook");

            private static MethodBase TargetMethod()
            {
                return GrassType == null ? null : AccessTools.Method(GrassType, "UpdateRenderParams");
            }

            private static void Postfix(object __instance)
            {
                if (GrassMaterialField == null || Guard.Broken)
                    return;
                try
                {
                    // The type test rejects a null field value, and the Unity == null check also
                    // drops a material that has been destroyed.
                    if (!(GrassMaterialField.GetValue(__instance) is Material material) || material == null)
                        return;

                    Grass.Add(material);
                    // While off, materials are only collected and keep their queue.
                    if (_active)
                        Mark(material);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        // --- which passes draw the depth, and what the normals target looks like -------
        private static readonly List<ShaderTagId> DepthPasses = new List<ShaderTagId>
        {
            new ShaderTagId("DepthNormals"),
            new ShaderTagId("DepthNormalsOnly"),
            new ShaderTagId("SRPDefaultUnlit"),
        };

        // The two formats Unity's own depth/normals render picks, depending on whether
        // it can render to an 8-bit signed normalised target.
        private static readonly GraphicsFormat NormalsFormat =
            SystemInfo.IsFormatSupported(GraphicsFormat.R8G8B8A8_SNorm, GraphicsFormatUsage.Render)
                ? GraphicsFormat.R8G8B8A8_SNorm
                : GraphicsFormat.R16G16B16A16_SFloat;

        private static readonly ProfilingSampler Sampler = new ProfilingSampler("LightGreen depth without grass");


        // --- what state the camera is in and what the textures are --------------------
        // One grass-free depth per camera; the one drawn for the camera currently
        // rendering is kept so a second request in the same render reuses it.
        private static readonly Dictionary<Camera, RTHandle> Depths = new Dictionary<Camera, RTHandle>();
        private static readonly List<Camera> Gone = new List<Camera>();

        private static bool _forOcclusion;
        private static bool _active;
        private static bool _swapped;
        private static TextureHandle _cameraDepth;
        private static bool _failureLogged;
        private static Camera _drawnCamera;
        private static TextureHandle _drawn;
        private static bool _listening;

        // --- wiring ------------------------------------------------------------------
        internal static bool GrassHooked;
        internal static bool HTraceHooked;

        internal static void ForOcclusion(bool on)
        {
            // Without HTrace hooked or the cameraDepthTexture setter found, a request to turn this
            // on is dropped, so it stays off.
            on &= HTraceHooked && DepthSetter != null;
            if (on == _forOcclusion)
                return;
            _forOcclusion = on;
            Refresh();
        }

        // Switches the grass marking and the camera listener on or off - from
        // ForOcclusion above, from Destroy, and once when a render fails.
        private static void Refresh()
        {
            // Once a failure has been logged this stays false, whatever ForOcclusion asks for.
            bool wanted = _forOcclusion && GrassHooked && !_failureLogged;
            // This runs even when already on; Mark skips materials already in GrassQueue, so only
            // newly collected ones change.
            if (wanted)
                MarkAll();
            Listen(wanted);
            if (wanted == _active)
                return;

            _active = wanted;
            if (!wanted)
                UnmarkAll();
            if (wanted)
                Plugin.LogChange("ao-grass", "Ambient occlusion: worked out without the grass blades.");
        }

        internal static void Destroy()
        {
            _forOcclusion = false;
            Refresh();
            foreach (RTHandle rt in Depths.Values)
                rt?.Release();
            Depths.Clear();
        }

        private static void Listen(bool on)
        {
            if (on == _listening)
                return;
            _listening = on;

            if (on)
                RenderPipelineManager.beginCameraRendering += ForgetDrawn;
            else
                RenderPipelineManager.beginCameraRendering -= ForgetDrawn;
            // A depth drawn before the listener changed state is never reused afterwards.
            _drawnCamera = null;
        }

        // Each camera render starts without a drawn depth, so the first request of that
        // render draws it and any later one reuses it.
        private static void ForgetDrawn(ScriptableRenderContext context, Camera camera)
        {
            _drawnCamera = null;
            _drawn = TextureHandle.nullHandle;
        }

        private static void MarkAll()
        {
            // Destroyed materials compare equal to null in Unity and are dropped here.
            Grass.RemoveWhere(m => m == null);
            foreach (Material m in Grass)
                Mark(m);
        }

        private static void Mark(Material m)
        {
            // A material already at GrassQueue records nothing, so OriginalQueue never maps a
            // material to GrassQueue itself.
            if (m.renderQueue == GrassQueue)
                return;
            // Only the first original is kept, so marking again never overwrites it with
            // GrassQueue.
            if (!OriginalQueue.ContainsKey(m))
                OriginalQueue[m] = m.renderQueue;
            m.renderQueue = GrassQueue;
        }

        private static void UnmarkAll()
        {
            foreach (KeyValuePair<Material, int> kv in OriginalQueue)
                if (kv.Key != null && kv.Key.renderQueue == GrassQueue)
                    kv.Key.renderQueue = kv.Value;
            OriginalQueue.Clear();
        }

        // Stereo cameras, and every camera while VR runs, keep their own depth.
        private static bool IsStereo(Camera camera)
        {
            return camera.stereoEnabled || Vr.IsRunning;
        }

        // --- the depth, grass taken off ----------------------------------------------
        // One texture per camera, sized to the camera - reallocated only when it no longer
        // fits, and released once its camera is destroyed.
        private static RTHandle DepthFor(Camera camera, RenderTextureDescriptor desc)
        {
            // The sweep for destroyed cameras runs only once two or more cameras have a texture.
            if (Depths.Count > 1)
            {
                // Collected first because removing from Depths while enumerating it would throw.
                Gone.Clear();
                foreach (Camera c in Depths.Keys)
                    if (c == null)
                        Gone.Add(c);
                foreach (Camera c in Gone)
                {
                    Depths[c]?.Release();
                    Depths.Remove(c);
                }
            }

            Depths.TryGetValue(camera, out RTHandle rt);
            // rt is null for a new camera and is allocated here; an existing texture is replaced
            // only when the descriptor no longer matches.
            RenderingUtils.ReAllocateHandleIfNeeded(ref rt, in desc, FilterMode.Point, TextureWrapMode.Clamp, 1,
                0f, "LightGreen depth without grass");
            Depths[camera] = rt;
            return rt;
        }

        // The opaque geometry below and above the grass queue, drawn as two renderer lists.
        private sealed class PassData
        {
            internal RendererListHandle Below, Above;
        }

        private static TextureHandle Draw(RenderGraph renderGraph, ContextContainer frameData)
        {
            UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();
            // Returning the null handle makes the prefix leave the camera's own depth in place.
            if (cameraData.cameraType != CameraType.Game || cameraData.camera == null || IsStereo(cameraData.camera))
                return TextureHandle.nullHandle;

            // A second request in the same camera render returns the depth drawn by the first;
            // ForgetDrawn clears this at the start of each render.
            if (_drawnCamera != null && _drawnCamera == cameraData.camera)
                return _drawn;

            UniversalRenderingData renderingData = frameData.Get<UniversalRenderingData>();
            UniversalLightData lightData = frameData.Get<UniversalLightData>();

            RenderTextureDescriptor desc = cameraData.cameraTargetDescriptor;
            // No colour format and a 32-bit float depth make this a single-sample, depth-only
            // texture.
            desc.graphicsFormat = GraphicsFormat.None;
            desc.depthStencilFormat = GraphicsFormat.D32_SFloat;
            desc.msaaSamples = 1;
            desc.bindMS = false;
            desc.useMipMap = false;
            desc.autoGenerateMips = false;
            desc.enableRandomWrite = false;
            TextureHandle depthHandle = renderGraph.ImportTexture(DepthFor(cameraData.camera, desc));

            // The depth-normals passes write a colour target too, so one must be bound in a
            // matching format; its contents are never read, so it isn't cleared.
            TextureHandle normalsHandle = renderGraph.CreateTexture(new TextureDesc(desc.width, desc.height)
            {
                format = NormalsFormat,
                name = "LightGreen normals (unused)",
                clearBuffer = false,
            });

            DrawingSettings drawingSettings = RenderingUtils.CreateDrawingSettings(DepthPasses, renderingData, cameraData, lightData, SortingCriteria.CommonOpaque);
            // Two lists leave out exactly the grass queue: with the opaque range 0 to 2500 they
            // cover 0 to 2136 and 2138 to 2500.
            RendererListHandle below = renderGraph.CreateRendererList(new RendererListParams(renderingData.cullResults, drawingSettings,
                new FilteringSettings(new RenderQueueRange(RenderQueueRange.opaque.lowerBound, GrassQueue - 1))));
            RendererListHandle above = renderGraph.CreateRendererList(new RendererListParams(renderingData.cullResults, drawingSettings,
                new FilteringSettings(new RenderQueueRange(GrassQueue + 1, RenderQueueRange.opaque.upperBound))));

            using (IRasterRenderGraphBuilder builder =
                   renderGraph.AddRasterRenderPass<PassData>("LightGreen depth without grass", out PassData data, Sampler))
            {
                data.Below = below;
                data.Above = above;
                builder.UseRendererList(in below);
                builder.UseRendererList(in above);
                builder.SetRenderAttachment(normalsHandle, 0, AccessFlags.Write);
                builder.SetRenderAttachmentDepth(depthHandle, AccessFlags.Write);
                // The pass must always run, whatever the graph makes of the readers of the
                // imported depth.
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);

                builder.SetRenderFunc((PassData d, RasterGraphContext context) =>
                {
                    // The texture outlives the frame, so its old depth is cleared to the far value
                    // before redrawing.
                    context.cmd.ClearRenderTarget(RTClearFlags.Depth, Color.clear, 1f, 0);
                    context.cmd.DrawRendererList(d.Below);
                    context.cmd.DrawRendererList(d.Above);
                });
            }

            _drawnCamera = cameraData.camera;
            _drawn = depthHandle;
            return depthHandle;
        }

        // --- the depth swap around HTrace's generation pass --------------------------
        private static readonly MethodInfo DepthSetter = AccessTools.PropertySetter(typeof(UniversalResourceData), nameof(UniversalResourceData.cameraDepthTexture));

        [HarmonyPatch]
        internal static class HTracePatch
        {
            private static MethodBase TargetMethod()
            {
                Type passType = AccessTools.TypeByName("HTraceAO.Rendering.URP.Passes.GBufferPassURP");
                return passType == null ? null : AccessTools.Method(passType, "RecordRenderGraph");
            }

            // Hands HTrace's pass the grass-free depth while it records.
            private static void Prefix(RenderGraph renderGraph, ContextContainer frameData)
            {
                if (!_active || !_forOcclusion)
                    return;
                try
                {
                    UniversalResourceData resources = frameData.Get<UniversalResourceData>();
                    TextureHandle original = resources.cameraDepthTexture;
                    // With no camera depth this frame there is nothing to swap, and HTrace records
                    // unchanged.
                    if (!original.IsValid())
                        return;
                    TextureHandle drawn = Draw(renderGraph, frameData);
                    if (!drawn.IsValid())
                        return;

                    // Kept before the setter is called, so the finalizer can put it back even if
                    // the call throws.
                    _cameraDepth = original;
                    _swapped = true;
                    DepthSetter.Invoke(resources, new object[] { drawn });
                }
                catch (Exception ex) { Fail(ex); }
            }

            // Whatever happened inside it, the passes after it get the camera's depth
            // back. Returning the exception unchanged keeps it reaching Harmony's own
            // handling.
            private static Exception Finalizer(Exception __exception, ContextContainer frameData)
            {
                if (_swapped)
                {
                    // Cleared before the restore, so a failing restore isn't attempted again on
                    // the next recording.
                    _swapped = false;
                    try
                    {
                        DepthSetter.Invoke(frameData.Get<UniversalResourceData>(), new object[] { _cameraDepth });
                    }
                    catch (Exception ex) { Fail(ex); }
                }
                return __exception;
            }
        }

        // Logged once; the swap then stays off until the game restarts.
        private static void Fail(Exception e)
        {
            if (_failureLogged)
                return;
            // Set before Refresh, so Refresh sees this as unwanted and puts the grass queues back.
            _failureLogged = true;
            Plugin.Log.LogError("The depth without grass failed, so it's off until the game restarts: " + e);
            Refresh();
        }
    }
}
