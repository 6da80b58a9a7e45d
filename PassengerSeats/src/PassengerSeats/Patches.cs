using System;
using Assets.Scripts.Flight;
using Assets.Scripts.Multiplayer;
using HarmonyLib;
using UnityEngine;

namespace PassengerSeats
{
    /// <summary>
    /// The flight scene wakes: the passenger state starts anew and listens on the scene's network.
    /// </summary>
    [HarmonyPatch(typeof(FlightSceneScript), "Awake")]
    internal static class FlightSceneAwakePatch
    {
        static void Postfix(FlightSceneScript __instance)
        {
            Passengers.OnFlightSceneAwake(__instance);
        }
    }

    /// <summary>
    /// Runs after the game has placed the player for this frame, so a seated player ends the frame in the seat.
    /// </summary>
    [HarmonyPatch(typeof(FlightScenePlayer), "Update")]
    internal static class PlayerUpdatePatch
    {
        static void Postfix(FlightScenePlayer __instance)
        {
            Passengers.FollowSeat(__instance);
        }
    }

    /// <summary>
    /// A player getting into a craft leaves their passenger seat first. The Enter/Exit Craft press that stood the local
    /// player up this very frame is not taken as getting in as well.
    /// </summary>
    [HarmonyPatch(typeof(FlightScenePlayer), nameof(FlightScenePlayer.EnterAircraft))]
    internal static class EnterAircraftPatch
    {
        static bool Prefix(FlightScenePlayer __instance)
        {
            if (__instance.IsPrimaryLocal && Passengers.LocalUnseatFrame == Time.frameCount)
            {
                // Returning false skips the game's EnterAircraft for this press.
                return false;
            }

            Passengers.OnPlayerEnteringAircraft(__instance);
            return true;
        }
    }

    /// <summary>
    /// A craft spawned for the local player to fly, from the designer: the local passenger stands up first, as on
    /// entering the designer.
    /// </summary>
    [HarmonyPatch(typeof(FlightSceneScript), nameof(FlightSceneScript.SpawnAircraft))]
    internal static class SpawnAircraftPatch
    {
        static void Prefix()
        {
            Passengers.OnEnteringDesigner();
        }
    }

    /// <summary>
    /// Another player's character position arrived; for a seated player it is weighed against their seat.
    /// </summary>
    [HarmonyPatch(typeof(NetworkCharacterScript), nameof(NetworkCharacterScript.OnRemoteCharacterData))]
    internal static class RemoteCharacterDataPatch
    {
        static void Postfix(NetworkCharacterScript __instance, ArraySegment<byte> data)
        {
            var player = __instance.GetComponent<FlightScenePlayer>();

            if (player == null || player.NetworkPlayer == null || !Passengers.IsPassenger(player.NetworkPlayer.PlayerId))
            {
                return;
            }

            Passengers.CheckReportedPosition(Passengers.Get(player.NetworkPlayer.PlayerId), __instance, data);
        }
    }

    /// <summary>
    /// A player unloading stands up on this client while their character is still there to restore. Not a core hook:
    /// without it the seat is cleaned up on the next tick, with nothing restored.
    /// </summary>
    [HarmonyPatch(typeof(FlightScenePlayer), "OnDestroy")]
    internal static class PlayerUnloadingPatch
    {
        static void Prefix(FlightScenePlayer __instance)
        {
            Passengers.OnPlayerUnloading(__instance);
        }
    }
}
