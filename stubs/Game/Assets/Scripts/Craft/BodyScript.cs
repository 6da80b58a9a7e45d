// Stand-in for the game's craft body (Assets.Scripts.Craft: BodyScript, its rigidbody holder and its network sync data),
// written from the parts' calls: the script beside a craft body's Rigidbody. Every collision damages the body by the
// impact speed; another player's craft carries the motion its owner sends.
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public partial class BodyScript : MonoBehaviour
    {
        BodyRigidBody _rigidBody;

        public bool IsDebris { get; internal set; }
        // The motion sent by the craft's owner; null for a craft simulated here.
        public BodySyncData SyncData { get; internal set; }
        public BodyRigidBody RigidBody => _rigidBody ?? (_rigidBody = new BodyRigidBody(GetComponent<Rigidbody>()));

        // Stand-in state: collisions taken and the damage they did (the sum of their impact speeds, m/s).
        public int Collisions { get; private set; }
        public float CollisionDamage { get; private set; }

        private void OnCollisionEnter(Collision collision)
        {
            Collisions++;
            CollisionDamage += collision.relativeVelocity.magnitude;
        }
    }

    public class BodyRigidBody
    {
        internal BodyRigidBody(Rigidbody body) { PhysxRigidBody = body; }

        public Rigidbody PhysxRigidBody { get; }
    }

    public class BodySyncData
    {
        public BodyScript ParentBody { get; internal set; }
        public Vector3 Velocity { get; internal set; }
        public Vector3 AngularVelocity { get; internal set; }
    }
}
