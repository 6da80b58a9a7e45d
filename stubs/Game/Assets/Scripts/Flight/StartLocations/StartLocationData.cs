// Stand-in for the game's start location (StartLocationData): where a flight can begin, written from the parts' calls.
using UnityEngine;

namespace Assets.Scripts.Flight.StartLocations
{
    public class StartLocationData
    {
        public StartLocationData(string id, string name, string area, StartLocationType type, Vector3 position, Vector3 rotation,
                                 Vector3 velocity, bool onGround)
        {
            Id = id;
            DisplayName = name;
            Position = position;
            Rotation = rotation;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public Vector3 Position { get; }
        public Vector3 Rotation { get; }
        // Registered locations are fixed places, not ones made from a craft's current position.
        public bool IsDynamicLocation => false;
        public float InitialSpeed { get; set; }
        public float InitialThrottle { get; set; }
    }
}
