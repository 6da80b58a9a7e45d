// Stand-in for the flight scene's network script (Assets.Scripts.Multiplayer.FlightSceneNetworkScript), written from the
// parts' calls: client RPCs by type over a loopback network. What this machine sends goes to every client observing the
// scene: this machine's own (its subscribers that take their own messages get it at once) and each other player's
// machine (kept as it arrived there). What another player's machine sends reaches the subscribers here.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using FishNet.Transporting;

namespace Assets.Scripts.Multiplayer
{
    public partial class FlightSceneNetworkScript : NetworkBehaviour
    {
        readonly List<(FlightSceneClientRpcType Type, Action<ArraySegment<byte>> Handler, bool TakesOwn)> _subscribers =
            new List<(FlightSceneClientRpcType, Action<ArraySegment<byte>>, bool)>();

        // Stand-in state: each message another player's machine got, by that player's id, in order.
        public List<(int PlayerId, FlightSceneClientRpcType Type, byte[] Data)> Delivered { get; } =
            new List<(int, FlightSceneClientRpcType, byte[])>();

        public void SubscribeToClientRpc(FlightSceneClientRpcType type, Action<ArraySegment<byte>> handler, bool receiveOwn)
        {
            _subscribers.Add((type, handler, receiveOwn));
        }

        // bufferLast: the stand-in keeps no message for clients that join later.
        public void SendObserversRpc(FlightSceneClientRpcType type, ArraySegment<byte> data, bool excludeOwner, bool bufferLast, Channel channel)
        {
            byte[] bytes = data.ToArray();
            NetworkGameManager game = Game.Instance.NetworkGameManager;
            if (game != null)
                foreach (NetworkPlayerScript player in game.RemotePlayers)
                    Delivered.Add((player.PlayerId, type, bytes));
            if (!excludeOwner) Deliver(type, bytes, own: true);
        }

        // Host-facing: another player's machine sends a client RPC to everyone.
        internal void ReceiveFromOther(FlightSceneClientRpcType type, byte[] data) { Deliver(type, data, own: false); }

        void Deliver(FlightSceneClientRpcType type, byte[] data, bool own)
        {
            foreach (var (subscribed, handler, takesOwn) in _subscribers.ToList())
                if (subscribed == type && (takesOwn || !own)) handler(new ArraySegment<byte>(data));
        }
    }
}
