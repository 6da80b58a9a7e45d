// Stand-in for BepInEx's logging (log levels, log sources, the console and LogOutput.log), written from the parts' calls.
using System;
using System.IO;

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

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        private static readonly object Lock = new object();
        private static string _logFile;
        internal static readonly ManualLogSource Loader = new ManualLogSource("BepInEx");

        /// <summary>Raised after each message is written: level, source name, message.</summary>
        public static event Action<LogLevel, string, string> LogWritten;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void StartLogFile(string path)
        {
            lock (Lock)
            {
                _logFile = path;
                File.WriteAllText(path, "");
            }
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string message = data?.ToString() ?? "";
            string line = "[" + LevelName(level).PadRight(7) + ":" + source + "] " + message;
            lock (Lock)
            {
                // Every level reaches the console and the log file here; BepInEx's console and
                // disk listeners drop the levels their settings leave out.
                Console.WriteLine(line);
                if (_logFile != null)
                    File.AppendAllText(_logFile, line + Environment.NewLine);
            }
            LogWritten?.Invoke(level, source, message);
        }

        // The most severe level of a combined value names the line.
        private static string LevelName(LogLevel level)
        {
            for (var l = LogLevel.Fatal; l <= LogLevel.Debug; l = (LogLevel)((int)l << 1))
                if ((level & l) != 0)
                    return l.ToString();
            return level.ToString();
        }
    }
}
