// Stand-in for the Crest water asset's WaterRenderer: the sea, flat at the object's height; the viewer is the main
// camera; its detail resolution, LOD count and the simulations it runs (nothing is drawn).
using UnityEngine;
using WaveHarmonic.Crest.Internal;

namespace WaveHarmonic.Crest
{
    public class WaterRenderer : ManagerBehaviour<WaterRenderer>
    {
        public float ViewerHeightAboveWater
            => Camera.main != null ? Camera.main.transform.position.y - transform.position.y : 0f;

        public int LodResolution { get; set; } = 384;
        public int LodLevels { get; set; } = 8;
        public ShadowLod ShadowLod { get; } = new ShadowLod();
        public DynamicWavesLod DynamicWavesLod { get; } = new DynamicWavesLod();
        public FoamLod FoamLod { get; } = new FoamLod();
    }
}
