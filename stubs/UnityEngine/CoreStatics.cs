// Stand-in for UnityEngine's static services (Time, Application, Screen, Debug): plain state; the host advances Time.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static double timeAsDouble { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;

        // Host hook: starts the next frame, deltaSeconds of unscaled time after the last one.
        public static void Advance(float deltaSeconds)
        {
            frameCount++;
            unscaledDeltaTime = deltaSeconds;
            unscaledTimeAsDouble += deltaSeconds;
            unscaledTime = (float)unscaledTimeAsDouble;
            realtimeSinceStartup = unscaledTime;
            deltaTime = deltaSeconds * timeScale;
            timeAsDouble += deltaTime;
            time = (float)timeAsDouble;
        }
    }

    public static class Application
    {
        public static string productName { get; set; } = "";
        public static string version { get; set; } = "";
        public static string unityVersion { get; set; } = "6000.0.0f1";
        public static bool isPlaying { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}
