// Stand-in for the Beautify asset's volume effect: the settings the game and the parts set; nothing is drawn.
using UnityEngine.Rendering;

namespace Beautify.Universal
{
    public class Beautify : VolumeComponent
    {
        public enum TonemapOperator { Linear, ACES, ACESFitted, HejlBurgessDawson }
        public enum DoFFocusMode { FixedDistance, AutoFocus, FollowTarget }
        public enum SunFlaresDepthOcclusionMode { None, Simple, Smooth }

        public VolumeParameter<bool> disabled = new VolumeParameter<bool>(false);
        public VolumeParameter<bool> turboMode = new VolumeParameter<bool>(false);
        public VolumeParameter<bool> downsampling = new VolumeParameter<bool>(false);
        public VolumeParameter<float> sharpenIntensity = new VolumeParameter<float>(0f);
        public VolumeParameter<bool> bloomQuickerBlur = new VolumeParameter<bool>(false);
        public VolumeParameter<bool> bloomAntiflicker = new VolumeParameter<bool>(false);
        public VolumeParameter<int> bloomResolution = new VolumeParameter<int>(1);
        public VolumeParameter<float> anamorphicFlaresIntensity = new VolumeParameter<float>(0f);
        public VolumeParameter<bool> anamorphicFlaresAntiflicker = new VolumeParameter<bool>(false);
        public ClampedFloatParameter sunFlaresIntensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter lensDirtIntensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter chromaticAberrationIntensity = new ClampedFloatParameter(0f, 0f, 0.1f);
        public VolumeParameter<SunFlaresDepthOcclusionMode> sunFlaresDepthOcclusionMode = new VolumeParameter<SunFlaresDepthOcclusionMode>(SunFlaresDepthOcclusionMode.None);
        public VolumeParameter<TonemapOperator> tonemap = new VolumeParameter<TonemapOperator>(TonemapOperator.Linear);
        public VolumeParameter<float> colorTemp = new VolumeParameter<float>(6550f);
        public VolumeParameter<float> colorTempBlend = new VolumeParameter<float>(0f);
        public VolumeParameter<float> vignettingOuterRing = new VolumeParameter<float>(0f);
        public VolumeParameter<bool> eyeAdaptation = new VolumeParameter<bool>(false);
        public VolumeParameter<bool> depthOfField = new VolumeParameter<bool>(false);
        public VolumeParameter<DoFFocusMode> depthOfFieldFocusMode = new VolumeParameter<DoFFocusMode>(DoFFocusMode.FixedDistance);
        public VolumeParameter<float> depthOfFieldAutofocusMinDistance = new VolumeParameter<float>(0f);
        public VolumeParameter<float> depthOfFieldAutofocusMaxDistance = new VolumeParameter<float>(1000f);
        public VolumeParameter<bool> depthOfFieldUsePhysicalCamera = new VolumeParameter<bool>(false);
        public VolumeParameter<float> depthOfFieldFocalLength = new VolumeParameter<float>(0.05f);
        public VolumeParameter<float> depthOfFieldAperture = new VolumeParameter<float>(2.8f);
        public VolumeParameter<bool> depthOfFieldForegroundBlur = new VolumeParameter<bool>(true);
        public VolumeParameter<bool> depthOfFieldBokeh = new VolumeParameter<bool>(true);
    }
}
