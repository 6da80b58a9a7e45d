/*
 * Works out each time Update is called whether this game hosts the flight scene and how many
 * humans and client connections it has, stores the results in static properties, and logs the role
 * only when it changes; Reset clears the single-player flag and the remembered role.
 */
using Assets.Scripts.Flight;
using FishNet.Managing.Server;
using Valdaren.Shared;
using UnityEngine;

namespace SeaTraffic;

/// <summary>Who's playing in the current flight scene: whether this game is the host, and how many humans and connections there are.</summary>
internal static class Session
{
    public static bool IsHost { get; private set; }
    public static bool IsSinglePlayer { get; private set; }
    public static int Humans { get; private set; }
    public static int Connections { get; private set; }

    public static void Update(FlightSceneScript scene)
    {
        bool host = true;
        bool single;
        int humans = 0, clients = 0;
        string role;
        try
        {
            var net = scene.FlightSceneNetwork;
            // With no network object at all, the game counts as host.
            host = net == null || net.IsServerStarted;
            if (scene.AllPlayers != null) humans = Valdaren.Shared.Session.HumanPlayers(scene);
            var server = net != null ? net.ServerManager : null;
            if (server != null && server.Started && server.Clients != null)
                clients = server.Clients.Count;
            // Single player needs host, at most one human and at most one connection: host, 1
            // human, 1 client gives single; 2 clients gives multiplayer.
            single = host && humans <= 1 && clients <= 1;
        }
        catch (System.Exception e) { Plugin.LogOnce("session", "Couldn't count the players (" + e.Message + "); treating the game as multiplayer."); single = false; }
        // If counting threw, host and the counts keep whatever was set before the throw.
        IsHost = host;
        IsSinglePlayer = single;
        Humans = humans;
        Connections = clients;
        role = !host ? "a guest in multiplayer" : single ? "single player" : "the host in multiplayer";
        // _last starts empty, so the first Update always logs.
        if (role != _last)
        {
            _last = role;
            Plugin.Log.LogInfo($"Session: {role} ({humans} human player{(humans == 1 ? "" : "s")}, {clients} connection{(clients == 1 ? "" : "s")}).");
        }
    }

    /// <summary>
    /// Leaves IsHost, Humans and Connections as they were.
    /// </summary>
    public static void Reset() { IsSinglePlayer = false; _last = ""; }
    private static string _last = "";
}
