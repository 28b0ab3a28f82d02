// The game's part of a hole, as a loaded scene holds it: the objects the plugin's features look for.
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace LightGreen.Host
{
    public static class HoleScene
    {
        /// <summary>Builds the scene's objects while it is the active scene.</summary>
        public static void Build(Scene scene)
        {
            var sun = new GameObject("Directional Light").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.color = new Color(1f, 0.96f, 0.9f);
            sun.intensity = 1.2f;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            RenderSettings.sun = sun;

            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            GameManager.Camera = camera;

            var post = new GameObject("Post Processing").AddComponent<PostProcessingManager>();
            AccessTools.Field(typeof(PostProcessingManager), "baseVolume").SetValue(post, MakeVolume("Base Volume", 0f));
            AccessTools.Field(typeof(PostProcessingManager), "courseVolume").SetValue(post, MakeVolume("Course Volume", 1f));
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
