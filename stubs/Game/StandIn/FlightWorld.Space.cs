// The stand-in flight scene's world, continued: its sky, flight UI and network game (single player hosts one), the
// engines of the crafts that have them, and players joining from other machines. Host-facing: PlayerJoins.
using System;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Craft.Parts.Modifiers;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.UI;
using Assets.Scripts.Multiplayer;
using Enviro;
using UnityEngine;

namespace StandIn
{
    public static partial class FlightWorld
    {
        static void BuildSkyUiAndNetwork(FlightSceneScript scene)
        {
            new GameObject("Enviro").AddComponent<EnviroManager>();
            var network = new GameObject("Network").AddComponent<NetworkGameManager>();
            network.Host();
            Game.Instance.NetworkGameManager = network;
            scene.LocalPlayer.NetworkPlayer = scene.LocalPlayer.gameObject.AddComponent<NetworkPlayerScript>();
            scene.LocalPlayer.NetworkPlayer.IsOwner = true;
        }

        // A craft made here is this machine's to simulate. A "Turbojet" has a jet engine of the current kind; a
        // "Hybrid" has older engines: a jet, an afterburning jet and a rocket that needs no air. Others have none.
        static void FitOut(AircraftScript craft)
        {
            craft.gameObject.AddComponent<NetworkAircraftScript>().IsOwner = true;
            switch (craft.name)
            {
                case "Airliner":
                    FitSeats(craft);
                    break;
                case "Turbojet":
                    Part<Assets.Scripts.Craft.Parts.Modifiers.Propulsion.Jet.JetEngineScript>(craft, "Jet").MaxThrust = 50000f;
                    break;
                case "Hybrid":
                    Part<JetEngineScript>(craft, "Jet").Engine = new EngineData { RequiredAirIntake = 1f, Thrust = 30000f };
                    Part<JetEngineAfterburningScript>(craft, "Afterburning Jet").Engine =
                        new EngineData { RequiredAirIntake = 1f, Thrust = 30000f, AfterburnerThrust = 20000f };
                    Part<JetEngineScript>(craft, "Rocket").Engine = new EngineData { Thrust = 20000f };
                    break;
            }
        }

        static T Part<T>(AircraftScript craft, string name) where T : Component
        {
            var part = new GameObject(name);
            part.transform.SetParent(craft.transform, false);
            part.AddComponent<PartScript>();
            return part.AddComponent<T>();
        }

        // Another player joins the hosted game in the named craft; their machine simulates it, so here it is remote.
        public static AircraftScript PlayerJoins(string name, string craftName)
        {
            NetworkGameManager network = Game.Instance?.NetworkGameManager;
            if (network == null) throw new InvalidOperationException("no network game: load a flight scene");
            var player = new GameObject(name).AddComponent<FlightScenePlayer>();
            player.NetworkPlayer = player.gameObject.AddComponent<NetworkPlayerScript>();
            network.Join(player.NetworkPlayer);
            AircraftScript craft = SpawnCraft(craftName);
            craft.RemoteAircraft = true;
            craft.NetworkAircraft.IsOwner = false;
            player.Aircraft = craft;
            return craft;
        }
    }
}
