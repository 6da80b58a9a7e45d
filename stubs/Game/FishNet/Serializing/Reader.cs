// Stand-in for FishNet's Reader and ReaderPool (FishNet.Serializing), written from the parts' calls: reads values
// little-endian from a packet, as the stand-in game's packets are written; readers are pooled.
using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Serializing
{
    public class Reader
    {
        public enum DataSource { Unset, Server, Client }

        // The id a packet holds for "no object".
        public const ushort NoObject = ushort.MaxValue;

        ArraySegment<byte> _data;
        int _position;
        NetworkManager _manager;

        internal void Initialize(ArraySegment<byte> data, NetworkManager manager)
        {
            _data = data;
            _position = 0;
            _manager = manager;
        }

        public float ReadSingle() => BitConverter.ToSingle(_data.Array, Advance(4));

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        // The object by its id (NoObject: none) among the objects that manager (null: the reader's) spawned.
        public NetworkObject ReadNetworkObject(out int objectId, NetworkManager manager, bool logMissing)
        {
            objectId = BitConverter.ToUInt16(_data.Array, Advance(2));
            if (objectId == NoObject) return null;
            NetworkManager lookIn = manager != null ? manager : _manager;
            NetworkObject found = lookIn != null ? lookIn.Spawned(objectId) : null;
            if (found == null && logMissing) Debug.LogWarning("Spawned object " + objectId + " not found.");
            return found;
        }

        // Back to the pool; the reader mustn't be used after.
        public void Store() { ReaderPool.Return(this); }

        // Where the next count bytes start in the array.
        int Advance(int count)
        {
            if (_position + count > _data.Count) throw new ArgumentOutOfRangeException(nameof(count), "read past the end of the packet");
            _position += count;
            return _data.Offset + _position - count;
        }
    }

    public static class ReaderPool
    {
        static readonly Stack<Reader> Pool = new Stack<Reader>();

        public static Reader Retrieve(ArraySegment<byte> data, NetworkManager networkManager, Reader.DataSource source)
        {
            Reader reader = Pool.Count > 0 ? Pool.Pop() : new Reader();
            reader.Initialize(data, networkManager);
            return reader;
        }

        internal static void Return(Reader reader)
        {
            reader.Initialize(default, null);
            Pool.Push(reader);
        }
    }
}
