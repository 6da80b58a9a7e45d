// Stand-in for the game's craft body (Assets.Scripts.Craft: BodyScript, its rigidbody holder and its network sync data),
// written from the parts' calls: the script beside a craft body's Rigidbody. Every collision damages the body by the
// impact speed; another player's craft carries the motion its owner sends. Its rigidbody takes the game's solver
// iterations (50 whatever the physics quality).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public partial class BodyScript : MonoBehaviour
    {
        internal const int SolverIterations = 50;

        BodyRigidBody _rigidBody;
        private Rigidbody _rigidBodyComponent;

        public bool IsDebris { get; internal set; }
        // The motion sent by the craft's owner; null for a craft simulated here.
        public BodySyncData SyncData { get; internal set; }
        public BodyRigidBody RigidBody => _rigidBody ?? (_rigidBody = new BodyRigidBody(GetComponent<Rigidbody>()));

        // Stand-in state: collisions taken and the damage they did (the sum of their impact speeds, m/s).
        public int Collisions { get; private set; }
        public float CollisionDamage { get; private set; }

        private void Awake()
        {
            _rigidBodyComponent = GetComponent<Rigidbody>();
            ApplyPhysxActorSettings();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPhysxActorSettings()
        {
            if (_rigidBodyComponent != null) _rigidBodyComponent.solverIterations = SolverIterations;
        }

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
