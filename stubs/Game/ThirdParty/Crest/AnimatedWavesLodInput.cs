// Stand-in for a Crest wave input: how far its waves lift the water at most.
using UnityEngine;

namespace WaveHarmonic.Crest
{
    public class AnimatedWavesLodInput : MonoBehaviour
    {
        public float MaximumDisplacementVertical { get; set; }
    }
}
