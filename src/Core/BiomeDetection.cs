/*
 * Works out which course biome the game is showing by reading the paths of its scenes.
 * FromLoadedScenes walks every loaded scene and hands each path to FromScenePath, which maps a
 * path to a Biome value without touching any scene state.
 */
using System;
using UnityEngine.SceneManagement;

namespace LightGreen.Core
{
    /// <summary>
    /// Course biome detection from scene paths.
    /// </summary>
    internal static class BiomeDetection
    {
        internal static Biome FromLoadedScenes()
        {
            Biome biome = Biome.None;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;

                Biome b = FromScenePath(scene.path);
                if (b == Biome.None) continue;
                // A hole biome wins at once; the driving range is only kept as a fallback, so it
                // loses to any course scene loaded alongside it.
                if (b != Biome.DrivingRange) return b;
                biome = b;
            }
            return biome;
        }

        internal static Biome FromScenePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return Biome.None;
            if (path.EndsWith("/Driving range.unity", StringComparison.OrdinalIgnoreCase)) return Biome.DrivingRange;

            int i = path.IndexOf("/Holes/", StringComparison.Ordinal);
            if (i >= 0)
            {
                // For "Assets/Holes/Forest/Hole 3.unity" this skips past "/Holes/", takes "Forest"
                // up to the next slash and returns Forest; a folder with no further slash gives
                // None.
                i += "/Holes/".Length;
                int end = path.IndexOf('/', i);
                if (end < 0) return Biome.None;
                switch (path.Substring(i, end - i))
                {
                    case "Coast":  return Biome.Coast;
                    case "Forest": return Biome.Forest;
                    case "Desert": return Biome.Desert;
                    case "Snow":   return Biome.Snow;
                    case "City":   return Biome.City;
                    default:       return Biome.Unknown;
                }
            }
            return Biome.None;
        }
    }
}
