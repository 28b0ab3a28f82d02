// Stand-in for UnityEngine's static services (Time, Application, Screen): plain state; the host advances Time.
namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static double timeAsDouble { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        // Host hook: starts the next frame, deltaSeconds after the last one. Game time runs at the same rate
        // as unscaled time here.
        public static void Advance(float deltaSeconds)
        {
            frameCount++;
            deltaTime = unscaledDeltaTime = deltaSeconds;
            timeAsDouble += deltaSeconds;
            time = unscaledTime = (float)timeAsDouble;
        }
    }

    public static class Application
    {
        public static string productName { get; set; } = "";
        public static string version { get; set; } = "";
        public static string unityVersion { get; set; } = "";
    }

    public static class Screen
    {
        public static int height => 1080;
    }
}
