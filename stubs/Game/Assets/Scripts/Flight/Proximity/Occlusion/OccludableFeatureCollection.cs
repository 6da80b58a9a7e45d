// Stand-in for the game's group of occludable features (OccludableFeatureCollection), a component on their parent.
using UnityEngine;

namespace Assets.Scripts.Flight.Proximity.Occlusion
{
    public class OccludableFeatureCollection : MonoBehaviour
    {
    }
}
