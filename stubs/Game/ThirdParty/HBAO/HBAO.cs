// Stand-in for the HBAO asset's volume effect (horizon-based ambient occlusion): its settings; nothing is drawn.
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
        public VolumeParameter<bool> temporalFilterEnabled = new VolumeParameter<bool>(false);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 4f);

        public bool IsActive() => active && intensity.value > 0f;
    }
}
