// Stand-in for the game's dynamic shadow distance: while on, the shadow distance follows the main camera's height
// above the sea every frame (four times the height, 300 m to 3000 m).
using System.Runtime.CompilerServices;
using Assets.Scripts.Flight.Cameras;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Assets.Scripts.Rendering
{
    public class DynamicShadowCascadesScript : MonoBehaviour
    {
        private bool _useDynamicShadowDistance = true;

        private void Start() { ApplyShadowQuality(); }

        private void Update()
        {
            if (_useDynamicShadowDistance) SetDynamicDistance();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyShadowQuality()
        {
            if (_useDynamicShadowDistance) SetDynamicDistance();
        }

        private void SetDynamicDistance()
        {
            Camera camera = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.MainCamera : Camera.main;
            var asset = UniversalRenderPipeline.asset;
            if (camera == null || asset == null) return;
            asset.shadowDistance = Mathf.Clamp(camera.transform.position.y * 4f, 300f, 3000f);
        }
    }
}
