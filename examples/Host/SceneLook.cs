// The objects of a hole that the look features find: renderers with the toon and water shaders, a terrain with its
// glitter and its grass, the URP pipeline asset with its shadow settings, and HTrace AO's GBuffer pass that records
// for the game camera. The "show" lines that read what the features changed on them are here too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HTraceAO.Rendering.URP.Infrastructure;
using HTraceAO.Rendering.URP.Passes;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace LightGreen.Host
{
    internal static class SceneLook
    {
        /// <summary>HTrace AO's pass that reads the camera depth; its renderer feature keeps it, not a scene.</summary>
        private static readonly GBufferPassURP AoPass = new GBufferPassURP();

        private static readonly FieldInfo GrassMaterial = AccessTools.Field(typeof(TerrainGrassRenderer), "materialInstance");

        private static Material _toon, _water, _terrain;

        /// <summary>What the last "ao" event saw: the depth the pass read, whether the camera depth was put back, passes run.</summary>
        private static string _aoDepth = "nothing yet";
        private static bool _depthPutBack;
        private static int _aoPasses;

        internal static void Build()
        {
            // The project's pipeline asset is loaded once and outlives the scenes.
            if (GraphicsSettings.defaultRenderPipeline == null)
            {
                var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
                asset.name = "URP High";
                GraphicsSettings.defaultRenderPipeline = asset;
            }

            // The course's own grading, which the overlay starts from.
            var course = (Volume)AccessTools.Field(typeof(PostProcessingManager), "courseVolume").GetValue(PostProcessingManager.Instance);
            course.sharedProfile.Add<ColorAdjustments>().contrast.Override(10f);

            _toon = MakeRenderer("Tree", Toon(),
                ("_1st_ShadeColor", new Color(0.45f, 0.5f, 0.4f)), ("_2nd_ShadeColor", new Color(0.3f, 0.35f, 0.3f)));
            _water = MakeRenderer("Pond", Shader.Create("Water 2.0",
                ("_SpecularColor", ShaderPropertyType.Color), ("_Color", ShaderPropertyType.Color), ("_FresnelColor", ShaderPropertyType.Color)),
                ("_SpecularColor", new Color(0.2f, 0.2f, 0.2f)), ("_Color", new Color(0.2f, 0.45f, 0.55f, 0.8f)),
                ("_FresnelColor", new Color(0.5f, 0.7f, 0.8f)));

            var ground = new GameObject("Terrain");
            _terrain = new Material(Shader.Create("Terrain", ("_GlitterStrength", ShaderPropertyType.Float))) { name = "Terrain" };
            _terrain.SetFloat("_GlitterStrength", 0.5f);
            ground.AddComponent<Terrain>().materialTemplate = _terrain;
            ground.AddComponent<TerrainGrassRenderer>().material = new Material(Shader.Create("Grass")) { name = "Grass" };
        }

        /// <summary>The game's toon shader, with the shade colours MaterialTuner tunes and the emissive channel the glows switch on.</summary>
        internal const string ToonShader = "Custom/ToonShader";

        internal static Shader Toon() => Shader.Create(ToonShader,
            ("_1st_ShadeColor", ShaderPropertyType.Color), ("_2nd_ShadeColor", ShaderPropertyType.Color),
            ("_BaseColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
            ("_EmissiveEnable", ShaderPropertyType.Float), ("_EmissiveColor", ShaderPropertyType.Color),
            ("_EmissiveTex", ShaderPropertyType.Texture));

        private static Material MakeRenderer(string name, Shader shader, params (string property, Color value)[] colours)
        {
            var material = new Material(shader) { name = name };
            foreach (var (property, value) in colours) material.SetColor(property, value);
            new GameObject(name).AddComponent<MeshRenderer>().sharedMaterial = material;
            return material;
        }

        /// <summary>The terrain's grass readies its material and draws its batch, as it does each frame.</summary>
        internal static void DrawGrass()
        {
            foreach (TerrainGrassRenderer grass in Object.FindObjectsByType<TerrainGrassRenderer>(FindObjectsSortMode.None))
            {
                grass.UpdateRenderParams();
                new TerrainGrassRenderer.LodBatchJobData { renderer = grass }.Render();
            }
        }

        /// <summary>The game camera's render graph reaches HTrace AO's GBuffer pass, which reads the camera depth; then the graph runs.</summary>
        internal static void RenderAo()
        {
            var graph = new RenderGraph();
            using var frame = new ContextContainer();
            TextureHandle depth = graph.ImportTexture(new RTHandle());
            UniversalResourceData resources = frame.Create<UniversalResourceData>();
            // Set by URP itself; its setter isn't public.
            AccessTools.PropertySetter(typeof(UniversalResourceData), "cameraDepthTexture").Invoke(resources, new object[] { depth });
            UniversalCameraData camera = frame.Create<UniversalCameraData>();
            camera.camera = GameManager.Camera;
            camera.cameraType = CameraType.Game;
            camera.cameraTargetDescriptor = new RenderTextureDescriptor(1920, 1080);
            frame.Create<UniversalRenderingData>();
            frame.Create<UniversalLightData>();

            AoPass.RecordRenderGraph(graph, frame);
            _aoDepth = !AoPass.lastCameraDepth.IsValid() ? "no depth"
                : AoPass.lastCameraDepth.Equals(depth) ? "the camera depth" : "another depth";
            _depthPutBack = resources.cameraDepthTexture.Equals(depth);
            _aoPasses = graph.Execute();
        }

        /// <summary>The game applying its graphics settings writes its quality's shadow resolution into the pipeline asset.</summary>
        internal static void SetShadowResolution(string resolution)
        {
            if (resolution.Length > 0 && UniversalRenderPipeline.asset != null)
                UniversalRenderPipeline.asset.mainLightShadowmapResolution = int.Parse(resolution, CultureInfo.InvariantCulture);
        }

        internal static string Volumes() => string.Join("; ", Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)
            .OrderBy(v => v.priority)
            .Select(v => $"{v.name} {v.priority:0} {(v.enabled ? "on" : "off")} weight {v.weight:0.##}{Overrides(v.sharedProfile)}"));

        /// <summary>The active components of a profile, each with its overridden parameters.</summary>
        private static string Overrides(VolumeProfile profile)
        {
            if (profile == null) return "";
            var parts = new List<string>();
            foreach (VolumeComponent component in profile.components)
            {
                if (component == null || !component.active) continue;
                var set = component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(f => f.GetValue(component) is VolumeParameter p && p.overrideState)
                    .Select(f => f.Name + " " + Format(f.FieldType.GetProperty("value").GetValue(f.GetValue(component))))
                    .ToList();
                if (set.Count > 0) parts.Add($"{component.GetType().Name}({string.Join(", ", set)})");
            }
            return parts.Count == 0 ? "" : ": " + string.Join(" ", parts);
        }

        private static string Format(object value) => value switch
        {
            float f => f.ToString("0.###", CultureInfo.InvariantCulture),
            Color c => Format(c),
            null => "none",
            _ => value.ToString()
        };

        private static string Format(Color c) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", c.r, c.g, c.b);

        internal static string Materials()
        {
            if (_toon == null) return "none";
            return $"{_toon.name} (toon) shades {Format(_toon.GetColor("_1st_ShadeColor"))} {Format(_toon.GetColor("_2nd_ShadeColor"))}; "
                   + $"{_water.name} (water) specular {Format(_water.GetColor("_SpecularColor"))}, colour {Format(_water.GetColor("_Color"))}, "
                   + $"fresnel {Format(_water.GetColor("_FresnelColor"))}; {_terrain.name} glitter {Format(_terrain.GetFloat("_GlitterStrength"))}";
        }

        internal static string Shadows()
        {
            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            return asset == null ? "no pipeline asset"
                : $"{asset.name}: {asset.mainLightShadowmapResolution} px, {Format(asset.shadowDistance)} m, cascades "
                  + $"{Format(asset.cascade2Split)} / {asset.cascade3Split} / {asset.cascade4Split}";
        }

        internal static string Grass() => string.Join("; ", Object.FindObjectsByType<TerrainGrassRenderer>(FindObjectsSortMode.None)
            .Select(g => GrassMaterial.GetValue(g) is Material m && m != null
                ? $"{g.name}: {g.renderedBatches} batches drawn, material {m.name} queue {m.renderQueue}"
                : $"{g.name}: {g.renderedBatches} batches drawn, no material yet"));

        internal static string AmbientOcclusion()
        {
            HTraceAOVolume ao = null;
            Volume volume = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)
                .FirstOrDefault(v => v.sharedProfile != null && v.sharedProfile.TryGet(out ao));
            string state = volume == null ? "no HTrace volume"
                : $"HTrace volume {(volume.enabled ? "on" : "off")} (intensity {Format(ao.Intensity.value)}, {ao.GTAOResolution.value}, {ao.GTAOStepCount.value} steps)";
            Texture occlusion = Shader.GetGlobalTexture("_ScreenSpaceOcclusionTexture");
            return $"{state}; occlusion texture {(occlusion == null ? "none" : occlusion == Texture2D.whiteTexture ? "white" : occlusion.name)}; "
                   + $"the GBuffer pass read {_aoDepth}, the camera depth after it is {(_depthPutBack ? "its own" : "changed")}, {_aoPasses} passes drawn";
        }
    }
}
