// Stand-in for a loaded piece of the game's railway (TrainTrackScript): its spline, the spawner that runs trains on
// it and its id.
using Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains.Spawners;
using Dreamteck.Splines;
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains
{
    public class TrainTrackScript : MonoBehaviour
    {
        public SplineComputer Spline { get; set; }
        public TrainSpawnerClientScript Spawner { get; set; }
        public string Id { get; set; }
    }
}
