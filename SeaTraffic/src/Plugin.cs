/*
 * Keeps fleets of ships sailing on open water around the player, as a BepInEx plugin. Awake binds
 * the settings, and Update runs Tick each frame: Tick resets all per-scene state when the flight
 * scene changes, keeps a land/water grid built around the player, applies routes planned on worker
 * threads, and every 3 s removes far fleets and starts at most one missing one. A fleet is added
 * in stages: TrySpawn queues a path search through Plan, PollJobs hands the path to OnSpawnRoute
 * on the game thread, and the SpawnShips coroutine places one ship per frame. LateUpdate draws
 * lights and ticks sounds, and static members expose status rows and menu actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Assets.Scripts;
using Assets.Scripts.Flight;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Valdaren.Shared;
using HarmonyLib;
using UnityEngine;

namespace SeaTraffic
{
    // Cargo ships, carrier groups and attack squadrons that sail around the
    // map.
    //
    // The mod keeps its own land/water grid of the sea around the player and
    // plans every fleet's route on it, clear of the coast.

    [BepInPlugin(Guid, "Sea Traffic", "0.5.2")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin id given to the BepInPlugin attribute above.
        /// </summary>
        public const string Guid = "jalteria.sp2.seatraffic";
        /// <summary>
        /// Tick and LateUpdate only do their work while the game's current map id equals this
        /// string.
        /// </summary>
        public const string MapId = "DefaultMap";
        public const string BrasaTorTab = "Sea Traffic";

        /// <summary>
        /// Assigned in Awake from the plugin's Logger and also handed to SharedLog; anything that
        /// logs through it assumes Awake has run.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// All settings are static so other types can read them. They stay null until Awake binds
        /// them, which is why Detail checks DetailedLog for null.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> CargoShips;
        internal static ConfigEntry<int> CarrierGroups;
        internal static ConfigEntry<int> AttackSquadrons;
        internal static ConfigEntry<float> SpawnRadiusKm;
        internal static ConfigEntry<bool> AllowInMultiplayer;
        internal static ConfigEntry<float> CargoSpeed;
        internal static ConfigEntry<float> CarrierSpeed;
        internal static ConfigEntry<float> AttackBoatSpeed;
        internal static ConfigEntry<float> CargoShipScale;
        /// <summary>
        /// Hidden setting read only by the one-time speed migration in Awake.
        /// </summary>
        static ConfigEntry<int> SettingsVersion;
        internal static ConfigEntry<int> EscortsPerCarrier;
        internal static ConfigEntry<int> BoatsPerSquadron;
        internal static ConfigEntry<string> CarrierModels;
        internal static ConfigEntry<string> EscortModels;
        internal static ConfigEntry<string> CargoModels;
        internal static ConfigEntry<string> AttackBoatModels;
        /// <summary>
        /// Default for AttackBoatModels. If no attack boat model loads, ModelsReady falls back to
        /// ShipFactory.PatrolModel.
        /// </summary>
        internal const string OldDestroyer = "Flight/Locations/SPN/NewYoke/Old Destroyer";
        internal static ConfigEntry<float> AnchorMinutes;
        internal static ConfigEntry<float> WeaveAngle;
        internal static ConfigEntry<float> TurnRadiusScale;
        internal static ConfigEntry<float> ShoreClearance;
        internal static ConfigEntry<float> GridCellSize;
        internal static ConfigEntry<string> ExtraObstacles;
        internal static ConfigEntry<bool> HostileBoats;
        internal static ConfigEntry<float> FireRange;
        internal static ConfigEntry<float> FireInterval;
        internal static ConfigEntry<float> MissileSpeed;
        internal static ConfigEntry<bool> Destructible;
        internal static ConfigEntry<float> Toughness;
        internal static ConfigEntry<bool> Targetable;
        internal static ConfigEntry<float> HideDistanceKm;
        internal static ConfigEntry<float> ShadowDistance;
        internal static ConfigEntry<float> CollisionDistance;
        internal static ConfigEntry<bool> Wakes;
        internal static ConfigEntry<bool> DetailedLog;
        internal static ConfigEntry<bool> DockedShips;
        internal static ConfigEntry<int> DockedShipsPerPort;
        internal static ConfigEntry<bool> ShipLights;
        internal static ConfigEntry<bool> HarbourLights;
        internal static ConfigEntry<bool> LighthouseBeams;
        internal static ConfigEntry<float> BeamBrightness;
        internal static ConfigEntry<float> LightBrightness;
        internal static ConfigEntry<float> LightSize;
        internal static ConfigEntry<float> LightDistanceKm;
        internal static ConfigEntry<bool> LightsInDaytime;
        internal static ConfigEntry<bool> SmallBoatsOn;
        internal static ConfigEntry<int> SmallBoatCount;
        internal static ConfigEntry<float> SmallBoatRangeKm;
        internal static ConfigEntry<bool> Sailboats;
        internal static ConfigEntry<bool> SpeedboatsJetSkis;
        internal static ConfigEntry<bool> FishingBoats;
        internal static ConfigEntry<bool> YachtsTugs;
        internal static ConfigEntry<bool> Ferries;
        internal static ConfigEntry<int> FerryCount;
        internal static ConfigEntry<bool> ShipSoundsOn;
        internal static ConfigEntry<float> ShipSoundsVolume;
        internal static ConfigEntry<int> MaxAudibleVessels;

        /// <summary>
        /// Read from Session, which Tick updates every frame while a scene exists and resets
        /// otherwise.
        /// </summary>
        internal static bool IsSinglePlayer => Session.IsSinglePlayer;
        /// <summary>
        /// Recomputed on every Tick: true only with HostileBoats on, a single-player session and
        /// the scene not in peaceful mode.
        /// </summary>
        internal static bool HostileNow { get; private set; }

        internal const ushort NeutralTeam = 2;

        /// <summary>
        /// Set in Awake. The static status and menu lambdas go through it, so they do nothing while
        /// it is null.
        /// </summary>
        static Plugin _instance;
        /// <summary>
        /// Holds each fleet from the moment TrySpawn queues its route, including fleets still
        /// planning or building ships. Asynchronous callbacks check membership here to tell whether
        /// their fleet was removed in the meantime.
        /// </summary>
        readonly List<Fleet> _fleets = new List<Fleet>();

        // Route planning happens on background threads.
        readonly List<Job> _jobs = new List<Job>();

        /// <summary>
        /// The scene seen on the previous Tick; a different instance, including null, triggers the
        /// full reset at the top of Tick.
        /// </summary>
        FlightSceneScript _scene;
        /// <summary>
        /// _sceneStart drives the 5 s settle delay, the 15 s wait for coast sampling and the 60 s
        /// wait for wakes. _nextCheck spaces Monitor/AutoSpawn 3 s apart, _nextBuildAttempt holds
        /// the 30 s back-off after a failed grid build, and _pausedUntil the 2 s pause after an
        /// exception.
        /// </summary>
        float _sceneStart, _nextCheck, _nextBuildAttempt, _pausedUntil;
        /// <summary>
        /// Set when coast sampling adds data, cleared when a build starts; a set flag forces a
        /// rebuild at most once per 30 s.
        /// </summary>
        bool _coastChanged;
        /// <summary>
        /// Index of the fleet kind AutoSpawn checks first on its next run.
        /// </summary>
        int _roundRobin;
        /// <summary>
        /// Last user-facing message from spawning, building or the menu; StatusRows shows it when
        /// it is not empty.
        /// </summary>
        string _status = "";

        void Awake()
        {
            // Logger is captured before anything else so the binding below and ShipSounds can log.
            Log = Logger;
            SharedLog.Source = Log;
            Enabled = Config.Bind("Traffic", "Enabled", true, "Spawn ship traffic around you.");
            CargoShips = Config.Bind("Traffic", "CargoShips", 4,
                new ConfigDescription("Cargo ships kept around you.", new AcceptableValueRange<int>(0, 20), "valdaren:label=Cargo Ships"));
            CarrierGroups = Config.Bind("Traffic", "CarrierGroups", 1,
                new ConfigDescription("Carrier groups (a carrier with escorts) kept around you.", new AcceptableValueRange<int>(0, 4), "valdaren:label=Carrier Groups"));
            AttackSquadrons = Config.Bind("Traffic", "AttackSquadrons", 1,
                new ConfigDescription("Squadrons of fast attack boats kept around you.", new AcceptableValueRange<int>(0, 6), "valdaren:label=Attack Boat Squadrons"));
            // Also sets DespawnRange (1.6 times this) and, through it, the size of the grid built
            // around the player.
            SpawnRadiusKm = Config.Bind("Traffic", "SpawnRadiusKm", 30f,
                new ConfigDescription("Ships appear within this distance and are removed beyond 1.6x it.", new AcceptableValueRange<float>(10f, 80f), "valdaren:label=Spawn Radius", "valdaren:unit= km", "valdaren:step=1"));
            AllowInMultiplayer = Config.Bind("Traffic", "AllowInMultiplayer", true,
                new ConfigDescription("As the host of a multiplayer game, still show ships. They exist only on your computer: other players don't see them. In multiplayer they're scenery only: you fly through them, they can't be targeted, damaged or sunk, and never fire.", null, "valdaren:label=Ships in Multiplayer (Host Only, Local)"));
            SmallBoatsOn = Config.Bind("Small Boats", "SmallBoats", true,
                new ConfigDescription("Small boats along the coasts near you: sailboats, speedboats, jet skis, fishing boats, motor yachts, tugs, and ferries between neighbouring harbours.", null, "valdaren:label=Small Boats"));
            SmallBoatCount = Config.Bind("Small Boats", "SmallBoatCount", 12,
                new ConfigDescription("Small boats kept around you (ferries not included). Only where there's coast nearby.", new AcceptableValueRange<int>(0, 40), "valdaren:label=Small Boats Around You"));
            SmallBoatRangeKm = Config.Bind("Small Boats", "SmallBoatRangeKm", 6f,
                new ConfigDescription("Small boats appear within this distance of you and are removed beyond 1.5x it.", new AcceptableValueRange<float>(2f, 15f), "valdaren:label=Small Boat Range", "valdaren:unit= km", "valdaren:step=0.5"));
            Sailboats = Config.Bind("Small Boats", "Sailboats", true,
                new ConfigDescription("Sailboats: tack upwind, heel in the wind, trim their sails.", null, "valdaren:label=Sailboats"));
            SpeedboatsJetSkis = Config.Bind("Small Boats", "SpeedboatsJetSkis", true,
                new ConfigDescription("Speedboats running between bays, and jet skis zig-zagging off beaches (by day).", null, "valdaren:label=Speedboats & Jet Skis"));
            FishingBoats = Config.Bind("Small Boats", "FishingBoats", true,
                new ConfigDescription("Fishing boats working the grounds a few km offshore.", null, "valdaren:label=Fishing Boats"));
            YachtsTugs = Config.Bind("Small Boats", "YachtsTugs", true,
                new ConfigDescription("Motor yachts cruising the coast, and tugs around the harbours.", null, "valdaren:label=Motor Yachts & Tugs"));
            Ferries = Config.Bind("Small Boats", "Ferries", true,
                new ConfigDescription("Car ferries shuttling between neighbouring harbours (e.g. New Yoke and Bannock), waiting a couple of minutes at each end.", null, "valdaren:label=Ferries"));
            FerryCount = Config.Bind("Small Boats", "FerryCount", 2,
                new ConfigDescription("Ferries at most around you (one per crossing).", new AcceptableValueRange<int>(1, 4), "valdaren:label=Ferries Around You"));
            DockedShips = Config.Bind("Harbours", "DockedShips", true,
                new ConfigDescription("Ships moored alongside the quays of the harbours near you (container ships, tugs, yachts).", null, "valdaren:label=Docked Ships"));
            DockedShipsPerPort = Config.Bind("Harbours", "DockedShipsPerPort", 4,
                new ConfigDescription("How many ships each harbour gets at most (fewer if its quays are short).", new AcceptableValueRange<int>(0, 12), "valdaren:label=Docked Ships Per Harbour"));
            ShipLights = Config.Bind("Lights", "ShipLights", true,
                new ConfigDescription("Ships' lights at night: masthead, red/green sidelights and stern light under way, anchor lights when stopped, deck and window lights, carrier deck lights.", null, "valdaren:label=Ship Lights"));
            HarbourLights = Config.Bind("Lights", "HarbourLights", true,
                new ConfigDescription("Harbour lights at night: lamps along the quays, red lights and floodlights on cranes, flashing pier-head lights and lighthouses.", null, "valdaren:label=Harbour Lights"));
            LighthouseBeams = Config.Bind("Lights", "LighthouseBeams", true,
                new ConfigDescription("Lighthouses' two rotating beams, faint shafts of light over the sea at night (clearest in haze, fog and under cloud). Off: the lantern still flashes.", null, "valdaren:label=Lighthouse Beams"));
            BeamBrightness = Config.Bind("Lights", "BeamBrightness", 1f,
                new ConfigDescription("How bright the lighthouse beams are (1 = faint, as seen from a distance on a real night).", new AcceptableValueRange<float>(0.1f, 4f), "valdaren:label=Beam Brightness", "valdaren:step=0.1"));
            LightBrightness = Config.Bind("Lights", "LightBrightness", 4f,
                new ConfigDescription("How bright ship and harbour lights glow (high enough to bloom).", new AcceptableValueRange<float>(0.5f, 15f), "valdaren:label=Light Brightness", "valdaren:step=0.5"));
            LightSize = Config.Bind("Lights", "LightSize", 5f,
                new ConfigDescription("Smallest size of a light's glow on screen, however far away.", new AcceptableValueRange<float>(1f, 16f), "valdaren:label=Light Size", "valdaren:unit= px", "valdaren:step=0.5"));
            LightDistanceKm = Config.Bind("Lights", "LightDistanceKm", 40f,
                new ConfigDescription("Lights are drawn out to this distance (dim deck and window lights less far).", new AcceptableValueRange<float>(5f, 80f), "valdaren:label=Light Distance", "valdaren:unit= km", "valdaren:step=1"));
            LightsInDaytime = Config.Bind("Lights", "LightsInDaytime", false,
                new ConfigDescription("Testing: show the night lights in daytime too.", null, "valdaren:label=Show Lights In Daytime (Test)"));
            ShipSoundsOn = Config.Bind("Sounds", "ShipSounds", true,
                new ConfigDescription("Engine and bow-wave sounds from the ships and boats near you: big ships' diesels heard 1.5–2 km off, outboards and jet skis a few hundred m, the wash of anything under way up close. Purely local audio.", null, "valdaren:label=Ship Sounds"));
            ShipSoundsVolume = Config.Bind("Sounds", "Volume", 0.8f,
                new ConfigDescription("Volume of the ship sounds (on top of the game's master volume).", new AcceptableValueRange<float>(0f, 1.5f), "valdaren:label=Volume", "valdaren:percent", "valdaren:step=0.05"));
            MaxAudibleVessels = Config.Bind("Sounds", "MaxAudibleVessels", 6,
                new ConfigDescription("How many of the loudest nearby vessels are heard at once (each uses two sound sources).", new AcceptableValueRange<int>(1, 12), "valdaren:label=Max Audible Vessels"));
            CargoSpeed = Config.Bind("Ships", "CargoSpeed", 25f,
                new ConfigDescription("Cargo ship cruising speed (each ship varies by ±10%).", new AcceptableValueRange<float>(5f, 50f), "valdaren:unit= m/s", "valdaren:step=1"));
            CarrierSpeed = Config.Bind("Ships", "CarrierSpeed", 35f,
                new ConfigDescription("Carrier group cruising speed.", new AcceptableValueRange<float>(5f, 60f), "valdaren:unit= m/s", "valdaren:step=1"));
            AttackBoatSpeed = Config.Bind("Ships", "AttackBoatSpeed", 50f,
                new ConfigDescription("Attack boat cruising speed.", new AcceptableValueRange<float>(10f, 80f), "valdaren:unit= m/s", "valdaren:step=1"));
            CargoShipScale = Config.Bind("Ships", "CargoShipScale", 4f,
                new ConfigDescription("Size of the built-in container ships: 1 = real-world size (150–230 m), 4 = 600–900 m.", new AcceptableValueRange<float>(1f, 6f), "valdaren:label=Cargo Ship Size", "valdaren:step=0.25"));
            EscortsPerCarrier = Config.Bind("Ships", "EscortsPerCarrier", 3, new ConfigDescription("Destroyers escorting each carrier.", new AcceptableValueRange<int>(0, 4)));
            BoatsPerSquadron = Config.Bind("Ships", "BoatsPerSquadron", 4, new ConfigDescription("Boats in each attack squadron.", new AcceptableValueRange<int>(1, 8)));
            CarrierModels = Config.Bind("Ships", "CarrierModels", "CarrierLarge", "SP2 ship models used as carriers, separated by |. Available: CarrierLarge, CarrierLarge 1.");
            EscortModels = Config.Bind("Ships", "EscortModels", "Destroyer|DestroyerZumwalt|DestroyerWW2", "Models used as carrier escorts, separated by |. Available: Destroyer, DestroyerZumwalt, DestroyerWW2, NuclearSub, PatrolBoat.");
            CargoModels = Config.Bind("Ships", "CargoModels", "Cargo", "Models used as cargo ships, separated by |. Cargo = the built-in container ship; SP2 models (e.g. Yacht) also work.");
            AttackBoatModels = Config.Bind("Ships", "AttackBoatModels", OldDestroyer, "Models used as attack boats, separated by |. Default: Old Destroyer, a helipad-equipped destroyer (falls back to PatrolBoat, the built-in fast attack craft, if missing). Yacht also works.");
            AnchorMinutes = Config.Bind("Ships", "AnchorMinutes", 3f,
                new ConfigDescription("How long cargo ships wait at a port before sailing on (±25%).", new AcceptableValueRange<float>(0f, 15f), "valdaren:unit= min", "valdaren:step=0.5"));
            WeaveAngle = Config.Bind("Ships", "WeaveAngle", 20f,
                new ConfigDescription("How far attack boats weave either side of their course.", new AcceptableValueRange<float>(0f, 45f), "valdaren:unit=°", "valdaren:step=1"));
            TurnRadiusScale = Config.Bind("Ships", "TurnRadiusScale", 1f,
                new ConfigDescription("Multiplies every ship's turning circle (1 = about 2-3 ship lengths).", new AcceptableValueRange<float>(0.5f, 3f), "valdaren:step=0.1"));
            ShoreClearance = Config.Bind("Navigation", "ShoreClearance", 1500f,
                new ConfigDescription("Sea lanes keep at least this far from land (carrier groups add their formation's width).", new AcceptableValueRange<float>(500f, 5000f), "valdaren:unit= m", "valdaren:step=100"));
            GridCellSize = Config.Bind("Navigation", "GridCellSize", 400f,
                new ConfigDescription("Resolution of the land/water map used to plan routes. Smaller = more precise, slower to build.", new AcceptableValueRange<float>(200f, 1000f), "valdaren:unit= m", "valdaren:step=50"));
            ExtraObstacles = Config.Bind("Navigation", "ExtraObstacles", "", "More places ships must avoid, as x,z,radius in metres (world coordinates), separated by |.");
            HostileBoats = Config.Bind("Combat", "HostileBoats", false,
                new ConfigDescription("Attack boats fire missiles at you when you're in range. Single player only.", null, "valdaren:label=Hostile Attack Boats"));
            FireRange = Config.Bind("Combat", "FireRange", 6000f,
                new ConfigDescription("Hostile boats fire within this distance.", new AcceptableValueRange<float>(1000f, 15000f), "valdaren:unit= m", "valdaren:step=250"));
            FireInterval = Config.Bind("Combat", "FireInterval", 20f,
                new ConfigDescription("Seconds between missiles from each boat (±30%).", new AcceptableValueRange<float>(5f, 90f), "valdaren:unit= s", "valdaren:step=1"));
            MissileSpeed = Config.Bind("Combat", "MissileSpeed", 250f,
                new ConfigDescription("Speed of the boats' missiles.", new AcceptableValueRange<float>(150f, 450f), "valdaren:unit= m/s", "valdaren:step=10"));
            Destructible = Config.Bind("Combat", "Destructible", true, "Ships take damage from your guns, missiles and bombs, and sink. Single player only.");
            Toughness = Config.Bind("Combat", "Toughness", 1f,
                new ConfigDescription("Multiplies how much damage ships take before sinking.", new AcceptableValueRange<float>(0.25f, 5f), "valdaren:step=0.25"));
            Targetable = Config.Bind("Combat", "Targetable", false,
                new ConfigDescription("Every ship can be locked onto with weapons (hostile attack boats always can). Single player only.", null, "valdaren:label=All Ships Targetable"));
            HideDistanceKm = Config.Bind("Performance", "HideDistanceKm", 18f,
                new ConfigDescription("Ships beyond this distance aren't drawn (their lights still are at night).", new AcceptableValueRange<float>(3f, 40f), "valdaren:label=Hide Distance", "valdaren:unit= km", "valdaren:step=1"));
            ShadowDistance = Config.Bind("Performance", "ShadowDistance", 1500f,
                new ConfigDescription("Ships only cast shadows within this distance.", new AcceptableValueRange<float>(0f, 5000f), "valdaren:unit= m", "valdaren:step=100"));
            CollisionDistance = Config.Bind("Performance", "CollisionDistance", 3000f,
                new ConfigDescription("Ships only keep their colliders within this distance of you; far ones can't be hit anyway.", new AcceptableValueRange<float>(500f, 10000f), "valdaren:unit= m", "valdaren:step=100"));
            Wakes = Config.Bind("Performance", "Wakes", true, "Foam wakes and bow waves behind moving ships.");
            DetailedLog = Config.Bind("Performance", "DetailedLog", false,
                new ConfigDescription("Write every ship spawned, harbour mapped, crane, lighthouse and moored ship found to the BepInEx log (for troubleshooting).", null, "valdaren:label=Detailed Log"));
            SettingsVersion = Config.Bind("Ships", "SettingsVersion", 1,
                new ConfigDescription("Internal.", null, "valdaren:hidden"));

            // Version 1 shipped 10/14/25 m/s; anyone still on those gets the
            // new defaults, once.
            if (SettingsVersion.Value < 2)
            {
                // Mathf.Approximately lets a float read back from the config file still match the
                // old default; a speed the user changed stays as it is.
                if (Mathf.Approximately(CargoSpeed.Value, 10f)) CargoSpeed.Value = 25f;
                if (Mathf.Approximately(CarrierSpeed.Value, 14f)) CarrierSpeed.Value = 35f;
                if (Mathf.Approximately(AttackBoatSpeed.Value, 25f)) AttackBoatSpeed.Value = 50f;
                // Writing 2 means the migration never runs again, even if a speed is later set
                // back to an old value.
                SettingsVersion.Value = 2;
            }

            // Set only after all entries are bound, so the static menu and status members never
            // see unbound settings through it.
            _instance = this;

            // ShipSounds is started inside try so that a failure there leaves the rest of the
            // plugin loaded; Load runs as a coroutine on this behaviour and is given the plugin's
            // file location.
            try { ShipSounds.Init(transform); StartCoroutine(ShipSounds.Load(Info.Location)); }
            catch (Exception e) { Log.LogWarning("Ship sounds couldn't start: " + e.Message); }

            Log.LogInfo($"Sea Traffic 0.5.2 loaded (game version {Application.version}).");
        }

        internal static void LogOnce(string key, string message) => SharedLog.Once(key, message, LogLevel.Warning);

        internal static void Detail(string message)
        {
            // The null check covers calls made before Awake has bound DetailedLog.
            if (DetailedLog != null && DetailedLog.Value) Log.LogInfo(message);
        }

        // The host is whoever's game this is, on a solo game or a server.
        static bool IsHost
        {
            // With no network object the game counts as solo, so this is the host. Ready uses this
            // check, while Tick uses Session.IsHost.
            get
            {
                var network = FlightSceneScript.Instance?.FlightSceneNetwork;
                return network == null || network.IsServerStarted;
            }
        }

        /// <summary>
        /// Dereferences the scene's LocalPlayer without a check, so callers confirm that the scene
        /// and the player exist first.
        /// </summary>
        static Vector3 PlayerPosition => FlightSceneScript.Instance.LocalPlayer.GlobalPosition;
        static Vector2 PlayerXZ => new Vector2(PlayerPosition.x, PlayerPosition.z);
        /// <summary>
        /// In metres. Example: SpawnRadiusKm 30 gives 30 × 1000 × 1.6 = 48000 m, the distance past
        /// which Monitor removes a fleet.
        /// </summary>
        static float DespawnRange => SpawnRadiusKm.Value * 1000f * 1.6f;

        void Update()
        {
            // While paused after a failure, nothing in Tick runs, including the scene-change
            // reset.
            if (Time.unscaledTime < _pausedUntil) return;
            try { Tick(); }
            catch (Exception e)
            {
                // The 2 s pause keeps a failure that repeats every frame from being reported every
                // frame.
                _pausedUntil = Time.unscaledTime + 2f;
                Errors.Report("tick", "Sea Traffic update failed (pausing it for 2 s)", e);
            }
        }

        void Tick()
        {
            var scene = FlightSceneScript.Instance;
            // Every subsystem drops its per-scene state together, so no fleet, job or grid from an
            // earlier scene outlives it. _sceneStart restarts the settle timers.
            if (scene != _scene)
            {
                _scene = scene;
                _fleets.Clear();
                _jobs.Clear();
                SeaMap.Clear();
                ShipFactory.ClearScene();
                Combat.ClearScene();
                Harbours.ClearScene();
                SeaLights.ClearScene();
                SmallBoats.ClearScene();
                Session.Reset();
                _sceneStart = Time.time;
                _nextBuildAttempt = 0f;
                _coastChanged = false;
                _status = "";
            }
            // Session is kept current even off the main map, so the host and single-player checks
            // are fresh once traffic starts.
            if (scene != null) Session.Update(scene); else Session.Reset();
            HostileNow = HostileBoats.Value && IsSinglePlayer && !FlightSceneScript.IsPeacefulMode;
            // Any missiles in flight go as soon as hostility turns off, whatever the reason.
            if (!HostileNow) Combat.RemoveMissiles();

            // All the work below needs a player, the named map and a game world.
            if (scene == null || scene.LocalPlayer == null || Game.Instance?.CurrentMap?.MapId != MapId || GameWorld.Instance == null)
                return;

            bool host = Session.IsHost;
            // Traffic runs only when enabled and hosting, and in multiplayer only with
            // AllowInMultiplayer on. Example: a guest in multiplayer gets active false.
            bool active = Enabled.Value && host && (IsSinglePlayer || AllowInMultiplayer.Value);

            // Harbours are ticked whether or not traffic is active here; they
            // are told which it is. With the mod off, their ships go.
            if (Time.time - _sceneStart >= 5f && Enabled.Value)
            {
                try { Harbours.Tick(active); }
                catch (Exception e) { Errors.Report("harbours", "Harbour update failed", e); }
            }
            else if (!Enabled.Value) Harbours.DespawnAll();

            // Inactive: existing fleets are removed and small boats are ticked with false, then
            // nothing else runs.
            if (!active)
            {
                if (_fleets.Count > 0) DespawnAll();
                SmallBoats.Tick(false);
                return;
            }
            if (Time.time - _sceneStart < 5f) return; // let positions settle

            // Each stage has its own try, so a grid failure still lets fleets move and spawning
            // run.
            try { MaintainGrid(); }
            catch (Exception e) { Errors.Report("grid", "Sea-lane upkeep failed", e); }
            try
            {
                // Finished routes are applied before fleets tick, so TickFleet sees this frame's
                // results. The loop runs over a copy of the list so that it can change while being
                // walked.
                PollJobs();
                foreach (var fleet in _fleets.ToList())
                    TickFleet(fleet);
            }
            catch (Exception e) { Errors.Report("fleets", "Fleet update failed", e); }

            // Monitor runs before AutoSpawn, so a fleet removed as out of range frees its slot in
            // the same check.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 3f;
                try { Monitor(); AutoSpawn(); }
                catch (Exception e) { Errors.Report("spawning", "Spawning or removing ships failed", e); }
            }
            // Small boats run after the big fleets, and only while traffic is active.
            try { SmallBoats.Tick(true); }
            catch (Exception e) { Errors.Report("small-boats", "Small boats update failed", e); }
        }

        void LateUpdate()
        {
            try
            {
                // Uses the cached _scene rather than the live instance, and needs Enabled;
                // otherwise every light is hidden.
                bool inFlight = _scene != null && _scene.LocalPlayer != null && Game.Instance?.CurrentMap?.MapId == MapId;
                if (inFlight && Enabled.Value) SeaLights.Draw(ShipLights.Value, HarbourLights.Value);
                else SeaLights.Hide();
            }
            catch (Exception e) { Errors.Report("lights", "Sea lights failed", e); }

            try { ShipSounds.Tick(); }
            catch (Exception e)
            {
                Errors.Report("ship-sounds", "Ship sounds failed", e);
                // StopAll is wrapped on its own so a second failure while silencing sounds cannot
                // escape LateUpdate.
                try { ShipSounds.StopAll(); } catch { }
            }
        }

        /// <summary>
        /// Lights are the only resource released here.
        /// </summary>
        void OnDestroy() => SeaLights.Dispose();

        // ------------------------------------------------------------------
        // The sea-lane grid
        // ------------------------------------------------------------------

        void MaintainGrid()
        {
            // Times the sampling call so its actual cost can be reported back to FrameBudget.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Sample the coast within this frame's time budget.
            bool sampled = SeaMap.TickSampling(FrameBudget.Take(1f));
            // Marks that a later rebuild may see a different coast; the check further down acts on
            // it.
            if (sampled) _coastChanged = true;

            FrameBudget.Spend(stopwatch.Elapsed.TotalMilliseconds);

            bool built;
            // PollBuild returning true means a build has just finished, which is what the re-plan
            // block acts on.
            try { built = SeaMap.PollBuild(); }
            catch (Exception e)
            {
                // Don't retry every frame if the map can't be built.
                _nextBuildAttempt = Time.time + 30f;
                _status = "Couldn't build the sea lanes (see the log).";
                Log.LogWarning($"Building the sea lanes failed: {e}");
                built = false;
            }

            if (built)
            {
                // Re-plan anything whose route now cuts too close to land.
                var grid = SeaMap.Grid;
                // Fleets still planning or building their ships are skipped; only fleets with a
                // settled route are tested against the new grid.
                foreach (var fleet in _fleets.Where(f => !f.Planning && !f.Spawning && f.RouteBlocked(grid)).ToList())
                {
                    Detail(fleet.Label + ": route now passes too close to land; re-planning.");
                    Replan(fleet);
                }
            }

            // No new build starts while one is running or during the 30 s back-off.
            if (SeaMap.Building || Time.time < _nextBuildAttempt) return;

            var current = SeaMap.Grid;
            var pos = PlayerXZ;
            bool need;
            if (current == null)
            {
                // Wait for the coast sampling to finish, for up to 15 s.
                need = !SeaMap.SamplingBusy || Time.time - _sceneStart > 15f;
            }
            else
            {
                // Rebuild when the player gets within DespawnRange + 10 km of the grid's edge.
                // Example: 30 km spawn radius gives 48 + 10 = 58 km. The grid is built 68 km out
                // on each side, so, if Origin and Max are the requested rectangle's corners, the
                // player can move about 10 km from the build centre before a rebuild starts.
                float range = DespawnRange + 10000f;
                need = pos.x - range < current.Origin.x || pos.y - range < current.Origin.y
                    || pos.x + range > current.Max.x || pos.y + range > current.Max.y
                    // or the coast changed since the last build
                    || (_coastChanged && Time.time - SeaMap.LastBuildStart >= 30f);
            }
            if (!need) return;

            // Reached on the first build, on an edge approach, or when the coast has changed and
            // the last build started at least 30 s ago.
            StartGridBuild();
        }

        void StartGridBuild()
        {
            // Half-width of a square centred on the player. Example: 30 km spawn radius gives
            // 48000 + 20000 = 68000 m, a 136 km square.
            float half = DespawnRange + 20000f;
            var pos = PlayerXZ;
            try
            {
                // Cleared before the build starts, so coast samples taken while it runs set the
                // flag again and lead to a later rebuild.
                _coastChanged = false;
                SeaMap.StartBuild(new Rect(pos.x - half, pos.y - half, half * 2f, half * 2f));
            }
            catch (Exception e)
            {
                // Same 30 s back-off as a failed PollBuild, so a build that won't start isn't
                // retried every frame.
                _nextBuildAttempt = Time.time + 30f;
                _status = "Couldn't build the sea lanes (see the log).";
                Log.LogWarning($"Starting the sea-lane build failed: {e}");
            }
        }


        /// <summary>Runs work on a background thread and hands the result back on the game thread.</summary>
        void Plan(Func<List<Vector2>> work, Action<List<Vector2>> done)
        {
            // Task.Run puts the work on the thread pool, so callers capture the grid, points and
            // numbers beforehand. The done callback runs later from PollJobs on the game thread.
            _jobs.Add(new Job { Task = Task.Run(work), Done = done });
        }

        void PollJobs()
        {
            // Walks backwards so RemoveAt doesn't skip entries. A callback that calls Plan appends
            // past the current index, and that job is first checked on a later frame.
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                var job = _jobs[i];
                if (!job.Task.IsCompleted) continue;
                _jobs.RemoveAt(i);
                List<Vector2> result = null;
                // A faulted or cancelled task yields null. Done still runs, so callers clear their
                // Planning flag and handle the missing route.
                if (job.Task.Status == TaskStatus.RanToCompletion) result = job.Task.Result;
                else if (job.Task.Exception != null) Log.LogWarning("Route planning failed: " + job.Task.Exception.GetBaseException().Message);
                // A failing callback is logged and the remaining finished jobs are still
                // processed.
                try { job.Done(result); }
                catch (Exception e) { Log.LogWarning($"Couldn't apply a planned route: {e}"); }
            }
        }

        /// <summary>A loop from the fleet's offshore point around open water and back.</summary>
        static List<Vector2> BuildLoop(NavGrid grid, Vector2 start, float radius, float clearance, int seed)
        {
            // Turns a bearing in degrees, clockwise from +z, into an x/z direction: 0° gives (0,
            // 1) and 90° gives (1, 0).
            Vector2 Dir(float deg) => new Vector2(Mathf.Sin(deg * Mathf.Deg2Rad), Mathf.Cos(deg * Mathf.Deg2Rad));

            // Seeded, so the same seed and grid give the same loop.
            var rng = new System.Random(seed);
            // Up to three tries, each failure shrinking the radius by 0.6: 12000 m, then 7200 m,
            // then 4320 m.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Five or six legs per loop.
                int legs = 5 + rng.Next(2);
                float bearing = (float)rng.NextDouble() * 360f;
                // The loop's centre lies one radius from start, so start sits on the loop's
                // circle.
                var centre = start + Dir(bearing) * radius;
                var perimeter = new List<Vector2> { start };

                for (int i = 1; i < legs; i++)
                {
                    // bearing + 180 points from the centre back to start; each step adds 360/legs,
                    // with up to ±15° of jitter. Example: bearing 0 with 5 legs puts points near
                    // 252°, 324°, 36° and 108°.
                    float angle = bearing + 180f + i * 360f / legs + ((float)rng.NextDouble() - 0.5f) * 30f;
                    float dist = radius * (0.75f + (float)rng.NextDouble() * 0.3f);
                    // Each target lies 0.75–1.05 radii from the centre and is moved to the nearest
                    // point with enough clearance within 0.6 radii. Points that can't be moved, or
                    // land within 0.3 radii of the previous kept point, are dropped.
                    var point = grid.NearestNavigable(centre + Dir(angle) * dist, clearance, radius * 0.6f);
                    if (point.HasValue && Vector2.Distance(point.Value, perimeter[perimeter.Count - 1]) > radius * 0.3f)
                        perimeter.Add(point.Value);
                }
                // At least start plus two more points are needed for a loop.
                if (perimeter.Count < 3) { radius *= 0.6f; continue; }

                var loop = new List<Vector2> { start };
                bool ok = true;
                for (int i = 0; i < perimeter.Count && ok; i++)
                {
                    // Chains paths from point to point; the modulo makes the final leg return to
                    // perimeter[0], which is start. Skip(1) drops each leg's first point, already
                    // the end of the previous leg.
                    var leg = grid.FindPath(loop[loop.Count - 1], perimeter[(i + 1) % perimeter.Count], clearance);
                    if (leg == null || leg.Count < 2) { ok = false; break; }
                    loop.AddRange(leg.Skip(1));
                }
                // The last point is set exactly to start so the loop closes. A null after three
                // failed tries means no route for the callers.
                if (ok && loop.Count >= 3) { loop[loop.Count - 1] = start; return loop; }
                radius *= 0.6f;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Spawning
        // ------------------------------------------------------------------

        float ClearanceFor(FleetKind kind)
        {
            // Clearance is the minimum distance from land a fleet's route must keep, widened by
            // its formation. Cargo routes use 80% of it.
            switch (kind)
            {
                case FleetKind.CarrierGroup:
                    // Keep the whole formation off the land
                    return ShoreClearance.Value + (EscortsPerCarrier.Value > 0 ? 800f + 900f : 200f + 100f);
                case FleetKind.AttackSquadron:
                    // Example: 1500 m shore clearance and 4 boats give max(600, 900) + 400 = 1300
                    // m.
                    return Mathf.Max(600f, ShoreClearance.Value * 0.6f) + 100f * BoatsPerSquadron.Value;
                default:
                    // The extra 250 m per unit of scale above 1 applies only when the CargoModels
                    // text contains ShipFactory.CargoModel. Example: scale 4 gives 1500 + 750 =
                    // 2250 m.
                    return ShoreClearance.Value + 250f * Mathf.Max(0f, CargoShipScale.Value - 1f) * (CargoModels.Value.Contains(ShipFactory.CargoModel) ? 1f : 0f);
            }
        }

        static List<string> Models(ConfigEntry<string> entry) =>
            (entry.Value ?? "").Split('|', StringSplitOptions.None).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        bool ModelsReady(FleetKind kind, out List<string> leaders, out List<string> followers)
        {
            // Carriers use escort models as followers, squadrons reuse their leader models, and
            // cargo fleets have none.
            leaders = kind == FleetKind.CarrierGroup ? Models(CarrierModels) : kind == FleetKind.Cargo ? Models(CargoModels) : Models(AttackBoatModels);
            followers = kind == FleetKind.CarrierGroup ? Models(EscortModels) : kind == FleetKind.AttackSquadron ? leaders : new List<string>();

            bool wait = false;
            // Waits for the wake resources, but only during the first 60 s of a scene; after that
            // ships spawn without waiting.
            if (Wakes.Value && !ShipFactory.WakeReady() && Time.time - _sceneStart < 60f) wait = true;
            var okLeaders = new List<string>();
            foreach (var m in leaders)
            {
                // A model that isn't ready and hasn't failed is still loading, which holds the
                // whole spawn; failed models are simply left out.
                if (ShipFactory.Ready(m, out bool failed)) okLeaders.Add(m);
                else if (!failed) wait = true;
            }
            var okFollowers = new List<string>();
            foreach (var m in followers)
            {
                if (ShipFactory.Ready(m, out bool failed)) okFollowers.Add(m);
                else if (!failed) wait = true;
            }
            // AutoSpawn tries again at its next 3 s check.
            if (wait) { _status = "Loading ship models…"; return false; }

            // Attack squadrons fall back to the built-in patrol boat if none
            // of their models exist.
            if (okLeaders.Count == 0 && kind == FleetKind.AttackSquadron && ShipFactory.Ready(ShipFactory.PatrolModel, out _))
            {
                okLeaders.Add(ShipFactory.PatrolModel);
                okFollowers.Add(ShipFactory.PatrolModel);
            }

            if (okLeaders.Count == 0)
            {
                _status = $"None of the {kind} models are available; check the Ships settings.";
                return false;
            }
            leaders = okLeaders;
            // Followers fall back to the leaders, so SpawnShips always has a non-empty list to
            // pick escorts or boats from.
            followers = okFollowers.Count > 0 ? okFollowers : okLeaders;
            return true;
        }

        /// <summary>Where a new fleet appears: ahead of the player, or a ring around them.</summary>
        Vector2? PickSpawnPoint(NavGrid grid, float clearance, bool nearPlayer)
        {
            var player = PlayerXZ;
            float radius = SpawnRadiusKm.Value * 1000f;

            // The camera's facing as a bearing clockwise from +z, or 0 when there is no main
            // camera.
            float bearing = 0f;
            var cam = Camera.main;
            if (cam != null)
            {
                var f = cam.transform.forward;
                bearing = (float)Math.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            }

            // Up to 80 tries. Near the player, the first 40 go ahead within ±70° at 3–7 km and the
            // rest anywhere at 3–12 km. Otherwise each try goes anywhere at 45–100% of the spawn
            // radius.
            for (int attempt = 0; attempt < 80; attempt++)
            {
                float angle, dist;
                if (nearPlayer)
                {
                    bool ahead = attempt < 40;
                    angle = ahead ? bearing + UnityEngine.Random.Range(-70f, 70f) : UnityEngine.Random.Range(0f, 360f);
                    dist = ahead ? UnityEngine.Random.Range(3000f, 7000f) : UnityEngine.Random.Range(3000f, 12000f);
                }
                else
                {
                    angle = UnityEngine.Random.Range(0f, 360f);
                    dist = UnityEngine.Random.Range(0.45f, 1f) * radius;
                }
                var p = player + new Vector2(Mathf.Sin(angle * Mathf.Deg2Rad), Mathf.Cos(angle * Mathf.Deg2Rad)) * dist;
                // Rejected when the grid's clearance there is below what the fleet needs, or
                // within 3 km of any fleet's leader.
                if (grid.ClearanceAt(p) < clearance) continue;
                if (_fleets.Any(f => f.Leader != null && Vector2.Distance(f.Leader.Pos, p) < 3000f)) continue;
                return p;
            }
            return null;
        }

        Port PickPort(Vector2 from, Port exclude)
        {
            // Only ports with an anchorage count, and the excluded port is matched by name.
            var reachable = SeaMap.Ports.Where(p => (exclude == null || p.Name != exclude.Name) && p.Anchorage.HasValue).ToList();
            if (reachable.Count == 0) return null;
            // Prefer somewhere more than 10 km away, unless that rules out every port
            var far = reachable.Where(p => Vector2.Distance(p.Anchorage.Value, from) > 10000f).ToList();
            var pool = far.Count > 0 ? far : reachable;
            // LINQ computes each sort key once, so each port's distance is scaled by one random
            // factor of 0.5–1.5. Example: a 20 km port sorts as if 10–30 km away. One of the four
            // lowest keys is then picked at random.
            var best = pool.OrderBy(p => Vector2.Distance(p.Anchorage.Value, from) * UnityEngine.Random.Range(0.5f, 1.5f)).Take(4).ToList();
            return best[UnityEngine.Random.Range(0, best.Count)];
        }

        Vector2 AnchorSpot(NavGrid grid, Port port, float clearance, Fleet self)
        {
            var anchor = port.Anchorage.Value;
            for (int attempt = 0; attempt < 16; attempt++)
            {
                // With scale 4, spots fall 1.2–6 km from the anchorage; scales below 1 count as 1.
                float spread = Mathf.Max(1f, CargoShipScale.Value);
                float bearing = UnityEngine.Random.Range(0f, 360f);
                float dist = UnityEngine.Random.Range(300f, 1500f) * spread;
                var p = anchor + new Vector2(Mathf.Sin(bearing * Mathf.Deg2Rad), Mathf.Cos(bearing * Mathf.Deg2Rad)) * dist;
                // 80% of the clearance here, the same relaxation the cargo paths use.
                if (grid.ClearanceAt(p) < clearance * 0.8f) continue;
                // Spread out within the anchorage
                if (_fleets.Any(f => f != self && f.Route != null && f.Route.Count > 0 && Vector2.Distance(f.Route[f.Route.Count - 1], p) < (300f + 300f * spread))) continue;
                return p;
            }
            // After 16 rejected tries the anchorage point itself is used.
            return anchor;
        }

        bool TrySpawn(FleetKind kind, bool nearPlayer)
        {
            // A true return means a route search was queued, not that any ship exists yet.
            var grid = SeaMap.Grid;
            if (grid == null) { _status = "Sea lanes aren't ready yet."; return false; }
            if (!ModelsReady(kind, out var leaders, out var followers)) return false;

            float clearance = ClearanceFor(kind);
            var spawnPoint = PickSpawnPoint(grid, clearance, nearPlayer);
            if (spawnPoint == null) { _status = $"No open water {(nearPlayer ? "near you" : $"within {SpawnRadiusKm.Value:F0} km")} for a {Describe(kind)}."; return false; }

            // Advances the shared index; a cargo ship advances it again for its name, so cargo
            // ships and callsigns step through their arrays unevenly.
            string callsign = GroupNames[_nameIndex++ % GroupNames.Length];
            var fleet = new Fleet
            {
                Kind = kind,
                Clearance = clearance,
                Loop = kind != FleetKind.Cargo,
                Planning = true,
                SpawnedAt = Time.time,
                Label = kind == FleetKind.CarrierGroup ? "Carrier group " + callsign
                      : kind == FleetKind.Cargo ? "MV " + CargoNames[_nameIndex++ % CargoNames.Length]
                      : "Attack squadron " + callsign
            };

            // One seed drives both the loop shape and the model picks in SpawnShips.
            int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            var from = spawnPoint.Value;

            if (kind == FleetKind.Cargo)
            {
                var port = PickPort(from, null);
                // Returns before the fleet is added, so nothing is left behind.
                if (port == null) { _status = "No ports found for cargo ships."; return false; }
                fleet.Destination = port;
                var to = AnchorSpot(grid, port, clearance, fleet);
                // The grid and both end points are captured now, so the background search isn't
                // affected by a later rebuild or player movement.
                Plan(() => grid.FindPath(from, to, clearance * 0.8f), path => OnSpawnRoute(fleet, path, leaders, followers, seed));
            }
            else
            {
                float loopRadius = kind == FleetKind.CarrierGroup ? 12000f : 6000f;
                Plan(() => BuildLoop(grid, from, loopRadius, clearance, seed), path => OnSpawnRoute(fleet, path, leaders, followers, seed));
            }

            // The fleet is listed at once; if it is removed before the route comes back,
            // OnSpawnRoute ignores the result.
            _fleets.Add(fleet);
            _status = "";
            return true;
        }

        void OnSpawnRoute(Fleet fleet, List<Vector2> path, List<string> leaders, List<string> followers, int seed)
        {
            // A fleet removed meanwhile, by despawn or a scene reset, discards its route.
            if (!_fleets.Contains(fleet)) return;
            fleet.Planning = false;
            if (path == null || path.Count < 2) { _fleets.Remove(fleet); _status = $"Couldn't find a sea route for a {Describe(fleet.Kind)} here."; Detail($"No route for {fleet.Label}."); return; }
            fleet.Route = path;
            // The ships are placed on Route[0], so they steer first for Route[1].
            fleet.Next = 1;
            StartCoroutine(SpawnShips(fleet, leaders, followers, seed));
        }

        /// <summary>Builds the ships now the route exists, a frame apart.</summary>
        IEnumerator SpawnShips(Fleet fleet, List<string> leaders, List<string> followers, int seed)
        {
            // Waits a frame so the coroutine's work begins on the frame after OnSpawnRoute.
            yield return null; // start on the next frame
            var rng = new System.Random(seed);
            var start = fleet.Route[0];
            var next = fleet.Route[1];
            // Heading clockwise from +z, from the first leg; a next point due +x gives 90.
            float heading = (float)Math.Atan2(next.x - start.x, next.y - start.y) * Mathf.Rad2Deg;
            float turnScale = TurnRadiusScale.Value;

            // Carrier groups are the carrier plus its escorts; squadrons are BoatsPerSquadron
            // boats led by the first.
            int count = fleet.Kind == FleetKind.Cargo ? 1
                      : fleet.Kind == FleetKind.CarrierGroup ? 1 + EscortsPerCarrier.Value
                      : BoatsPerSquadron.Value;

            for (int i = 0; i < count; i++)
            {
                // Stops when the fleet was removed or the grid was cleared by a scene change.
                if (!_fleets.Contains(fleet) || SeaMap.Grid == null) yield break;
                string model = i == 0 ? leaders[rng.Next(leaders.Count)] : followers[rng.Next(followers.Count)];

                Ship ship = null;
                try { ship = ShipFactory.Create(model, ShipName(fleet.Kind, i, model), rng, true); }
                catch (Exception e) { Log.LogWarning($"Couldn't build a '{model}' ship: {e}"); }

                if (ship == null)
                {
                    // Without its leader the fleet is dropped; a follower that fails is skipped
                    // and the rest still spawn.
                    if (i == 0) { _fleets.Remove(fleet); _status = $"Couldn't build a '{model}' ship."; yield break; }
                    continue;
                }

                bool launched = false;
                try { Launch(fleet, ship, i, rng, start, heading, turnScale); launched = true; }
                catch (Exception e) { Errors.Report("launch", $"Couldn't launch a '{model}' ship", e); UnityEngine.Object.Destroy(ship.gameObject); }

                if (!launched && i == 0) { _fleets.Remove(fleet); _status = $"Couldn't launch a '{model}' ship."; yield break; }
                // One frame between launched ships.
                if (launched) yield return null;
            }

            // Spawning turns false only when the loop completes; early exits remove the fleet
            // instead.
            fleet.Spawning = false;
            Detail($"Spawned {fleet.Label}: {string.Join(", ", fleet.Ships.Where(s => s != null).Select(s => s.DisplayName).ToArray())}"
                + (fleet.Destination != null ? $", bound for {fleet.Destination.Name}" : ", patrolling") + $" ({fleet.Route.Count} waypoints).");
        }


        void Launch(Fleet fleet, Ship ship, int i, System.Random rng, Vector2 start, float heading, float turnScale)
        {
            // Speed, top speed, acceleration and turning circle are set by kind, then the ship is
            // placed in its slot.
            float length = ship.Shape.Length;
            switch (fleet.Kind)
            {
                case FleetKind.Cargo:
                    // ±10% cruise per ship; acceleration at least 0.04. The turning circle is 1.8
                    // lengths within 250–2000 m, so a 600 m ship gets 1080 m before scaling.
                    ship.Cruise = CargoSpeed.Value * (0.9f + (float)rng.NextDouble() * 0.2f);
                    ship.MaxSpeed = ship.Cruise + 2f;
                    ship.Accel = Mathf.Max(0.04f, ship.Cruise * 0.004f);
                    ship.TurnRadius = Mathf.Clamp(1.8f * length, 250f, 2000f) * turnScale;
                    break;
                case FleetKind.CarrierGroup:
                    ship.Cruise = CarrierSpeed.Value;
                    // Escorts get more top speed and acceleration than the carrier. Example: at 35
                    // m/s the carrier tops out at 37 m/s and each escort at 52 m/s.
                    ship.MaxSpeed = i == 0 ? CarrierSpeed.Value + 2f : CarrierSpeed.Value * 1.4f + 3f;
                    ship.Accel = Mathf.Max(0.06f, CarrierSpeed.Value * (i == 0 ? 0.0045f : 0.011f));
                    ship.TurnRadius = (i == 0 ? Mathf.Clamp(2.2f * length, 300f, 1000f) : Mathf.Clamp(2.5f * length, 150f, 600f)) * turnScale;
                    break;
                default:
                    ship.Cruise = AttackBoatSpeed.Value * (0.9f + (float)rng.NextDouble() * 0.2f);
                    // Example: at 50 m/s each boat cruises 45–55 m/s, tops out at 69.5 m/s,
                    // accelerates at 2.5, and turns in 3 lengths within 60–350 m.
                    ship.MaxSpeed = AttackBoatSpeed.Value * 1.35f + 2f;
                    ship.Accel = Mathf.Max(1.2f, AttackBoatSpeed.Value * 0.05f);
                    ship.TurnRadius = Mathf.Clamp(3f * length, 60f, 350f) * turnScale;
                    break;
            }

            // The leader's cruise becomes the fleet's, and every ship starts at 90% of it.
            if (i == 0) fleet.Cruise = ship.Cruise;
            ship.Offset = FormationSlot(fleet.Kind, i);
            ship.Fleet = fleet;
            var fwd = new Vector2(Mathf.Sin(heading * Mathf.Deg2Rad), Mathf.Cos(heading * Mathf.Deg2Rad));
            // right = (fwd.y, -fwd.x) turns fwd a quarter turn clockwise: fwd (0, 1) gives right
            // (1, 0). Offset.x runs along right and Offset.y along fwd.
            var right = new Vector2(fwd.y, -fwd.x);
            var pos = start + right * ship.Offset.x + fwd * ship.Offset.y;
            ship.Place(pos, heading, fleet.Cruise * 0.9f);
            ship.transform.SetParent(null, true); // keep ships at the scene root
            fleet.Ships.Add(ship);
        }

        static Vector2 FormationSlot(FleetKind kind, int index)
        {
            // Slot 0 is the leader's own position; the others are metres to the right (x) and
            // ahead (y).
            if (index == 0) return Vector2.zero;
            if (kind == FleetKind.CarrierGroup)
            {
                // One escort 1600 m ahead, two 1200 m to either side and 300 m back, one 1500 m
                // astern. EscortsPerCarrier is at most 4, so the modulo never repeats a slot.
                var slots = new[] { new Vector2(0, 1600), new Vector2(-1200, -300), new Vector2(1200, -300), new Vector2(0, -1500) };
                return slots[(index - 1) % slots.Length];
            }
            // Attack squadrons fan out behind the leader, alternating port and starboard
            float side = (index % 2 == 1) ? -1f : 1f;
            int row = (index + 1) / 2;
            return new Vector2(side * 80f * row, -100f * row);
        }

        static string ShipName(FleetKind kind, int index, string model)
        {
            if (kind == FleetKind.Cargo) return "Cargo Ship";
            if (kind == FleetKind.AttackSquadron) return "Attack Boat";
            if (index == 0) return "Aircraft Carrier";
            // An escort whose model name contains "Sub" in any case is called a submarine.
            return model.IndexOf("Sub", StringComparison.OrdinalIgnoreCase) >= 0 ? "Submarine" : "Destroyer";
        }

        static string Describe(FleetKind kind)
        {
            switch (kind)
            {
                case FleetKind.CarrierGroup: return "carrier group";
                case FleetKind.Cargo: return "cargo ship";
                default: return "attack squadron";
            }
        }

        void TickFleet(Fleet fleet)
        {
            // Only cargo fleets with no route, that are idle and not anchored, plan a next leg
            // here.
            if (fleet.Kind != FleetKind.Cargo || fleet.Route != null || fleet.Planning || fleet.Spawning || fleet.Anchored) return;
            var leader = fleet.Leader;
            var grid = SeaMap.Grid;
            if (leader == null || grid == null) return;

            // The last port is excluded, so the ship sails somewhere else.
            var port = PickPort(leader.Pos, fleet.LastPort);
            if (port == null) return;
            fleet.Destination = port;
            fleet.Planning = true;
            var from = leader.Pos;
            var to = AnchorSpot(grid, port, fleet.Clearance, fleet);
            float clearance = fleet.Clearance * 0.8f;
            // Same 80% relaxation as at spawn; ApplyRoute receives the result.
            Plan(() => grid.FindPath(from, to, clearance), path => ApplyRoute(fleet, path));
        }

        void Replan(Fleet fleet)
        {
            var leader = fleet.Leader;
            var grid = SeaMap.Grid;
            if (leader == null || grid == null) return;
            // Planning is set before any branch so the fleet isn't picked up again meanwhile; the
            // last branch clears it.
            fleet.Planning = true;
            var from = leader.Pos;
            float clearance = fleet.Clearance;

            // Cargo heads for a fresh spot at its current destination, and loop fleets get a new
            // loop with a new seed from the leader's current position.
            if (fleet.Kind == FleetKind.Cargo && fleet.Destination != null && fleet.Destination.Anchorage.HasValue)
            {
                var to = AnchorSpot(grid, fleet.Destination, clearance, fleet);
                clearance *= 0.8f;
                Plan(() => grid.FindPath(from, to, clearance), path => ApplyRoute(fleet, path));
            }
            else if (fleet.Kind != FleetKind.Cargo)
            {
                float loopRadius = fleet.Kind == FleetKind.CarrierGroup ? 12000f : 6000f;
                int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                Plan(() => BuildLoop(grid, from, loopRadius, clearance, seed), path => ApplyRoute(fleet, path));
            }
            else
            {
                fleet.Planning = false;
                // A cargo fleet with no usable destination drops its route so TickFleet picks a
                // port on a later Tick.
                fleet.Route = null;
            }
        }

        void ApplyRoute(Fleet fleet, List<Vector2> path)
        {
            // Cleared before the membership check, so the flag never stays set on any path.
            fleet.Planning = false;
            if (!_fleets.Contains(fleet)) return;
            if (path == null || path.Count < 2)
            {
                fleet.Route = null;
                fleet.AnchoredUntil = Time.time + 30f; // try again soon
                Detail(fleet.Label + ": no route found; waiting.");
                return;
            }
            fleet.Route = path;
            // Starts at 0, unlike at spawn: the path begins at the leader's current position, not
            // at a point where ships were placed.
            fleet.Next = 0;
        }

        /// <summary>Keeps fleets near the player, removes ones left far behind.</summary>
        void Monitor()
        {
            var player = PlayerXZ;
            float max = DespawnRange;

            foreach (var fleet in _fleets.ToList())
            {
                // Removes ships that Unity has destroyed, which compare equal to null.
                fleet.Ships.RemoveAll(s => s == null);
                if (fleet.Planning || fleet.Spawning)
                {
                    // A fleet still planning or spawning after 120 s with no ships is dropped;
                    // otherwise it is left alone.
                    if (Time.time - fleet.SpawnedAt > 120f && fleet.Ships.Count == 0) _fleets.Remove(fleet);
                    continue;
                }
                if (fleet.Ships.Count == 0) { _fleets.Remove(fleet); continue; }

                var leader = fleet.Leader;
                if (leader == null) continue;
                // Judged on the leader alone against DespawnRange; the whole fleet goes together.
                if (Vector2.Distance(leader.Pos, player) > max)
                {
                    Detail("Removing " + fleet.Label + ": out of range.");
                    Despawn(fleet);
                }
            }
        }


        void AutoSpawn()
        {
            var kinds = new[] { FleetKind.Cargo, FleetKind.CarrierGroup, FleetKind.AttackSquadron };
            for (int i = 0; i < kinds.Length; i++)
            {
                // The starting kind rotates so no kind is always served first.
                var kind = kinds[(_roundRobin + i) % kinds.Length];
                int wanted = kind == FleetKind.Cargo ? CargoShips.Value : kind == FleetKind.CarrierGroup ? CarrierGroups.Value : AttackSquadrons.Value;
                // Fleets still planning or spawning count toward their kind, so a slot isn't
                // filled twice while a route is pending.
                int have = _fleets.Count(f => f.Kind == kind && (f.Leader != null || f.Planning || f.Spawning));
                if (have < wanted)
                {
                    // The next check starts with the kind after this one. Example: _roundRobin 0
                    // with cargo full and carriers short gives i = 1, so _roundRobin becomes 2 and
                    // attack squadrons come first next time.
                    _roundRobin = (_roundRobin + i + 1) % kinds.Length;
                    // At most one attempt per check; a failed spawn is tried again 3 s later.
                    TrySpawn(kind, false);
                    break;
                }
            }
        }

        void Despawn(Fleet fleet)
        {
            // Removed from the list first, so pending route callbacks and SpawnShips see the fleet
            // as gone.
            _fleets.Remove(fleet);
            foreach (var ship in fleet.Ships.ToList())
                if (ship != null) UnityEngine.Object.Destroy(ship.gameObject);
            fleet.Ships.Clear();
        }

        void DespawnAll()
        {
            foreach (var fleet in _fleets.ToList()) Despawn(fleet);
            _fleets.Clear();
        }

        // ------------------------------------------------------------------
        // The Brasator's status rows and buttons
        // ------------------------------------------------------------------

        public static Func<IEnumerable<(string, string)>> BrasaTorStatus =>
            () => _instance?.StatusRows() ?? Enumerable.Empty<(string, string)>();

        /// <summary>
        /// A new array on each access. Every action but the harbour rescan goes through the running
        /// instance.
        /// </summary>
        public static IEnumerable<(string, Action)> BrasaTorActions => new (string, Action)[]
        {
            ("Spawn Cargo Ship", () => _instance?.SpawnFromMenu(FleetKind.Cargo)),
            ("Spawn Carrier Group", () => _instance?.SpawnFromMenu(FleetKind.CarrierGroup)),
            ("Spawn Attack Boats", () => _instance?.SpawnFromMenu(FleetKind.AttackSquadron)),
            ("Spawn Small Boats", () => _instance?.SpawnSmallFromMenu(false)),
            ("Spawn Ferry", () => _instance?.SpawnSmallFromMenu(true)),
            ("Despawn All", () => _instance?.DespawnEverything()),
            ("Rebuild Sea Lanes", () => _instance?.RebuildFromMenu()),
            ("Rescan Harbours", () => Harbours.Rescan()),
        };

        /// <summary>
        /// Checks run in order and the first failure gives the message; the host check here is the
        /// network-based IsHost.
        /// </summary>
        bool Ready(out string why)
        {
            why = null;
            if (_scene == null || _scene.LocalPlayer == null || SeaMap.Grid == null) why = "Not ready yet: sea lanes are built a few seconds into a flight on the main map.";
            else if (!IsHost) why = "Only the host can spawn ships.";
            else if (!IsSinglePlayer && !AllowInMultiplayer.Value) why = "Ships are off in multiplayer (see Ships in Multiplayer).";
            else if (!Enabled.Value) why = "Sea Traffic is disabled.";
            return why == null;
        }


        void SpawnFromMenu(FleetKind kind)
        {
            try
            {
                if (!Ready(out string why)) { _status = why; return; }
                // Near the player, so the ship appears 3–12 km away, not out on the spawn ring.
                if (TrySpawn(kind, true)) _status = "A " + Describe(kind) + " is on its way near you.";
            }
            catch (Exception e) { Log.LogWarning($"Spawn failed: {e}"); }
        }

        void SpawnSmallFromMenu(bool ferry)
        {
            try
            {
                if (!Ready(out string why)) { _status = why; return; }
                if (!SmallBoatsOn.Value) { _status = "Small boats are off (see Small Boats)."; return; }
                if (ferry && !Ferries.Value) { _status = "Ferries are off (see Small Boats)."; return; }
                // The status text comes straight from SmallBoats.
                _status = ferry ? SmallBoats.SpawnFerryNear() : SmallBoats.SpawnNear();
            }
            catch (Exception e) { Log.LogWarning($"Small boat spawn failed: {e}"); }
        }

        void DespawnEverything()
        {
            DespawnAll();
            // Harbour ships are left in place.
            SmallBoats.DespawnAll();
        }

        void RebuildFromMenu()
        {
            if (_scene == null || _scene.LocalPlayer == null || GameWorld.Instance == null)
            {
                _status = "Not in a flight.";
                return;
            }
            // Starts a build directly, without MaintainGrid's checks for a build already running
            // or the 30 s back-off.
            StartGridBuild();
            _status = "Rebuilding the sea lanes…";
        }

        IEnumerable<(string, string)> StatusRows()
        {
            // The counts include fleets still planning, so they can exceed the number of ships on
            // the water.
            int cargo = _fleets.Count(f => f.Kind == FleetKind.Cargo);
            int groups = _fleets.Count(f => f.Kind == FleetKind.CarrierGroup);
            int squadrons = _fleets.Count(f => f.Kind == FleetKind.AttackSquadron);
            int ships = _fleets.Sum(f => f.Ships.Count(s => s != null));
            yield return ("Fleets", string.Format("{0} cargo, {1} carrier group{2}, {3} squadron{4} ({5} ships)",
                cargo, groups, groups == 1 ? "" : "s", squadrons, squadrons == 1 ? "" : "s", ships));
            foreach (var small in SmallBoats.StatusRows()) yield return small;

            var grid = SeaMap.Grid;
            yield return ("Sea lanes", grid != null ? grid.Summary : "not built yet");
            int named = Harbours.Areas.Count(a => !a.LighthouseOnly);
            yield return ("Harbours", $"{named} known, {Harbours.AreasScanned} mapped, {Harbours.QuayCount} quays, " +
                $"{Harbours.CraneCount} cranes, {Harbours.LighthouseCount} lighthouses");
            yield return ("Docked ships", DockedShips.Value ? $"{Harbours.DockedShips}" : "off");
            yield return ("Ship sounds", ShipSounds.Status);
            float night = SeaLights.Night;
            // A night fraction of 0.001 or less reads as daytime.
            yield return ("Lights", night <= 0.001f ? "off (daytime)" :
                $"{SeaLights.Drawn} drawn ({night * 100f:0}% night; {Harbours.LightTotal} harbour lights, {SeaLights.ShipCount} ships lit)");
            if (night > 0.001f && HarbourLights.Value && Harbours.Areas.Any(a => a.HasLighthouse))
                yield return ("Lighthouse beams", LighthouseBeams.Value
                    ? $"{SeaLights.Beams} in view (haze {SeaLights.Haze * 100f:0}%)"
                    : "off (lanterns still flash)");
            if (!string.IsNullOrEmpty(Harbours.Status)) yield return (Harbours.Status, "");
            if (_scene != null) yield return ("Session", !Session.IsHost ? "guest"
                : IsSinglePlayer ? "single player (ships solid)"
                : $"host with {Session.Humans} players, {Session.Connections} connections (ships are scenery)");
            if (_scene != null && !IsHost) yield return ("Only the host spawns ships (they're local to the host).", "");
            else if (_scene != null && !IsSinglePlayer && AllowInMultiplayer.Value) yield return ("Multiplayer: only you see these ships; they're scenery (no collisions, targets or damage).", "");
            if (HostileBoats.Value && !HostileNow && _scene != null) yield return ("Hostile boats only fire in single player.", "");
            if (!string.IsNullOrEmpty(_status)) yield return (_status, "");
            // Fleet rows need the player's position, which requires a local player.
            if (_scene == null || _scene.LocalPlayer == null) yield break;
            var player = PlayerPosition;
            foreach (var fleet in _fleets) yield return (fleet.Label, fleet.Describe(player));
        }


        /// <summary>
        /// Pairs a background route search with the callback PollJobs calls on the game thread.
        /// </summary>
        class Job
        {
            public Task<List<Vector2>> Task;
            public Action<List<Vector2>> Done;
        }

        /// <summary>
        /// Picked cyclically with the shared _nameIndex, so cargo ship names repeat once every
        /// entry has been used.
        /// </summary>
        static readonly string[] CargoNames = { "Bannock Star", "Cochran Trader", "New Yoke Express", "Daland Spirit",
            "Maywar Sands", "Krakabloa Pearl", "Wright Venture", "Snowstone Bay", "Vetusta Glory",
            "Coughinton Pride", "Kunimitsu Maru", "Valdaren Boat", "Sky Park Carrier", "Driftwood Runner",
            "Pike Eye Bulker", "Ocean Jundroo" };

        static readonly string[] GroupNames = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel" };

        /// <summary>
        /// Starts at a random 0–99, so names and callsigns don't always begin at the first entry.
        /// </summary>
        int _nameIndex = UnityEngine.Random.Range(0, 100);
    }
}
