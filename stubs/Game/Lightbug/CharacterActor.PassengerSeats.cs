// Stand-in for the Lightbug character actor (CharacterActor), the members 005 Passenger Seats calls: its rotation and up
// direction, a teleport, dropping its ground contact, and finding the figure's animator anew.
using UnityEngine;

namespace Lightbug.CharacterControllerPro.Core
{
    public partial class CharacterActor
    {
        // The animator the actor drives: the figure's, found by InitializeAnimation.
        public Animator Animator { get; private set; }

        public Quaternion Rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        // Turns the character the least way that puts its up along the direction given.
        public Vector3 Up
        {
            get { return transform.up; }
            set { transform.rotation = Quaternion.FromToRotation(transform.up, value.normalized) * transform.rotation; }
        }

        public void Teleport(Vector3 position, Quaternion rotation)
        {
            transform.rotation = rotation;
            Position = position;
        }

        // The character leaves its ground now; it probes for ground again at its next physics step.
        public void ForceNotGrounded(int ignoreGroundContactFrames, bool resetVelocity)
        {
            IsGrounded = IsStable = false;
            GroundObject = null;
            GroundRigidbody3D = null;
            if (resetVelocity) Velocity = Vector3.zero;
        }

        public void InitializeAnimation() { Animator = GetComponentInChildren<Animator>(); }
    }
}
