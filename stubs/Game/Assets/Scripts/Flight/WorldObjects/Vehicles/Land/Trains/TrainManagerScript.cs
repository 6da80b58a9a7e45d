// Stand-in for the game's train manager (TrainManagerScript): the trains loaded near the viewer and the tracks loaded
// in the scene, written from the parts' calls; the spawners and the map fill both lists.
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains
{
    public class TrainManagerScript : MonoBehaviour
    {
        public static TrainManagerScript Instance { get; private set; }

        public List<TrainScript> Trains { get; } = new List<TrainScript>();
        public List<TrainTrackScript> Tracks { get; } = new List<TrainTrackScript>();

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
