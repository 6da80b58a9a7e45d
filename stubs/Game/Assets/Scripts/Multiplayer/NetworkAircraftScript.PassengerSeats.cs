// Stand-in for the game's network object of a craft (NetworkAircraftScript), the members 005 Passenger Seats reads: its
// craft and its network id (spawned with the craft).
using Assets.Scripts.Craft;
using FishNet.Object;

namespace Assets.Scripts.Multiplayer
{
    public partial class NetworkAircraftScript
    {
        public AircraftScript AircraftScript => GetComponent<AircraftScript>();
        public int ObjectId => GetComponent<NetworkObject>().ObjectId;

        private void Awake()
        {
            if (GetComponent<NetworkObject>() == null) gameObject.AddComponent<NetworkObject>();
        }
    }
}
