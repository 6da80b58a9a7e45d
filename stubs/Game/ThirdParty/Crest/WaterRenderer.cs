// Stand-in for Crest's water renderer: its detail resolution, LOD count and the simulations it runs; nothing is drawn.
using UnityEngine;

namespace WaveHarmonic.Crest
{
    public class WaterRenderer : MonoBehaviour
    {
        public int LodResolution { get; set; } = 384;
        public int LodLevels { get; set; } = 8;
        public ShadowLod ShadowLod { get; } = new ShadowLod();
        public DynamicWavesLod DynamicWavesLod { get; } = new DynamicWavesLod();
        public FoamLod FoamLod { get; } = new FoamLod();
    }
}
