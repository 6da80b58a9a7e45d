// Stand-in for the game's random spawner (continued): given its prefabs, spots and turns, it puts a prefab out on
// every other spot when it starts (the first, the third, …), turned by one of its turns; the others stay empty.
using UnityEngine;

namespace Assets.Scripts.Multiplayer.FlightObjects
{
    public partial class RandomSpawnerScript
    {
        internal void Setup(GameObject[] prefabs, Transform[] targets, Vector3[] rotations)
        {
            _prefabs = prefabs;
            _spawnTargets = targets;
            _randomRotations = rotations;
        }

        void Start()
        {
            if (_prefabs.Length == 0) return;
            for (int i = 0; i < _spawnTargets.Length; i += 2)
            {
                var spawned = Instantiate(_prefabs[Random.Range(0, _prefabs.Length)], _spawnTargets[i], false);
                if (_randomRotations.Length > 0) spawned.transform.localRotation = Quaternion.Euler(_randomRotations[Random.Range(0, _randomRotations.Length)]);
            }
        }
    }
}
