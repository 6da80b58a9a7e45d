// Stand-in for FishNet's NetworkObject: a networked object's identity, with the id the scene's network manager gave it.
using System.Linq;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; private set; }
        // -1 without a network manager to spawn it.
        public int ObjectId { get; private set; } = -1;

        private void Awake()
        {
            NetworkManager = FindObjectsByType<NetworkManager>(FindObjectsSortMode.None).FirstOrDefault();
            if (NetworkManager != null) ObjectId = NetworkManager.NextObjectId();
        }
    }
}
