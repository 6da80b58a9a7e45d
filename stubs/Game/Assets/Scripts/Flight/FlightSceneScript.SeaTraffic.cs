// Stand-in for the game's flight scene, the members 011 Sea Traffic needs: peaceful mode, the combat target registry
// and the water height queries.
using Assets.Scripts.Environment.Water;
using Assets.Scripts.Flight.Combat;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        public static bool IsPeacefulMode { get; internal set; }

        public TargetRegistry TargetRegistry { get; } = new TargetRegistry();

        public WaterQueryManager WaterQueryManager
            => GetComponent<WaterQueryManager>() ?? gameObject.AddComponent<WaterQueryManager>();
    }
}
