// Stand-in for the game's client-side train spawner (TrainSpawnerClientScript), the one a loaded track points to.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains.Spawners
{
    public class TrainSpawnerClientScript : MonoBehaviour
    {
    }
}
