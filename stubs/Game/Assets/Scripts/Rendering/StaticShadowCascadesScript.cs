// Stand-in for the designer's fixed shadow set-up: a short distance in two cascades for close-up crafts.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Assets.Scripts.Rendering
{
    public class StaticShadowCascadesScript : MonoBehaviour
    {
        private void Start() { ApplySettings(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplySettings()
        {
            var asset = UniversalRenderPipeline.asset;
            if (asset == null) return;
            asset.shadowDistance = 150f;
            asset.shadowCascadeCount = 2;
        }
    }
}
