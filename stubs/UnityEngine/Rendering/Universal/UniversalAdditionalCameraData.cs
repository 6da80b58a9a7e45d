// Stand-in for URP's UniversalAdditionalCameraData: a camera's URP settings.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool requiresVolumeFrameworkUpdate { get; set; } = true;
    }
}
