// Stand-in for the game's client-side train spawner (TrainSpawnerClientScript), the one a loaded track points to: the
// path of its track's prefab.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains.Spawners
{
    public class TrainSpawnerClientScript : MonoBehaviour
    {
        private string _trackPrefabPath;

        internal void Setup(string trackPrefabPath) { _trackPrefabPath = trackPrefabPath; }
    }
}
