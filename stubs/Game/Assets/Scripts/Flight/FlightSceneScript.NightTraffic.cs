// Stand-in for the flight scene (continued): the scene's car spawner, none on a map without roads.
using Assets.Scripts.Environment.Roads;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        CarSpawnerScript _carSpawner;

        public CarSpawnerScript CarSpawner => _carSpawner != null ? _carSpawner : (_carSpawner = FindFirstObjectByType<CarSpawnerScript>());
    }
}
