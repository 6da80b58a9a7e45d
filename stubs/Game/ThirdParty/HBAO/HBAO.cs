// Stand-in for HBAO's volume component: the ambient occlusion settings a volume overrides.
using UnityEngine.Rendering;

namespace HorizonBasedAmbientOcclusion.Universal
{
    public class HBAO : VolumeComponent
    {
        public enum Quality { Lowest, Low, Medium, High, Highest }
        public enum Resolution { Full, Half }
        public enum PerPixelNormals { Camera, Reconstruct2Samples, Reconstruct4Samples }
        public enum BlurType { None, Narrow, Medium, Wide, ExtraWide }

        public VolumeParameter<Quality> quality = new VolumeParameter<Quality>(Quality.Medium);
        public VolumeParameter<Resolution> resolution = new VolumeParameter<Resolution>(Resolution.Full);
        public VolumeParameter<PerPixelNormals> perPixelNormals = new VolumeParameter<PerPixelNormals>(PerPixelNormals.Camera);
        public VolumeParameter<BlurType> blurType = new VolumeParameter<BlurType>(BlurType.Medium);
        public BoolParameter temporalFilterEnabled = new BoolParameter(false);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 4f);

        public bool IsActive() => active && intensity.value > 0f;
    }
}
