// Stand-in for the Crest water asset's WaterRenderer: the sea, flat at the object's height; the viewer is the main
// camera.
using UnityEngine;
using WaveHarmonic.Crest.Internal;

namespace WaveHarmonic.Crest
{
    public class WaterRenderer : ManagerBehaviour<WaterRenderer>
    {
        public float ViewerHeightAboveWater
            => Camera.main != null ? Camera.main.transform.position.y - transform.position.y : 0f;
    }
}
