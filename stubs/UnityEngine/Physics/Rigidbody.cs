// Stand-in for UnityEngine.Rigidbody, Collision, ContactPoint, Joint and their enums, written from the parts' calls.
// StandIn.PhysicsWorld integrates the bodies each fixed step; a body's pose is its transform's pose.
using StandIn;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        internal Vector3 Velocity, AngularVelocity;
        // Accumulated since the last step: per-second and instant velocity changes, linear and angular.
        internal Vector3 Accel, DeltaV, AngularAccel, DeltaW;
        internal bool HasTargetPosition, HasTargetRotation, Sleeping;
        internal Vector3 TargetPosition;
        internal Quaternion TargetRotation;
        internal float QuietTime;
        float _mass = 1f;
        bool _kinematic;

        public Rigidbody() { PhysicsWorld.Add(this); }

        public Vector3 linearVelocity { get { return Velocity; } set { if (!_kinematic) { Velocity = value; WakeUp(); } } }
        public Vector3 angularVelocity { get { return AngularVelocity; } set { if (!_kinematic) { AngularVelocity = value; WakeUp(); } } }
        public float mass { get { return _mass; } set { _mass = Mathf.Max(1e-7f, value); } }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic
        {
            get { return _kinematic; }
            set
            {
                if (value == _kinematic) return;
                _kinematic = value;
                Velocity = AngularVelocity = Vector3.zero;
                WakeUp();
            }
        }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public int solverIterations { get; set; } = Physics.defaultSolverIterations;

        // The body's pose is its transform's; a teleport reaches its colliders at once.
        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; HasTargetPosition = false; Moved(); }
        }
        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; HasTargetRotation = false; Moved(); }
        }

        // Applied at the next physics step: a kinematic body moves there (its velocity follows), a dynamic one is placed there.
        public void MovePosition(Vector3 position) { TargetPosition = position; HasTargetPosition = true; WakeUp(); }
        public void MoveRotation(Quaternion rot) { TargetRotation = Quaternion.Normalize(rot); HasTargetRotation = true; WakeUp(); }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (_kinematic) return;
            switch (mode)
            {
                case ForceMode.Force: Accel += force / _mass; break;
                case ForceMode.Acceleration: Accel += force; break;
                case ForceMode.Impulse: DeltaV += force / _mass; break;
                default: DeltaV += force; break;
            }
            WakeUp();
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (_kinematic) return;
            bool massless = mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange;
            Vector3 w = massless ? torque : PhysicsWorld.ApplyInverseInertia(this, torque);
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) AngularAccel += w; else DeltaW += w;
            WakeUp();
        }

        // The centre of mass, from the volumes of the body's solid colliders (the body's origin without any).
        public Vector3 worldCenterOfMass => PhysicsWorld.CenterOfMass(this);

        public Vector3 GetPointVelocity(Vector3 worldPoint) => Velocity + Vector3.Cross(AngularVelocity, worldPoint - worldCenterOfMass);

        public bool IsSleeping() => Sleeping;

        internal void WakeUp() { Sleeping = false; QuietTime = 0f; }

        internal bool Usable => !Destroyed && GameObjectRef != null && GameObjectRef.activeInHierarchy;

        internal void Moved()
        {
            foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.Epoch = -1;
        }

        internal override Object CloneObject()
        {
            var copy = (Rigidbody)base.CloneObject();
            PhysicsWorld.Add(copy);
            return copy;
        }

        internal override void OnDestroyed() { PhysicsWorld.Remove(this); }
    }

    public struct ContactPoint
    {
        internal Vector3 Point, Normal;
        internal float Separation;
        public Vector3 point => Point;
        // Points from the other collider towards this one.
        public Vector3 normal => Normal;
        public float separation => Separation;
    }

    // What a collision message tells one side about the other.
    public class Collision
    {
        internal ContactPoint[] Contacts = new ContactPoint[0];
        internal Collider Other;
        internal Rigidbody OtherBody;
        internal Vector3 RelativeVelocity;

        public Collider collider => Other;
        public Rigidbody rigidbody => OtherBody;
        public GameObject gameObject => Other != null ? Other.gameObject : null;
        public Transform transform => OtherBody != null ? OtherBody.transform : Other != null ? Other.transform : null;
        public Vector3 relativeVelocity => RelativeVelocity;
        public int contactCount => Contacts.Length;
        public ContactPoint GetContact(int index) => Contacts[index];
    }

    // Joints are kept as components; the stand-in simulates no constraint between bodies.
    public class Joint : Component { }
}
