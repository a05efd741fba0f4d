// Stand-in for BepInEx's logging (BepInEx.Logging): log sources that print `[Level  :Source] text` lines to standard
// output (through UnityEngine.Engine.Print). Written for this project.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        static readonly object _lock = new object();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        public static string Format(LogLevel level, string source, object data) => $"[{level,-7}:{source}] {data}";
        /// <summary>
        /// Prints straight to standard output; BepInEx instead passes each log event to its
        /// registered listeners.
        /// </summary>
        internal static void Write(LogLevel level, string source, object data)
        {
            var line = Format(level, source, data);
            lock (_lock) { UnityEngine.Engine.Print(line); Console.Out.Flush(); }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
