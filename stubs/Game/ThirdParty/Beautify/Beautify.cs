// Stand-in for Beautify's volume component: the post-processing settings a volume overrides; nothing is drawn.
using UnityEngine.Rendering;

namespace Beautify.Universal
{
    public class Beautify : VolumeComponent
    {
        public BoolParameter disabled = new BoolParameter(false);
        public BoolParameter turboMode = new BoolParameter(false);
        public BoolParameter downsampling = new BoolParameter(false);
        public BoolParameter bloomQuickerBlur = new BoolParameter(false);
        public ClampedFloatParameter sunFlaresIntensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter lensDirtIntensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter anamorphicFlaresIntensity = new ClampedFloatParameter(0f, 0f, 10f);
        public ClampedFloatParameter chromaticAberrationIntensity = new ClampedFloatParameter(0f, 0f, 0.1f);
        public BoolParameter depthOfField = new BoolParameter(false);
    }
}
