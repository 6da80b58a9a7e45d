// Stand-in for the SRP volume framework's Volume: a global volume in the scene that holds a profile.
namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public VolumeProfile profile { get; set; }
    }
}
