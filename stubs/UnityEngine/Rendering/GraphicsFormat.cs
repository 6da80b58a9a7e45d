// Stand-in for UnityEngine.Experimental.Rendering's GraphicsFormat and DefaultFormat: the formats SystemInfo names.
namespace UnityEngine.Experimental.Rendering
{
    public enum DefaultFormat { LDR, HDR, DepthStencil }

    public enum GraphicsFormat { None, R8G8B8A8_SRGB, B10G11R11_UFloatPack32, D32_SFloat_S8_UInt }
}
