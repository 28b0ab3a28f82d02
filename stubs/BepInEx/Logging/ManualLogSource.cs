// Stand-in for BepInEx 5's ManualLogSource: prints each line to standard output with its level and source.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>Prints e.g. "[Info   :LightGreen] text".</summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (WriteLock) Console.Out.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
