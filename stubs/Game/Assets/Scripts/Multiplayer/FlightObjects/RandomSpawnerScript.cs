// Stand-in for the game's random spawner (Assets.Scripts.Multiplayer.FlightObjects.RandomSpawnerScript): prefabs and
// the spots they may be spawned at, read by name.
using UnityEngine;

namespace Assets.Scripts.Multiplayer.FlightObjects
{
    public partial class RandomSpawnerScript : MonoBehaviour
    {
        private GameObject[] _prefabs = new GameObject[0];
        private Transform[] _spawnTargets = new Transform[0];
        private Vector3[] _randomRotations = new Vector3[0];
    }
}
