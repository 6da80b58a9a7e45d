// Stand-in for the game's water set-up: the Crest water renderer's detail by the game's water quality (0 to 2).
using System.Runtime.CompilerServices;
using Jundroo.Common.Settings;
using UnityEngine;
using WaveHarmonic.Crest;

namespace Assets.Scripts.Environment.Water
{
    public class CrestWaterConfigurationScript : MonoBehaviour
    {
        private Setting<int> _waterQualitySetting;

        private void Awake()
        {
            _waterQualitySetting = Game.Instance?.Settings?.Quality.Environment.WaterQuality;
            if (_waterQualitySetting != null) _waterQualitySetting.Changed += ApplyQualitySettings;
        }

        private void Start() { ApplyQualitySettings(); }

        private void OnDestroy()
        {
            if (_waterQualitySetting != null) _waterQualitySetting.Changed -= ApplyQualitySettings;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyQualitySettings()
        {
            var water = FindFirstObjectByType<WaterRenderer>();
            if (water == null || _waterQualitySetting == null) return;
            int level = Mathf.Clamp(_waterQualitySetting.Value, 0, 2);
            water.LodResolution = new[] { 256, 320, 384 }[level];
            water.LodLevels = new[] { 6, 7, 8 }[level];
            water.ShadowLod.Enabled = level > 0;
            water.DynamicWavesLod.SimulationFrequency = new[] { 30, 45, 60 }[level];
            water.FoamLod.SimulationFrequency = new[] { 20, 30, 30 }[level];
        }
    }
}
