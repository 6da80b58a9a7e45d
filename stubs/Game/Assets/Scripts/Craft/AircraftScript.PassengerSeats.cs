// Stand-in for the game's craft (AircraftScript), the member 005 Passenger Seats reads: the pilot's or driver's seat, the
// cockpit's.
using Assets.Scripts.Craft.Parts;

namespace Assets.Scripts.Craft
{
    public partial class AircraftScript
    {
        public PartScript MainSeat => MainCockpit;
    }
}
