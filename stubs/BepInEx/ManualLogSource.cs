// Stand-in for BepInEx's log source: writes `[Level:Source] text` to standard output.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// A plain enum numbered 0 to 5 in this stub, unlike BepInEx, whose LogLevel is a flags enum
    /// that also has None and All.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    public class ManualLogSource
    {
        public static event Action<LogLevel, string, string> LogWritten;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var text = data?.ToString();
            System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
            LogWritten?.Invoke(level, SourceName, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
