// Stand-in for Crest's LOD data (a simulation or input the water renderer keeps per detail level), switched on or off.
namespace WaveHarmonic.Crest
{
    public class Lod
    {
        private bool _Enabled = true;

        public bool Enabled { get { return _Enabled; } set { _Enabled = value; } }
    }

    // A LOD simulation that steps at its own rate.
    public class SimulationLod : Lod
    {
        public int SimulationFrequency { get; set; } = 60;
    }

    public class ShadowLod : Lod { }
    public class DynamicWavesLod : SimulationLod { }
    public class FoamLod : SimulationLod { }
}
