// Stand-in for the game's server-side train spawner (TrainSpawnerServerScript): it runs its trains round its looped
// track (positions as shares of the track's length, moved on each frame by their speed) and loads a train's cars
// (locomotive first, wagons behind at their spacing, each a box model) while the train is within LoadDistance of the
// viewer, unloading it beyond; loaded trains are listed with the train manager.
using System;
using Dreamteck.Splines;
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains.Spawners
{
    public class TrainSpawnerServerScript : MonoBehaviour
    {
        internal const float LoadDistance = 1500f;
        internal static readonly Vector3 LocoSize = new Vector3(3.1f, 4.6f, 20.4f), WagonSize = new Vector3(2.9f, 4.2f, 16f);
        const float Coupling = 0.4f;

        private ActiveTrain[] _trains = new ActiveTrain[0];
        private double _trackLength;
        private string _trackPrefabPath;
        private SplineComputer _spline;

        public int SpawnerId { get; set; }

        // The track and the trains sent out on it: each starts at a share of the track and runs at a speed in m/s.
        internal void Setup(SplineComputer spline, string trackPrefabPath, params (TrainDefinition Definition, double Start, float Speed)[] trains)
        {
            _spline = spline;
            _trackPrefabPath = trackPrefabPath;
            _trackLength = spline.CalculateLength(0.0, 1.0);
            _trains = new ActiveTrain[trains.Length];
            for (int i = 0; i < trains.Length; i++)
                _trains[i] = new ActiveTrain
                {
                    TrackPosition = trains[i].Start, TrackVelocity = trains[i].Speed / _trackLength,
                    TrainDefinition = trains[i].Definition, SpawnPending = true,
                    TrackPositionUpdateTime = Time.realtimeSinceStartupAsDouble,
                };
        }

        private Vector3 GetPositionFromTrack(double position) => _spline.EvaluatePosition(position - Math.Floor(position));

        private void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            Camera viewer = Camera.main;
            for (int i = 0; i < _trains.Length; i++)
            {
                ActiveTrain train = _trains[i];
                train.SpawnPending = false;
                double at = train.TrackPosition + train.TrackVelocity * (now - train.TrackPositionUpdateTime);
                train.TrackPosition = at - Math.Floor(at);
                train.TrackPositionUpdateTime = now;
                bool near = viewer != null && Vector3.Distance(viewer.transform.position, GetPositionFromTrack(train.TrackPosition)) < LoadDistance;
                if (near && train.TrainScript == null) train.TrainScript = Spawn(train, i);
                else if (!near && train.TrainScript != null)
                {
                    TrainManagerScript.Instance?.Trains.Remove(train.TrainScript);
                    Destroy(train.TrainScript.gameObject);
                    train.TrainScript = null;
                }
                if (train.TrainScript != null) Place(train);
            }
        }

        TrainScript Spawn(ActiveTrain record, int index)
        {
            var train = new GameObject("Train " + SpawnerId + "." + index).AddComponent<TrainScript>();
            train.TargetSpeed = (float)(record.TrackVelocity * _trackLength);
            Vector3 ahead = LocoSize;
            foreach (string name in record.TrainDefinition.TrainCars)
            {
                bool loco = train.TrainCars.Count == 0;
                Vector3 size = loco ? LocoSize : WagonSize;
                var car = new GameObject(name).AddComponent<TrainCarScript>();
                car.transform.SetParent(train.transform, false);
                car.DistanceToFrontCar = loco ? 0f : (ahead.z + size.z) / 2f + Coupling;
                var model = new GameObject("Model");
                model.transform.SetParent(car.transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = StandIn.Shapes.Box(name, new Vector3(0f, size.y / 2f, 0f), size);
                model.AddComponent<MeshRenderer>();
                train.TrainCars.Add(car);
                ahead = size;
            }
            TrainManagerScript.Instance?.Trains.Add(train);
            return train;
        }

        // Each car on the track, facing along it, its distance behind the locomotive taken back along the track.
        void Place(ActiveTrain record)
        {
            double behind = 0.0;
            foreach (TrainCarScript car in record.TrainScript.TrainCars)
            {
                behind += car.DistanceToFrontCar;
                double at = record.TrackPosition - behind / _trackLength;
                Vector3 p = GetPositionFromTrack(at), q = GetPositionFromTrack(at + 1.0 / _trackLength);
                car.transform.SetPositionAndRotation(p, Quaternion.LookRotation(q - p, Vector3.up));
            }
        }
    }
}
