// Stand-in for the HBAO asset's volume effect (horizon-based ambient occlusion): its settings; nothing is drawn.
using UnityEngine.Rendering;

namespace HorizonBasedAmbientOcclusion.Universal
{
    public class HBAO : VolumeComponent
    {
        public enum Quality { Lowest, Low, Medium, High, Highest }
        public enum Resolution { Full, Half }
        public enum BlurType { None, Narrow, Medium, Wide, ExtraWide }

        public VolumeParameter<Quality> quality = new VolumeParameter<Quality>(Quality.Medium);
        public VolumeParameter<Resolution> resolution = new VolumeParameter<Resolution>(Resolution.Full);
        public VolumeParameter<BlurType> blurType = new VolumeParameter<BlurType>(BlurType.Medium);
    }
}
