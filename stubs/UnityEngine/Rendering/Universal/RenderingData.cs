// Stand-in for URP's RenderingData: what a renderer feature gets for the camera being rendered.
namespace UnityEngine.Rendering.Universal
{
    public struct RenderingData
    {
        internal Camera Camera;
    }
}
