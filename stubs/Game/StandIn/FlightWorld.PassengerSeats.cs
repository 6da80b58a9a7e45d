// The stand-in flight scene, the pieces 005 Passenger Seats needs: an "Airliner" with a pilot seat in its cockpit and two
// passenger seats on its deck, and another player's machine as this one hears it: where it has the player's character,
// and the client RPCs it sends. Host-facing: MoveRemoteCharacter, ReceiveRpc.
using System;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Craft.Parts.Modifiers;
using Assets.Scripts.Craft.Parts.Modifiers.Character;
using Assets.Scripts.Flight;
using Assets.Scripts.Multiplayer;
using UnityEngine;

namespace StandIn
{
    public static partial class FlightWorld
    {
        // Part ids: the cockpit 1, the passenger seats 2 (left) and 3 (right), 1.5 m either side of the middle of the deck.
        static void FitSeats(AircraftScript craft)
        {
            craft.MainCockpit.Part.Id = 1;
            craft.MainCockpit.gameObject.AddComponent<SeatScript>();
            for (int id = 2; id <= 3; id++)
            {
                var part = new GameObject("Seat " + id) { layer = craft.gameObject.layer };
                part.transform.SetParent(craft.transform, false);
                part.transform.localPosition = new Vector3(id == 2 ? -1.5f : 1.5f, 1.5f, 0f);
                part.AddComponent<PartScript>().Part.Id = id;
                var pan = part.AddComponent<BoxCollider>();
                pan.center = new Vector3(0f, 0.1f, 0f);
                pan.size = new Vector3(0.6f, 0.2f, 0.6f);
                part.AddComponent<SeatScript>().Data = new SeatData { SeatedPosition = new Vector3(0f, 0.2f, 0f), Animation = ResourceLoader.SeatedAnimation };
                part.AddComponent<IKSeatScript>();
            }
        }

        // Another player's machine has their character here; this machine hears it ten times a second.
        public static void MoveRemoteCharacter(string name, Vector3 at)
        {
            RemotePlayer(name).GetComponent<NetworkCharacterScript>().OwnerPosition = at;
        }

        // Another player's machine sends a client RPC of this type to everyone.
        public static void ReceiveRpc(string name, byte type, byte[] payload)
        {
            RemotePlayer(name);
            FlightSceneScript.Instance.FlightSceneNetwork.ReceiveFromOther((FlightSceneClientRpcType)type, payload);
        }

        static FlightScenePlayer RemotePlayer(string name)
            => FlightSceneScript.Instance?.AllPlayers.FirstOrDefault(p => !p.IsPrimaryLocal && p.Name == name)
               ?? throw new ArgumentException("no remote player " + name);
    }
}
