// Stand-in for BepInEx's logging (BepInEx.Logging): log sources that print `[Level  :Source] text` lines to standard
// output (through UnityEngine.Engine.Print) and hand each line to Logger.LineLogged. Written for this project.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        static readonly object _lock = new object();
        public static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();
        public static event Action<string> LineLogged;
        public static bool ToConsole = true;
        public static ManualLogSource CreateLogSource(string sourceName) { var s = new ManualLogSource(sourceName); lock (_lock) Sources.Add(s); return s; }
        internal static void Remove(ManualLogSource s) { lock (_lock) Sources.Remove(s); }
        public static string Format(LogLevel level, string source, object data) => $"[{level,-7}:{source}] {data}";
        internal static void Write(LogLevel level, string source, object data)
        {
            var line = Format(level, source, data);
            lock (_lock)
            {
                if (ToConsole) { UnityEngine.Engine.Print(line); Console.Out.Flush(); }
                LineLogged?.Invoke(line);
            }
        }
    }

    public class ManualLogSource : IDisposable
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); LogEvent?.Invoke(this, new LogEventArgs(data, level, this)); }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Remove(this);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => Logger.Format(Level, Source?.SourceName, Data);
    }
}
