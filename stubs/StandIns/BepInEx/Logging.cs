/*
 * Stand-in for BepInEx's logging: a named log source that prints `[Level  :    Source] text` to
 * standard output.
 */
using System;

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
