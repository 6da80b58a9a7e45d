// Stand-in for UnityEngine.Rendering.Volume: a global volume whose profile feeds the volume stack.
namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;

        public VolumeProfile profile { get { return sharedProfile; } set { sharedProfile = value; } }
    }
}
