// Stand-in for URP's AntialiasingMode: a camera's post-process anti-aliasing.
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
}
