// Stand-in for the game's DiscoverableAreaScript: an area the player discovers by flying there, known by type only.
using UnityEngine;

namespace Assets.Scripts.Flight.Discoverables
{
    public class DiscoverableAreaScript : MonoBehaviour { }
}
