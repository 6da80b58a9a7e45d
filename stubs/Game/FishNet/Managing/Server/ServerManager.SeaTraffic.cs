// Stand-in for FishNet's ServerManager, the members 011 Sea Traffic needs: spawning an object over the network (it
// joins the scene, owned by the given connection) and despawning it (destroyed).
using System.Collections.Generic;
using FishNet.Connection;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public partial class ServerManager
    {
        public Dictionary<GameObject, NetworkConnection> SpawnedObjects { get; } = new Dictionary<GameObject, NetworkConnection>();

        public void Spawn(GameObject go, NetworkConnection owner = null)
        {
            if (!Started) throw new System.InvalidOperationException("the server isn't started");
            SpawnedObjects[go] = owner;
        }

        public void Despawn(GameObject go)
        {
            SpawnedObjects.Remove(go);
            UnityEngine.Object.Destroy(go);
        }
    }
}
