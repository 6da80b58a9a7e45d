// Stand-in for URP's CameraRenderType: a base camera, or an overlay drawn on top of a base camera's image.
namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }
}
