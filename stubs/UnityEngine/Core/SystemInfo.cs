// Stand-in for UnityEngine.SystemInfo and UnityEngine.Diagnostics.Utils: the machine and graphics device facts the parts
// read (the stand-in device is a modern one: reversed depth, a 32-bit float depth buffer with stencil), and the forced
// crash, which the stand-in records (and, as Unity's crash handler does, writes with the calling stack into the player
// log) instead of ending the process.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static bool usesReversedZBuffer => true;
        // The stand-in engine draws nothing, so it runs without a graphics device.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static string operatingSystem => Environment.OSVersion.VersionString;
        public static string graphicsDeviceVersion => "Null Device";
        public static Rendering.RenderingThreadingMode renderingThreadingMode => Rendering.RenderingThreadingMode.Direct;
        public static int processorCount => Environment.ProcessorCount;

        public static GraphicsFormat GetGraphicsFormat(DefaultFormat format)
        {
            switch (format)
            {
                case DefaultFormat.LDR: return GraphicsFormat.R8G8B8A8_SRGB;
                case DefaultFormat.HDR: return GraphicsFormat.B10G11R11_UFloatPack32;
                case DefaultFormat.DepthStencil: return GraphicsFormat.D32_SFloat_S8_UInt;
                default: return GraphicsFormat.None;
            }
        }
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
            if (!string.IsNullOrEmpty(Application.consoleLogPath))
                System.IO.File.AppendAllText(Application.consoleLogPath, "Crash!!!\nForceCrash(" + crashCategory + ") from:\n"
                    + Environment.StackTrace + "\n========== END OF STACKTRACE ===========\n");
            Debug.LogError("ForceCrash(" + crashCategory + ") called: the stand-in records it and carries on.");
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Direct3D12 = 18, Vulkan = 21 }
}
