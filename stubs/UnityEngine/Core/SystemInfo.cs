// Stand-in for UnityEngine.SystemInfo and UnityEngine.Diagnostics.Utils: the machine facts the parts read, and the
// forced crash, which the stand-in records instead of ending the process.
using System;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.VersionString;
    }
}

namespace UnityEngine.Diagnostics
{
    public enum ForcedCrashCategory { AccessViolation, FatalError, Abort, PureVirtualFunction, MonoAbort }

    public static class Utils
    {
        // The crash a caller asked for last; null while none was.
        public static ForcedCrashCategory? LastForcedCrash { get; private set; }

        public static void ForceCrash(ForcedCrashCategory crashCategory)
        {
            LastForcedCrash = crashCategory;
            Debug.LogError("ForceCrash(" + crashCategory + ") called: the stand-in records it and carries on.");
        }
    }
}
