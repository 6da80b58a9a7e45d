// Stand-in for UnityEngine.SystemInfo: the graphics device's facts the parts read; the stand-in device is a modern
// one (reversed depth, a 32-bit float depth buffer with stencil).
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static bool usesReversedZBuffer => true;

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
