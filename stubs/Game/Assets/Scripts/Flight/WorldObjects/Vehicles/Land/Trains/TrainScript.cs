// Stand-in for the game's train (TrainScript): its cars, the first being the locomotive, and the speed it runs at.
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains
{
    public class TrainScript : MonoBehaviour
    {
        public List<TrainCarScript> TrainCars { get; } = new List<TrainCarScript>();
        public TrainCarScript Locomotive => TrainCars.Count > 0 ? TrainCars[0] : null;
        public float TargetSpeed { get; set; }
    }
}
