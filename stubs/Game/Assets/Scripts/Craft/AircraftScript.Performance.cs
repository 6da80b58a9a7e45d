// Stand-in for the craft's position and physics-actor setup (010 Performance).
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public partial class AircraftScript
    {
        public Vector3 Position => transform.position;

        public void ApplyPhysxActorSettings()
        {
            foreach (BodyScript body in GetComponentsInChildren<BodyScript>(true)) body.ApplyPhysxActorSettings();
            foreach (BodyJoint joint in GetComponentsInChildren<BodyJoint>(true)) joint.ApplyPhysxActorSettings();
        }
    }
}
