// Stand-in for the Crest water asset's inputs (LodInput, AnimatedWavesLodInput, RendererLodInputData): a component that
// adds to the water's data at a weight, with the renderer that draws it; wave inputs say how high they can lift.
using UnityEngine;

namespace WaveHarmonic.Crest
{
    public class LodInputData { }

    public class RendererLodInputData : LodInputData
    {
        public Renderer Renderer;
    }

    public class LodInput : MonoBehaviour
    {
        public float Weight { get; set; } = 1f;

        // What the input is drawn from; the stand-in input is drawn by a renderer on its object.
        public T GetData<T>() where T : LodInputData
            => new RendererLodInputData { Renderer = GetComponent<Renderer>() } as T;
    }

    public class AnimatedWavesLodInput : LodInput
    {
        public float MaximumDisplacementVertical { get; set; }
    }
}
