// Stand-in for the game's sky set-up: hands Enviro the sky quality preset the game's setting names.
using System.Linq;
using System.Runtime.CompilerServices;
using Enviro;
using UnityEngine;

namespace Assets.Scripts.Environment
{
    public class VolumetricEnvironment : MonoBehaviour
    {
        private EnviroManager _enviroManager;

        private void Awake()
        {
            _enviroManager = FindFirstObjectByType<EnviroManager>();
            var setting = Game.Instance?.Settings?.Quality.Environment.CloudQuality;
            if (setting != null) setting.Changed += ApplyQualitySettings;
        }

        private void Start() { ApplyQualitySettings(); }

        private void OnDestroy()
        {
            var setting = Game.Instance?.Settings?.Quality.Environment.CloudQuality;
            if (setting != null) setting.Changed -= ApplyQualitySettings;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyQualitySettings()
        {
            var settings = _enviroManager?.Quality?.Settings;
            var wanted = (string)Game.Instance?.Settings?.Quality.Environment.CloudQuality.Value;
            var quality = settings?.Qualities.FirstOrDefault(q => q != null && q.name == wanted);
            if (quality != null) settings.defaultQuality = quality;
        }
    }
}
