// Stand-in for the game's seat modifier (SeatScript, SeatData), the members 005 Passenger Seats reads: how a figure sits
// in the seat.
using UnityEngine;

namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public partial class SeatScript
    {
        public SeatData Data { get; internal set; } = new SeatData();
    }

    public class SeatData
    {
        // The sitting figure's pivot in the seat's space, its rotation (Euler degrees) after the seat's, and the
        // animator controller it sits with.
        public Vector3 SeatedPosition { get; internal set; }
        public Vector3 SeatedRotation { get; internal set; }
        public string Animation { get; internal set; }
    }
}
