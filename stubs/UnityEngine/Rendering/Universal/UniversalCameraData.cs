// Stand-in for URP's UniversalCameraData: the camera being rendered.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalCameraData
    {
        public Camera camera;
    }
}
