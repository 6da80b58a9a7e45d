// Stand-in for URP's MotionBlur volume effect: its settings, kept for the volume stack; nothing is drawn.
namespace UnityEngine.Rendering.Universal
{
    public sealed class MotionBlur : VolumeComponent
    {
        public VolumeParameter<MotionBlurMode> mode = new VolumeParameter<MotionBlurMode>(MotionBlurMode.CameraOnly);
        public VolumeParameter<MotionBlurQuality> quality = new VolumeParameter<MotionBlurQuality>(MotionBlurQuality.Low);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter clamp = new ClampedFloatParameter(0.05f, 0f, 0.2f);
    }
}
