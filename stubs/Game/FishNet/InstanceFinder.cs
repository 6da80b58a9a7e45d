// Stand-in for FishNet's InstanceFinder: the scene's network manager's server and client managers.
using System.Linq;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        static NetworkManager Manager => UnityEngine.Object.FindObjectsByType<NetworkManager>(FindObjectsSortMode.None).FirstOrDefault();

        public static ServerManager ServerManager => Manager?.ServerManager;
        public static ClientManager ClientManager => Manager?.ClientManager;
    }
}
