// Stand-in for BepInEx's logging (not BepInEx's code): named log sources that write every line
// to one static event, Logger.LogWritten, which the host prints.
using System;

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Every log line of every source, formatted "[Level  :    Source] text".</summary>
        public static event Action<string> LogWritten;

        internal static void Write(string level, string source, object data)
        {
            LogWritten?.Invoke($"[{level,-7}:{source,10}] {data}");
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogError(object data) => Logger.Write("Error", SourceName, data);
        public void LogDebug(object data) => Logger.Write("Debug", SourceName, data);
    }
}
