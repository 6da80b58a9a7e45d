// Stand-in for URP's camera extensions: a camera's URP data (added when missing) and its volume stack update.
namespace UnityEngine.Rendering.Universal
{
    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();

        public static void UpdateVolumeStack(this Camera camera, UniversalAdditionalCameraData cameraData)
            => VolumeManager.instance.Update(VolumeManager.instance.stack, camera.transform, camera.cullingMask);
    }
}
