using System.Reflection;
using Assets.Scripts.Craft;
using BepInEx.Bootstrap;
using UnityEngine;
using Valdaren.Shared;

namespace PassengerSeats
{
    /// <summary>
    /// Hands a local player who stood up from a passenger seat over to Walkable Craft, so the character starts out in
    /// the moving craft's frame. Walkable Craft is another mod: it is found by its GUID when it is loaded, and its
    /// hand-off is internal to it, so it is called by reflection. Without the mod nothing happens.
    /// </summary>
    internal static class WalkableCraftBridge
    {
        private const string WalkableCraftGuid = "jalteria.sp2.walkablecraft";

        public static void OnExitedSeat(AircraftScript craft, Rigidbody body)
        {
            if (!Chainloader.PluginInfos.TryGetValue(WalkableCraftGuid, out var info) || info.Instance == null)
            {
                return;
            }

            var handOff = info.Instance.GetType().GetMethod("OnExitedSeat", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(AircraftScript), typeof(Rigidbody) }, null);

            if (handOff == null)
            {
                SharedLog.Once("walkable craft hand-off", "Walkable Craft has no seat hand-off (it may have changed); standing up won't put you in the craft's frame.");
                return;
            }

            try
            {
                handOff.Invoke(info.Instance, new object[] { craft, body });
            }
            catch (TargetInvocationException e)
            {
                // The inner exception is thrown so the caller logs the real cause.
                throw e.InnerException ?? e;
            }
        }
    }
}
