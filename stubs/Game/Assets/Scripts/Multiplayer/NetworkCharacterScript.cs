// Stand-in for the game's network character (Assets.Scripts.Multiplayer.NetworkCharacterScript), written from the parts'
// calls: on a player, the character's position as its owner's machine sends it. A packet holds the owner's time, its
// floating origin, the network object of the zone the position is relative to (none: Reader.NoObject) and the position.
// Another player's character gets its owner's packet ten times a second (where the owner's machine has it: host-facing,
// FlightWorld.MoveRemoteCharacter) and is put there; this machine doesn't simulate it.
using System;
using System.IO;
using Assets.Scripts.Flight;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using UnityEngine;

namespace Assets.Scripts.Multiplayer
{
    public class NetworkCharacterScript : NetworkBehaviour
    {
        const float PacketInterval = 0.1f;

        float _nextPacket;

        public NetworkManager NetworkManager
            => Game.Instance.NetworkGameManager != null ? Game.Instance.NetworkGameManager.NetworkManager : null;

        // Where the owner's machine has the character; null until it has said.
        internal Vector3? OwnerPosition { get; set; }

        private void Update()
        {
            if (OwnerPosition == null || Time.time < _nextPacket) return;
            _nextPacket = Time.time + PacketInterval;
            OnRemoteCharacterData(Packet(OwnerPosition.Value));
        }

        // The owner's packet for a character standing on no zone.
        static ArraySegment<byte> Packet(Vector3 position)
        {
            Vector3 origin = GameWorld.Instance.FloatingOriginOffset, local = position - origin;
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Time.time);
                writer.Write(origin.x); writer.Write(origin.y); writer.Write(origin.z);
                writer.Write(Reader.NoObject);
                writer.Write(local.x); writer.Write(local.y); writer.Write(local.z);
            }
            return new ArraySegment<byte>(stream.ToArray());
        }

        public void OnRemoteCharacterData(ArraySegment<byte> data)
        {
            Reader reader = ReaderPool.Retrieve(data, NetworkManager, Reader.DataSource.Server);
            try
            {
                reader.ReadSingle();
                Vector3 origin = reader.ReadVector3();
                NetworkObject zone = reader.ReadNetworkObject(out int _, null, true);
                Vector3 local = reader.ReadVector3();
                Vector3 position = zone != null ? zone.transform.TransformPoint(local) : local + origin - GameWorld.Instance.FloatingOriginOffset;
                FlightScenePlayer player = GetComponent<FlightScenePlayer>();
                var body = player.CharacterActor.GetComponent<Rigidbody>();
                body.isKinematic = true;
                body.position = position;
            }
            finally
            {
                reader.Store();
            }
        }
    }
}
