// Stand-in for UnityEngine.Debug and Application: the engine's log (raised on Application.logMessageReceived, where
// the loader picks it up) and the application facts the parts read.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { WindowsEditor = 7, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Debug
    {
        public static void Log(object message) => Raise(message?.ToString(), "", LogType.Log);
        public static void LogWarning(object message) => Raise(message?.ToString(), "", LogType.Warning);
        public static void LogError(object message) => Raise(message?.ToString(), "", LogType.Error);
        public static void LogException(Exception e) => Raise(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);

        static void Raise(string message, string stack, LogType type)
        {
            if (Application.LogHandlers == null) Console.WriteLine("[Unity] " + message);
            else Application.LogHandlers(message, stack, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        internal static LogCallback LogHandlers;
        public static event LogCallback logMessageReceived { add { LogHandlers += value; } remove { LogHandlers -= value; } }

        public static string version { get; internal set; } = "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName { get; internal set; } = "Game";
        public static string companyName { get; internal set; } = "Game";
        /// <summary>
        /// Any Unix-like system, macOS included, counts as LinuxPlayer here, and the editor value
        /// is never returned, unlike Unity.
        /// </summary>
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Unix ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
        public static string persistentDataPath { get; internal set; } = "";
        public static string consoleLogPath { get; internal set; } = "";
        public static string dataPath { get; internal set; } = "";
        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying => true;
        /// <summary>
        /// This only logs the address, where Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }
}
