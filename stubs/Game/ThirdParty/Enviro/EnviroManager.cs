// Stand-in for the Enviro sky asset's manager: the sun and the moon placed by the time of day (the sun rises in the
// east at 06:00, stands overhead at noon, the moon opposite), night while the sun is down, the one directional
// light that follows the sun by day and the moon by night, bright as the body stands high, and the sky module, which
// follows the time of day once everything has moved each frame; the quality presets (the one in use and all of them)
// and the volumetric cloud settings.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

namespace Enviro
{
    public class EnviroManager : EnviroManagerBase
    {
        private static EnviroManager _instance;
        public static EnviroManager instance => _instance;

        public EnviroObjects Objects = new EnviroObjects();
        public bool isNight;
        internal Light DirectionalLight;
        public EnviroSkyModule Sky { get; } = new EnviroSkyModule();
        public EnviroQualityModule Quality = new EnviroQualityModule();
        public EnviroVolumetricCloudsModule VolumetricClouds = new EnviroVolumetricCloudsModule();

        private void Awake()
        {
            _instance = this;
            Objects.sun = new GameObject("Sun");
            Objects.moon = new GameObject("Moon");
            Objects.sun.transform.SetParent(transform, false);
            Objects.moon.transform.SetParent(transform, false);
            Update();
        }

        private void Update()
        {
            float angle = (FlightWorld.TimeOfDay - 6f) / 24f * 360f * Mathf.Deg2Rad;
            var toSun = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            Objects.sun.transform.rotation = Quaternion.LookRotation(-toSun, Vector3.forward);
            Objects.moon.transform.rotation = Quaternion.LookRotation(toSun, Vector3.forward);
            isNight = toSun.y < 0f;
            if (DirectionalLight == null) return;
            DirectionalLight.transform.rotation = (isNight ? Objects.moon : Objects.sun).transform.rotation;
            DirectionalLight.intensity = isNight ? 0.05f * -toSun.y : 1.2f * toSun.y;
        }

        private void LateUpdate() { Sky.UpdateModule(FlightWorld.TimeOfDay); }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }

    public class EnviroObjects
    {
        public GameObject sun;
        public GameObject moon;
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
