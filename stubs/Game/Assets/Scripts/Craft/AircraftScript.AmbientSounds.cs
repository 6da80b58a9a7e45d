// Stand-in for a craft's wind (AircraftScript.WindVelocity): the scene's wind where the craft is.
using Assets.Scripts.Flight;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public partial class AircraftScript
    {
        public Vector3 WindVelocity => FlightSceneScript.Instance?.WindManager.WindVelocity ?? Vector3.zero;
    }
}
