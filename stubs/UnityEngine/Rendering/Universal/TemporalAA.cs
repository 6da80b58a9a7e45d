// Stand-in for URP's TemporalAA settings: a camera's TAA quality and its contrast-adaptive sharpening.
namespace UnityEngine.Rendering.Universal
{
    public static class TemporalAA
    {
        public struct Settings
        {
            public TemporalAAQuality quality;
            public float contrastAdaptiveSharpening;
        }
    }
}
