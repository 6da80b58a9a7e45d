// Stand-in for URP's UniversalAdditionalCameraData: a camera's URP settings (anti-aliasing, post-processing, its
// overlay stack) and the previous frame's matrices the pipeline keeps for motion vectors.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        TemporalAA.Settings _taaSettings = new TemporalAA.Settings { quality = TemporalAAQuality.High, contrastAdaptiveSharpening = 0f };

        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public ref TemporalAA.Settings taaSettings => ref _taaSettings;
        public bool renderPostProcessing { get; set; }
        public CameraRenderType renderType { get; set; }
        public List<Camera> cameraStack { get; } = new List<Camera>();
        // True: the pipeline updates the camera's volume stack every frame; false: only when a script asks.
        public bool requiresVolumeFrameworkUpdate { get; set; } = true;

        internal MotionVectorsPersistentData motionVectorsPersistentData { get; } = new MotionVectorsPersistentData();
    }
}
