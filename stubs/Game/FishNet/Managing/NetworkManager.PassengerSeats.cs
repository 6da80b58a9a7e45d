// Stand-in for FishNet's NetworkManager, the members 005 Passenger Seats needs: the ids it gives the objects it spawns,
// and finding a spawned object by its id.
using System.Linq;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing
{
    public partial class NetworkManager
    {
        int _nextObjectId;

        internal int NextObjectId() => _nextObjectId++;

        internal NetworkObject Spawned(int objectId)
            => FindObjectsByType<NetworkObject>(FindObjectsSortMode.None).FirstOrDefault(o => o.NetworkManager == this && o.ObjectId == objectId);
    }
}
