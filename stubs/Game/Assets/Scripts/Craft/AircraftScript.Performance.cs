// Stand-in for the craft's position, bounds and physics-actor setup (010 Performance).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public partial class AircraftScript
    {
        public Vector3 Position => transform.position;

        // The box around the craft's colliders (or its position when it has none).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Bounds CalculateBounds(bool includeDisconnectedParts)
        {
            var bounds = new Bounds(transform.position, Vector3.zero);
            foreach (Collider c in GetComponentsInChildren<Collider>(includeDisconnectedParts)) bounds.Encapsulate(c.bounds);
            return bounds;
        }

        public void ApplyPhysxActorSettings()
        {
            foreach (BodyScript body in GetComponentsInChildren<BodyScript>(true)) body.ApplyPhysxActorSettings();
            foreach (BodyJoint joint in GetComponentsInChildren<BodyJoint>(true)) joint.ApplyPhysxActorSettings();
        }
    }
}
