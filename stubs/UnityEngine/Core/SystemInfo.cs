// Stand-in for UnityEngine.SystemInfo: the machine as the stand-in runs it (no graphics device: nothing is drawn).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceVersion => "Null Device";
        public static RenderingThreadingMode renderingThreadingMode => RenderingThreadingMode.Direct;
        public static int processorCount => System.Environment.ProcessorCount;
    }
}
