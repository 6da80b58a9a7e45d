// Stand-in for the game's road traffic spawner (CarSpawnerScript), written from the parts' calls: while a road network
// is in the scene, cars are added one a frame along its waypoints up to the Max Cars slider (extra ones go).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Scripts.Environment.Roads
{
    public partial class CarSpawnerScript : MonoBehaviour
    {
        public static int MaxCars { get; set; } = 30;

        private readonly List<GameObject> _cars = new List<GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            RoadNetworkWaypoints roads = FindFirstObjectByType<RoadNetworkWaypoints>();
            Vector3[] points = roads != null ? roads.WaypointPositions() : new Vector3[0];
            if (points.Length == 0) return;
            _cars.RemoveAll(c => c == null);
            while (_cars.Count > Mathf.Max(0, MaxCars))
            {
                Destroy(_cars[_cars.Count - 1]);
                _cars.RemoveAt(_cars.Count - 1);
            }
            if (_cars.Count >= MaxCars) return;
            var car = new GameObject("Car");
            car.transform.SetParent(transform, false);
            car.transform.position = points[_cars.Count % points.Length];
            car.AddComponent<MeshRenderer>();
            _cars.Add(car);
        }
    }
}
