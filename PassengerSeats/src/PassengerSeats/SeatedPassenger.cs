using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.Craft.Parts.Modifiers;
using Assets.Scripts.Craft.Parts.Modifiers.Character;
using Assets.Scripts.Flight;
using Assets.Scripts.Multiplayer;

namespace PassengerSeats
{
    /// <summary>Everything we changed about one player's character, and how to put it back.</summary>
    internal class SeatedPassenger
    {
        public FlightScenePlayer Player;
        public int PlayerId;
        public NetworkAircraftScript Craft;
        public SeatScript Seat;
        public int SeatPartId;
        public SeatFollower Proxy;
        /// <summary>
        /// False while no player is attached.
        /// </summary>
        public bool IsLocal { get { return Player != null && Player.IsPrimaryLocal; } }

        /// <summary>
        /// Each flag and list records only what was actually changed, so restoring can undo exactly
        /// that.
        /// </summary>
        public bool GraphicsMoved;
        public Behaviour StepLerper;
        public bool AnimatorChanged;
        public RuntimeAnimatorController PreviousAnimator;
        public AnimatorUpdateMode PreviousUpdateMode;

        public IKSeatScript IKSeat;
        public bool ControlsSwitched;
        public readonly List<Behaviour> DisabledBehaviours = new List<Behaviour>();

        public bool DeactivatedAvatar;
        public readonly List<Collider> DisabledColliders = new List<Collider>();
        public readonly List<Renderer> DisabledRenderers = new List<Renderer>();
        public bool Hidden;

        public Rigidbody Body;
        public bool BodyWasKinematic;
        public bool BodyDetectedCollisions;
        public CollisionDetectionMode BodyCollisionMode;

        public float LastHeard;
        /// <summary>Since when the player has been taken as not on this craft; -1 while not.</summary>
        public float FarSince = -1f;
        public bool Evicted;
    }

    /// <summary>Keeps this object at the seat's sitting position and rotation,
    /// re-pinned every frame early in LateUpdate.</summary>
    [DefaultExecutionOrder(-10000)]
    internal class SeatFollower : MonoBehaviour
    {
        public SeatScript Seat;

        /// <summary>
        /// Execution order -10000 runs this before default-order scripts, so their LateUpdate sees
        /// the pinned pose.
        /// </summary>
        void LateUpdate()
        {
            Sync();
        }

        /// <summary>Re-pins now rather than waiting for this script's own next LateUpdate.</summary>
        public void Sync()
        {
            // Unity's null test is also true for a destroyed seat; the object then stays where it
            // was last pinned.
            if (Seat == null)
            {
                return;
            }
            SeatData seat = Seat.Data;
            // SeatedPosition is local to the seat and scaled by its transform; SeatedRotation is
            // Euler degrees applied after the seat's rotation.
            transform.SetPositionAndRotation(
                Seat.transform.TransformPoint(seat.SeatedPosition),
                Seat.transform.rotation * Quaternion.Euler(seat.SeatedRotation));
        }
    }
}
