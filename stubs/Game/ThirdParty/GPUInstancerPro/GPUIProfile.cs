// Stand-in for GPU Instancer Pro's rendering profile: shadow culling settings, copied into its parameter buffer when
// asked (what the GPU would draw with).
using UnityEngine;

namespace GPUInstancerPro
{
    public class GPUIProfile : ScriptableObject
    {
        public bool isShadowDistanceCulling;
        public float customShadowDistance;

        internal (bool Culling, float ShadowDistance) ParameterBuffer;

        public void SetParameterBufferData() { ParameterBuffer = (isShadowDistanceCulling, customShadowDistance); }
    }
}
