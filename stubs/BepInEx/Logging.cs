// Stand-in of the mod loader's (BepInEx) logging: named log sources that write "[Level:Source] message"
// lines to the console, and keep every entry where a test can read it (Logger.Entries).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object? data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object? Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level}:{Source.SourceName}] {Data}";
    }

    public static class Logger
    {
        private static readonly List<LogEventArgs> _entries = new();

        /// <summary>A copy of every entry logged so far, oldest first.</summary>
        public static LogEventArgs[] Entries { get { lock (_entries) return _entries.ToArray(); } }

        /// <summary>
        /// Unlike BepInEx, which also adds the new source to Logger.Sources for its listeners, this
        /// stub only constructs it.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogEventArgs entry)
        {
            lock (_entries) _entries.Add(entry);
            // This stub prints every level, where BepInEx passes entries to listeners that filter
            // by configured levels.
            Console.WriteLine(entry.ToString());
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object? data) => Logger.Write(new LogEventArgs(data, level, this));
        public void LogError(object? data) => Log(LogLevel.Error, data);
        public void LogWarning(object? data) => Log(LogLevel.Warning, data);
        public void LogMessage(object? data) => Log(LogLevel.Message, data);
        public void LogInfo(object? data) => Log(LogLevel.Info, data);
        public void LogDebug(object? data) => Log(LogLevel.Debug, data);
    }
}
