// Stand-in for the game's audio listener lookup (Assets.Scripts.Audio.PitchbyDistance.ActiveAudioListener): the
// enabled listener of the scene.
using UnityEngine;

namespace Assets.Scripts.Audio
{
    public class PitchbyDistance : MonoBehaviour
    {
        public static AudioListener ActiveAudioListener => FindFirstObjectByType<AudioListener>();
    }
}
