// Stand-in for Enviro's quality preset: the cloud, flat cloud, aurora and fog settings it overrides. A copy made by
// Instantiate carries its own settings, as a serialized copy does.
using UnityEngine;

namespace Enviro
{
    public class EnviroQuality : ScriptableObject
    {
        public VolumetricCloudsOverride volumetricCloudsOverride = new VolumetricCloudsOverride();
        public FlatCloudsOverride flatCloudsOverride = new FlatCloudsOverride();
        public AuroraOverride auroraOverride = new AuroraOverride();
        public FogOverride fogOverride = new FogOverride();

        public class VolumetricCloudsOverride
        {
            public bool volumetricClouds = true, dualLayer = true;
            public int stepsLayer1 = 128, stepsLayer2 = 64, downsampling = 4;
            public float lodDistance = 0.3f;
        }

        public class FlatCloudsOverride { public bool flatClouds; }
        public class AuroraOverride { public bool aurora = true; }
        public class FogOverride { public bool volumetrics = true; }

        internal override Object CloneObject()
        {
            var copy = (EnviroQuality)base.CloneObject();
            var c = volumetricCloudsOverride;
            copy.volumetricCloudsOverride = new VolumetricCloudsOverride
            {
                volumetricClouds = c.volumetricClouds, dualLayer = c.dualLayer, stepsLayer1 = c.stepsLayer1,
                stepsLayer2 = c.stepsLayer2, downsampling = c.downsampling, lodDistance = c.lodDistance,
            };
            copy.flatCloudsOverride = new FlatCloudsOverride { flatClouds = flatCloudsOverride.flatClouds };
            copy.auroraOverride = new AuroraOverride { aurora = auroraOverride.aurora };
            copy.fogOverride = new FogOverride { volumetrics = fogOverride.volumetrics };
            return copy;
        }
    }
}
