// Stand-in for one car of a game train (TrainCarScript): how far behind the car ahead it runs.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains
{
    public class TrainCarScript : MonoBehaviour
    {
        public float DistanceToFrontCar { get; set; }
    }
}
