// Stand-in for URP's AntialiasingQuality: the SMAA quality of a camera.
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingQuality { Low, Medium, High }
}
