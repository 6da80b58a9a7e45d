// Stand-in for the game's occludable world feature (OccludableFeatureBase), a component marking a part of a landmark.
using UnityEngine;

namespace Assets.Scripts.Flight.Proximity.Occlusion
{
    public class OccludableFeatureBase : MonoBehaviour
    {
    }
}
