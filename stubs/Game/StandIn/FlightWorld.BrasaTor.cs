// The stand-in world's flight UI and other players: the flight scene gets its UI (the in-flight menu on pause) and
// world; a remote player can join the flight, which makes it a multiplayer session.
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.UI;
using Assets.Scripts.Multiplayer;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static partial class FlightWorld
    {
        static void BuildFlightUi(FlightSceneScript scene)
        {
            scene.gameObject.AddComponent<FlightUIScript>();
        }

        public static FlightScenePlayer AddRemotePlayer(string name)
        {
            if (FlightSceneScript.Instance == null) throw new System.InvalidOperationException("no flight scene loaded");
            var player = new GameObject("RemotePlayer " + name).AddComponent<FlightScenePlayer>();
            player.Name = name;
            player.NetworkPlayer = player.gameObject.AddComponent<NetworkPlayerScript>();
            Game.Instance.NetworkGameManager.Join(player.NetworkPlayer);
            return player;
        }

        public static void RemoveRemotePlayer(string name)
        {
            FlightScenePlayer player = FlightSceneScript.Instance?.AllPlayers.FirstOrDefault(p => p.NetworkPlayer != null && p.Name == name)
                ?? throw new System.ArgumentException("no remote player " + name);
            Game.Instance.NetworkGameManager.Leave(player.NetworkPlayer);
            if (player.Aircraft != null) Object.DestroyImmediate(player.Aircraft.gameObject);
            Object.DestroyImmediate(player.gameObject);
        }

        public static void SetDesignerOpen(bool open)
        {
            (FlightSceneScript.Instance ?? throw new System.InvalidOperationException("no flight scene loaded")).Designer.SetActive(open);
        }
    }
}
