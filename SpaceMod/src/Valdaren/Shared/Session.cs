/*
 * Decides whether this machine hosts a network game and whether any other human player is
 * connected. The answer is cached once per frame by frame count. It resets to not-host,
 * others-present before each check, and on any exception. It counts as host only when the network
 * manager's server is started. Then any non-NPC remote player, or any non-local client connection,
 * counts as others present. HostAlone combines the two and gates the gravity change in Plugin.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Flight;
using Assets.Scripts.Multiplayer;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;

namespace Valdaren.Shared;

/// <summary>
/// Who is in the game: whether this machine hosts, and whether any other human player is connected.
/// Worked out at most once per frame; on any doubt it assumes a client with others present.
/// </summary>
internal static class Session
{
    private static bool _host;

    public static bool IsHost
    {
        get
        {
            // Refresh is a no-op after the first call in a frame.
            Refresh();
            return _host;
        }
    }

    public static bool OthersPresent
    {
        get
        {
            Refresh();
            return _others;
        }
    }

    /// <summary>True when this machine hosts and nobody else is connected (or single player).</summary>
    public static bool HostAlone => IsHost && !OthersPresent;

    public static bool IsHuman(FlightScenePlayer? player)
    {
        if (player == null) return false;
        try
        {
            // A player without a network player is treated as human, as is one whose check throws.
            return player.NetworkPlayer == null || !player.NetworkPlayer.IsNPC;
        }
        catch
        {
            return true;
        }
    }

    public static int HumanPlayers(FlightSceneScript? scene)
    {
        IReadOnlyList<FlightScenePlayer>? players = scene?.AllPlayers;
        // A missing player list is counted as just the local player.
        if (players == null) return 1;

        var humans = 0;
        for (var i = 0; i < players.Count; i++)
        {
            if (IsHuman(players[i])) humans++;
        }
        return humans;
    }

    private static void Refresh()
    {
        var frame = UnityEngine.Time.frameCount;
        if (frame == _frame) return;
        _frame = frame;

        // These defaults stand if the server is not started or the lookup throws, so a client or
        // unclear state never counts as alone.
        _host = false;
        _others = true;
        try
        {
            var game = Assets.Scripts.Game.Instance;
            var manager = game?.NetworkGameManager;
            var network = manager != null ? manager.NetworkManager : null;
            if (network == null || !network.IsServerStarted) return;

            _host = true;
            _others = CountOthers(manager!, network);
        }
        catch (Exception)
        {
            _host = false;
            _others = true;
        }
    }

    /// <summary>
    /// Returns true as soon as either a non-NPC remote player or a non-local client connection is
    /// found, and false only when both checks find none.
    /// </summary>
    private static bool CountOthers(NetworkGameManager players, NetworkManager network)
    {
        var remote = players.RemotePlayers;
        if (remote != null)
        {
            for (var i = 0; i < remote.Count; i++)
            {
                var player = remote[i];
                if (player != null && !player.IsNPC) return true;
            }
        }

        ServerManager server = network.ServerManager;
        if (server != null && server.Clients != null)
        {
            foreach (NetworkConnection connection in server.Clients.Values)
            {
                // The host's own client connection is local, so it is not counted as another
                // player.
                if (connection != null && !connection.IsLocalClient) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// At -1 it never matches a frame count, so the first read always refreshes.
    /// </summary>
    private static int _frame = -1;
    private static bool _others = true;
}
