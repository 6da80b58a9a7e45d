/*
 * Plugin binds the mod's settings, applies its game hooks one class at a time, and decides from
 * which hook classes failed whether the mod runs at all or only loses showing other players
 * seated. Each frame, Update drives Passengers.Tick unless a core hook failed or Passengers
 * reports itself disabled. Update counts failed ticks in a row. It logs only the first few and
 * calls Passengers.Shutdown after a long unbroken run.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Assets.Scripts.Multiplayer;
using Valdaren.Shared;
using UnityEngine.InputSystem;

namespace PassengerSeats
{
    [BepInPlugin(Guid, "Passenger Seats", "0.1.4")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "jalteria.sp2.passengerseats";
        internal static ManualLogSource Log;

        internal static ConfigEntry<Key> SitKey;
        internal static ConfigEntry<float> SitRange;
        internal static ConfigEntry<bool> VerboseLogging;

        /// <summary>Whether hooks this mod needs to see other players' data are present.
        /// Without them sitting still works, but other players never show seated.</summary>
        internal static bool RemotePacketsPatched;

        /// <summary>False when a hook the feature itself needs did not apply;
        /// the mod then does nothing.</summary>
        internal static bool CorePatched = true;

        /// <summary>
        /// Patch classes whose failure to apply turns the whole mod off; a failure of any class
        /// outside this set only loses that class's feature.
        /// </summary>
        private static readonly HashSet<Type> CorePatches = new HashSet<Type>
        {
            typeof(FlightSceneAwakePatch),
            typeof(PlayerUpdatePatch),
            typeof(EnterAircraftPatch),
            typeof(SpawnAircraftPatch),
        };

        /// <summary>
        /// Number of Tick calls in a row that threw; any successful tick resets it to zero.
        /// </summary>
        int _consecutiveErrors;

        void Awake()
        {
            Log = Logger;
            SharedLog.Source = Log;
            SitKey = Config.Bind("Controls", "SitKey", Key.G,
                "Sit in the nearest free passenger seat, or stand up again. The game's Enter/Exit craft key also stands you up.");
            SitRange = Config.Bind("Controls", "SitRange", 2.5f,
                "How close (metres) you must stand to a passenger seat to sit in it, measured to the seat itself.");
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Log seat/unseat events and network messages.");

            var failed = Patching.PatchAll(new Harmony(Guid), typeof(Plugin).Assembly);
            // Exists returns true as soon as one failed class is in CorePatches, so a single
            // missing core hook disables everything.
            CorePatched = !failed.Exists(CorePatches.Contains);
            RemotePacketsPatched = !failed.Contains(typeof(RemoteCharacterDataPatch));

            if (!CorePatched)
            {
                Log.LogWarning("Passenger Seats is disabled: a required game hook is missing (the game may have changed).");
            }
            else if (!RemotePacketsPatched)
            {
                Log.LogWarning("Other passengers will be shown standing (their character hook is missing); sitting still works.");
            }

            Log.LogInfo("Passenger Seats 0.1.4 loaded.");
        }

        void Update()
        {
            if (!CorePatched || Passengers.Disabled)
            {
                return;
            }
            try
            {
                Passengers.Tick();
                _consecutiveErrors = 0;
            }
            catch (Exception e)
            {
                _consecutiveErrors++;
                // Failures 1 to 3 in a row are logged in full; from the fourth on they stay silent
                // so a per-frame error cannot flood the log.
                if (_consecutiveErrors <= 3)
                {
                    Log.LogError("Update failed: " + e);
                }
                // At 300 consecutive failures, about five seconds at 60 frames per second, the mod
                // calls Passengers.Shutdown.
                if (_consecutiveErrors >= 300)
                {
                    Log.LogError("Passenger Seats switched itself off for this session after repeated errors.");
                    Passengers.Shutdown();
                }
            }
        }

        internal static void Verbose(string message)
        {
            // Reads the bound config entry, so this must only be called after Awake has run.
            if (VerboseLogging.Value)
            {
                Log.LogInfo(message);
            }
        }
    }
}
