// Stand-in for the game's GPU-instanced trees: their profile casts shadows as far as trees are drawn.
using System.Runtime.CompilerServices;
using GPUInstancerPro;
using UnityEngine;

namespace Assets.Scripts.Environment.Vegetation
{
    public class GpuiTreeConfigurationScript : MonoBehaviour
    {
        private GPUIProfile _activeProfile;

        private void Awake()
        {
            _activeProfile = ScriptableObject.CreateInstance<GPUIProfile>();
            _activeProfile.name = "Trees";
            var setting = Game.Instance?.Settings?.Quality.Environment.TreeDistance;
            if (setting != null) setting.Changed += OnTreeDistanceChanged;
        }

        private void Start() { OnTreeDistanceChanged(); }

        private void OnDestroy()
        {
            var setting = Game.Instance?.Settings?.Quality.Environment.TreeDistance;
            if (setting != null) setting.Changed -= OnTreeDistanceChanged;
        }

        private void OnTreeDistanceChanged()
        {
            var setting = Game.Instance?.Settings?.Quality.Environment.TreeDistance;
            if (setting != null) SetTreeDistance(setting.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTreeDistance(float treeDistance)
        {
            _activeProfile.customShadowDistance = treeDistance;
            _activeProfile.SetParameterBufferData();
        }
    }
}
