using System;
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Multiplayer;

namespace Valdaren.Shared;

/// <summary>
/// Flight-scene multiplayer checks, cached at most once per frame.
/// <see cref="IsHost"/> reads False when not hosting, and so does
/// <see cref="HostAlone"/>.
/// </summary>
internal static class Session
{
    public static bool IsHost { get { Refresh(); return _host; } }
    /// <summary>Another person is present as of this frame. Errs towards True when
    /// unsure or when not hosting.</summary>
    public static bool OthersPresent { get { Refresh(); return _others; } }
    public static bool HostAlone { get { return IsHost && !OthersPresent; } }

    /// <summary>A player who isn't a NetworkPlayer NPC.</summary>
    public static bool IsHuman(FlightScenePlayer p)
    {
        if (p == null) return false;
        // A player with no NetworkPlayer counts as human, and so does one whose check throws.
        try { return p.NetworkPlayer == null || !p.NetworkPlayer.IsNPC; } catch { return true; }
    }

    /// <summary>Real players in the scene: NPCs don't count, and without a player list
    /// it's 1.</summary>
    public static int HumanPlayers(FlightSceneScript scene)
    {
        var all = scene?.AllPlayers;
        // With a list, the count can be 0 when every entry is null or an NPC.
        if (all == null) return 1;
        int humans = 0;
        for (int i = 0; i < all.Count; i++) if (IsHuman(all[i])) humans++;
        return humans;
    }

    /// <summary>
    /// -1 never equals Time.frameCount, so the first read always refreshes.
    /// </summary>
    private static int _frame = -1;
    private static bool _host, _others = true;

    private static void Refresh()
    {
        int f = UnityEngine.Time.frameCount;
        if (f == _frame) return;
        _frame = f;
        // Cautious defaults are set before probing, so any early return or exception leaves
        // not-host with others present.
        _host = false; _others = true;
        try
        {
            var game = Game.Instance;
            var players = game?.NetworkGameManager;
            var network = players != null ? players.NetworkManager : null;
            if (network == null || !network.IsServerStarted) return;   // not hosting - single player
            _host = true;
            _others = CountOthers(players, network);
        }
        catch (Exception) { _host = false; _others = true; }           // can't tell, be careful
    }

    /// <summary>
    /// Either source is enough: a non-NPC remote player, or any connection that isn't the host's
    /// own.
    /// </summary>
    private static bool CountOthers(NetworkGameManager players, FishNet.Managing.NetworkManager network)
    {
        var remotes = players.RemotePlayers;
        if (remotes != null)
            for (int i = 0; i < remotes.Count; i++)
            {
                var p = remotes[i];
                if (p != null && !p.IsNPC) return true;            // a real person has loaded in
            }
        // Any connected client other than the host's own connection.
        var server = network.ServerManager;
        if (server != null && server.Clients != null)
            foreach (var conn in server.Clients.Values)
                if (conn != null && !conn.IsLocalClient) return true;
        return false;
    }
}
