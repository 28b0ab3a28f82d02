// Stand-in for BepInEx 5's ManualLogSource: prints each line to standard output with its level and source.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName)
        {
            _source = sourceName;
        }

        /// <summary>Prints e.g. "[Info   :LightGreen] text".</summary>
        private void Log(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{_source}] {data}");

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
    }
}
