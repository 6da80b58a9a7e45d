using UnityEngine;

namespace ClassicIslands.Core
{
    /// <summary>One of an island's spawn points, in the island's SP1 frame.</summary>
    public sealed class Sp1Spawn
    {
        public readonly string Id;
        public readonly string Name;
        public readonly Vector3 Position;
        public readonly Vector3 Euler;
        public readonly Vector3 Velocity;
        public readonly bool OnGround;

        /// <summary>heading in degrees (0 = +z); an airborne spawn is given its velocity.</summary>
        public Sp1Spawn(string id, string name, Vector3 position, float heading, bool onGround = true, Vector3 velocity = default)
        {
            Id = id;
            Name = name;
            Position = position;
            Euler = new Vector3(0f, heading, 0f);
            OnGround = onGround;
            Velocity = velocity;
        }
    }
}
