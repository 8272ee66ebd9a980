// Stand-in for BepInEx's log source: each line goes to stdout and is kept where a test can read it.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16
    }

    public sealed class ManualLogSource
    {
        /// <summary>Every line logged by any source, in order.</summary>
        public static readonly List<(LogLevel Level, string Text)> Lines = new List<(LogLevel, string)>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString();
            Lines.Add((level, text));
            System.Console.WriteLine($"[{level,-7}:{SourceName}] {text}");
        }
    }
}
