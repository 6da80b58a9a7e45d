// Stand-in for UnityEngine.Rendering's threading and lighting enums the parts print.
namespace UnityEngine.Rendering
{
    public enum RenderingThreadingMode { Direct, SingleThreaded, MultiThreaded, LegacyJobified, NativeGraphicsJobs }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
