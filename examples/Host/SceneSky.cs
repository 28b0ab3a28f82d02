// The sky's part of a hole: the skybox material, the ambient light and fog the time of day and the
// weather start from, the game's wind the weather drifts with, the ground rain splashes on, and
// URP's particle shader the weather's particles are drawn with.
using UnityEngine;
using UnityEngine.Rendering;

namespace LightGreen.Host
{
    internal static class SceneSky
    {
        private const string ParticleShader = "Universal Render Pipeline/Particles/Unlit";

        internal static void Build()
        {
            Shader skyShader = Shader.Create("Skybox/Course Sky",
                ("_SkyColor", ShaderPropertyType.Color), ("_HorizonColor", ShaderPropertyType.Color),
                ("_SunGradientColor", ShaderPropertyType.Color), ("_Cutoff", ShaderPropertyType.Range),
                ("_StarsExposure", ShaderPropertyType.Float), ("_SunSize", ShaderPropertyType.Range),
                ("_MoonCycle", ShaderPropertyType.Range), ("_LightFuzziness", ShaderPropertyType.Range),
                ("_SunScatterIntensity", ShaderPropertyType.Float), ("_SunDirection", ShaderPropertyType.Vector));
            var sky = new Material(skyShader) { name = "Course Sky" };
            sky.SetColor("_SkyColor", new Color(0.3f, 0.55f, 0.95f));
            sky.SetColor("_HorizonColor", new Color(0.75f, 0.85f, 0.95f));
            sky.SetColor("_SunGradientColor", new Color(1f, 0.9f, 0.75f));
            sky.SetFloat("_Cutoff", 0.6f);
            sky.SetFloat("_StarsExposure", 0f);
            sky.SetFloat("_SunSize", 0.04f);
            sky.SetFloat("_MoonCycle", 0f);
            sky.SetFloat("_LightFuzziness", 0.2f);
            sky.SetFloat("_SunScatterIntensity", 1f);
            sky.SetVector("_SunDirection", new Vector4(0.32f, 0.77f, -0.56f, 0f));
            RenderSettings.skybox = sky;

            var ambient = new SphericalHarmonicsL2();
            ambient.AddAmbientLight(new Color(0.45f, 0.5f, 0.6f));
            RenderSettings.ambientProbe = ambient;
            RenderSettings.fogColor = new Color(0.7f, 0.78f, 0.86f);
            RenderSettings.fogStartDistance = 80f;
            RenderSettings.fogEndDistance = 600f;

            WindManager.CurrentWindDirection = new Vector3(0.8f, 0f, 0.6f);
            WindManager.CurrentWindSpeed = 12f;
            Physics.groundHeight = 0f;

            Shader.Create(ParticleShader, ("_BaseMap", ShaderPropertyType.Texture),
                ("_BaseColor", ShaderPropertyType.Color));
        }
    }
}
