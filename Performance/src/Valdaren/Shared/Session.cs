using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Multiplayer;
using FishNet.Connection;
using UnityEngine;

namespace Valdaren.Shared
{
    /// <summary>
    /// Who is playing. Host play and singleplayer are treated the same here: a running server with
    /// no remote clients covers both.
    /// </summary>
    internal static class Session
    {
        /// <summary>
        /// Both properties read state refreshed at most once per frame, so repeated reads within a
        /// frame cost nothing.
        /// </summary>
        public static bool IsHost { get { Refresh(); return _host; } }

        /// <summary>A host with nobody else in the session.</summary>
        public static bool HostAlone => IsHost && !OthersPresent;

        /// <summary>
        /// Someone else could be watching this player: a remote player or client connected while
        /// hosting. Also true whenever this machine is not the host or the state can't be read.
        /// </summary>
        public static bool OthersPresent { get { Refresh(); return _others; } }

        /// <summary>
        /// Whether a scene player is human, counting a player whose NPC flag can't be read as human.
        /// </summary>
        public static bool IsHuman(FlightScenePlayer p)
        {
            if (p == null) return false;
            // A player with no network player counts as human, and so does one whose NPC flag
            // throws.
            try { return p.NetworkPlayer == null || !p.NetworkPlayer.IsNPC; }
            catch { return true; }
        }

        /// <summary>
        /// Human players in the scene; 1 when the scene or its player list is missing.
        /// </summary>
        public static int HumanPlayers(FlightSceneScript scene)
        {
            var all = scene?.AllPlayers;
            // A missing list reports one human; an empty list still gives 0.
            if (all == null) return 1;
            int n = 0;
            for (int i = 0; i < all.Count; i++) if (IsHuman(all[i])) n++;
            return n;
        }

        private static int _frame = -1;
        private static bool _host;
        private static bool _others = true;

        private static void Refresh()
        {
            int frame = Time.frameCount;
            // Cached per Time.frameCount; the next frame always re-reads.
            if (frame == _frame) return;
            _frame = frame;
            // Reset to "not host, others present" first, so every early return or throw below
            // leaves that cautious state.
            _host = false;
            _others = true;
            try
            {
                var players = Game.Instance?.NetworkGameManager;
                var network = (players != null) ? players.NetworkManager : null;
                // No started server means a client or offline machine, which is never treated as
                // host.
                if (network == null || !network.IsServerStarted) return;
                _host = true;
                _others = CountOthers(players, network);
            }
            catch (System.Exception)
            {
                // Unreadable networking: assume others may be present.
                _host = false;
                _others = true;
            }
        }

        private static bool CountOthers(NetworkGameManager players, FishNet.Managing.NetworkManager network)
        {
            // Remote human players first, then any non-local client connection on the server.
            var remotes = players.RemotePlayers;
            // NPC remote players are ignored; any human one settles the answer.
            if (remotes != null)
                for (int i = 0; i < remotes.Count; i++)
                {
                    var p = remotes[i];
                    if (p != null && !p.IsNPC) return true;
                }
            var smgr = network.ServerManager;
            if (smgr != null && smgr.Clients != null)
                foreach (var client in smgr.Clients.Values)
                    if (client != null && !client.IsLocalClient) return true;
            return false;
        }
    }
}
