// Stand-in for the game's server-side train spawner (TrainSpawnerServerScript): the spawner's id.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains.Spawners
{
    public class TrainSpawnerServerScript : MonoBehaviour
    {
        public int SpawnerId { get; set; }
    }
}
