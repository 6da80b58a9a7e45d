// Stand-in for Enviro's sky manager: the quality presets (the one in use and all of them) and the volumetric cloud
// settings; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace Enviro
{
    public class EnviroManager : EnviroManagerBase
    {
        private static EnviroManager _instance;
        public static EnviroManager instance => _instance;

        public EnviroQualityModule Quality = new EnviroQualityModule();
        public EnviroVolumetricCloudsModule VolumetricClouds = new EnviroVolumetricCloudsModule();

        private void Awake() { _instance = this; }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }

    public class EnviroQualityModule
    {
        public EnviroQualityModuleSettings Settings = new EnviroQualityModuleSettings();
    }

    public class EnviroQualityModuleSettings
    {
        public EnviroQuality defaultQuality;
        public List<EnviroQuality> Qualities = new List<EnviroQuality>();
    }

    public class EnviroVolumetricCloudsModule
    {
        public EnviroVolumetricCloudsGlobalSettings settingsGlobal = new EnviroVolumetricCloudsGlobalSettings();
    }

    public class EnviroVolumetricCloudsGlobalSettings
    {
        public bool cloudShadows = true;
    }
}
