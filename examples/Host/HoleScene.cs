// The game's part of a hole, as a loaded scene holds it: the objects the plugin's features look for.
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace LightGreen.Host
{
    public static class HoleScene
    {
        /// <summary>The hole's own sun, as the scene brings it.</summary>
        public static readonly Quaternion SunRotation = Quaternion.Euler(50f, -30f, 0f);
        public static readonly Color SunColor = new Color(1f, 0.96f, 0.9f);
        public const float SunIntensity = 1.2f;

        /// <summary>Builds the scene's objects while it is the active scene.</summary>
        public static void Build(Scene scene)
        {
            var sun = new GameObject("Directional Light").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.color = SunColor;
            sun.intensity = SunIntensity;
            sun.transform.rotation = SunRotation;
            RenderSettings.sun = sun;

            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            GameManager.Camera = camera;

            var post = new GameObject("Post Processing").AddComponent<PostProcessingManager>();
            AccessTools.Field(typeof(PostProcessingManager), "baseVolume").SetValue(post, MakeVolume("Base Volume", 0f));
            AccessTools.Field(typeof(PostProcessingManager), "courseVolume").SetValue(post, MakeVolume("Course Volume", 1f));
            SceneLook.Build();
            SceneSky.Build();
            SceneLights.Build(scene);
            SceneHud.Build();
            SceneChat.Build();
        }

        private static Volume MakeVolume(string name, float priority)
        {
            var volume = new GameObject(name).AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = priority;
            volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            return volume;
        }
    }
}
