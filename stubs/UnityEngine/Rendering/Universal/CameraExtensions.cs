// Stand-in for URP's camera extension methods.
namespace UnityEngine.Rendering.Universal
{
    public static class CameraExtensions
    {
        // The camera's URP data, added with the defaults when it has none yet.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.TryGetComponent(out UniversalAdditionalCameraData data) ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();

        public static void UpdateVolumeStack(this Camera camera, UniversalAdditionalCameraData cameraData)
        {
            VolumeManager.instance.Update();
        }
    }
}
