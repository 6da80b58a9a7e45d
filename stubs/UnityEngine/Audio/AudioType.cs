// Stand-in for UnityEngine.AudioType: the audio file formats a request can decode, written from the parts' calls.
namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, VORBIS = 14 }
}
