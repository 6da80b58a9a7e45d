// Stand-in for the game's RandomSpawnerScript: spawns props at random in an area, known by type only.
using UnityEngine;

namespace Assets.Scripts.Multiplayer.FlightObjects
{
    public class RandomSpawnerScript : MonoBehaviour { }
}
