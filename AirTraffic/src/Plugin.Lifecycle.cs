/*
 * Sets up the airliner traffic plugin and runs it each frame. Awake binds every setting into the
 * plugin's ConfigEntry fields, calls the bind methods for the other setting groups, upgrades older
 * settings files, strips retired entries, starts the diagnostics recorders, hooks the runway
 * guard's traffic query and creates the engine sounds. Update smooths a frame-rate estimate, pumps
 * the model and template caches on the main thread, and calls Tick, pausing for 5 s after an
 * exception. OnDestroy undoes what Awake attached: it restores the stock AI, disposes the
 * recorders and unhooks the runway guard's delegate if it is still this plugin's.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Flight;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AirTraffic
{
    // Plugin entry: binds the settings, upgrades old settings files and drives the traffic each frame.
    public partial class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            // Assigned first so that every later step of Awake, and the static Verbose helper, has
            // a logger to write to.
            Log = Logger;
            // Let the shared helpers log through our logger.
            Valdaren.Shared.SharedLog.Source = Log;
            // Starts true so that a failed check counts the file as new. MigrateDefaults then
            // stamps it as current instead of rewriting values.
            bool freshConfig = true;
            // Checked before anything is bound, so it reflects the file as it was at startup.
            try { freshConfig = !System.IO.File.Exists(Config.ConfigFilePath); } catch { /* assume not */ }
            // The trailing "valdaren:" strings are ConfigDescription tags carrying label, unit,
            // step, percent and hidden hints. Binding only stores them with the entry.
            Enabled = Config.Bind("Traffic", "Enabled", true, new ConfigDescription(
                "Airliners around you: arrivals, departures and flights between airports (with the "
                + "business jets and turboprops mixed in, and the aircraft taxiing at airports, "
                + "see Ground Traffic). Only these: overflights (the contrails up high), light "
                + "aircraft, helicopters, parked aircraft, the blimp and the balloons have their "
                + "own settings and keep flying when this is off.", null, "valdaren:label=Airliners"));
            // AcceptableValueRange makes BepInEx clamp the stored value, so a count of 50 typed
            // into the file is read as 30.
            TargetCount = Config.Bind("Traffic", "Count", 3, new ConfigDescription(
                "How many airliners to keep around you.", new AcceptableValueRange<int>(0, 30), "valdaren:label=Airliners Around You"));
            // A float in kilometres between 5 and 80. The 1.6x despawn distance in the description
            // is 40 km at the default of 25 km.
            RadiusKm = Config.Bind("Traffic", "RadiusKm", 25f, new ConfigDescription(
                "Traffic spawns at airports within this distance and despawns beyond 1.6x it.", new AcceptableValueRange<float>(5f, 80f), "valdaren:label=Spawn Radius", "valdaren:unit= km", "valdaren:step=1"));
            // Per the descriptions, this share applies only to spawns left after MidRouteShare. At
            // the defaults of 0.4 and 0.5, that is about 40% mid-route, 30% runway departures and
            // 30% arrivals.
            DepartureShare = Config.Bind("Traffic", "DepartureShare", 0.5f, new ConfigDescription(
                "Of the spawns that don't start mid-route: fraction that start on a runway (the "
                + "rest arrive on approach).", new AcceptableValueRange<float>(0f, 1f), "valdaren:label=Departures", "valdaren:percent", "valdaren:step=0.05"));
            MidRouteShare = Config.Bind("Traffic", "MidRouteShare", 0.4f, new ConfigDescription(
                "Fraction of new airliners (topping the traffic back up) that appear already flying, "
                + "part-way between two airports, instead of on a runway or approach.", new AcceptableValueRange<float>(0f, 1f), "valdaren:label=Mid-Route Spawns", "valdaren:percent", "valdaren:step=0.05"));
            // When on, the start of a flight uses InitialMidRouteShare instead of MidRouteShare
            // for the airliners that fill the sky.
            InitialFill = Config.Bind("Traffic", "InitialFill", true, new ConfigDescription(
                "When a flight starts, bring the traffic up to the full count straight away (one "
                + "airliner a second) instead of one every few seconds, so the sky isn't empty "
                + "while the first departures take off.", null, "valdaren:label=Fill The Sky On Start"));
            InitialMidRouteShare = Config.Bind("Traffic", "InitialMidRouteShare", 0.6f, new ConfigDescription(
                "Fraction of the airliners spawned when a flight starts that appear already flying mid-route.", new AcceptableValueRange<float>(0f, 1f), "valdaren:label=Mid-Route At Start", "valdaren:percent", "valdaren:step=0.05"));
            // Per the description, the in-front limit is twice this but at least 10 km. At the
            // default of 5 km, both rules give 10 km.
            MidRouteMinDistanceKm = Config.Bind("Traffic", "MidRouteMinDistanceKm", 5f, new ConfigDescription(
                "Mid-route airliners never appear closer than this to you, and in front of the camera "
                + "only beyond twice this (at least 10 km), so they don't pop in before your eyes.", new AcceptableValueRange<float>(2f, 15f), "valdaren:label=Mid-Route Min Distance", "valdaren:unit= km", "valdaren:step=0.5"));
            // Bound with a plain description string, so it has no range or tags. MigrateDefaults
            // compares this value with OldDefaultCrafts to decide whether to switch it to
            // DefaultCrafts.
            Crafts = Config.Bind("Traffic", "Crafts", DefaultCrafts, 
                "Your own airliner craft files (relative to your Crafts folder, with .xml), separated by |. "
                + "The first ones found are used, each baked once into a plain model (not a craft). "
                + "If none is in your Crafts folder, the airliner that comes with the mod is used, "
                + "and failing that the game's C-130 model.");
            // One string holding |-separated entries. Entries with the "ground:" prefix mean
            // something different from plain runway names, as the description explains.
            ExcludedRunways = Config.Bind("Traffic", "ExcludedRunways", "Migicovsky",
                "Runway ends the AI never takes off from or lands on, separated by a vertical bar (|). "
                + "Each is any part of the name (\"Migicovsky\"); one ending in a runway number must "
                + "give the whole number (\"Cochran Airport 04L\", not \"Cochran Airport 04\"). An "
                + "excluded end still marks where its runway ends. Runways with high ground right on "
                + "the approach or climb-out are also left out automatically once that ground is known. "
                + "An entry \"ground:<airport name>\" only switches off the ground traffic (taxiing aircraft) at that airport.");

            // A description only, with no range: a plain on/off switch.
            KeepRunwayClear = Config.Bind("Traffic", "KeepRunwayClear", true,
                new ConfigDescription(
                    "Fit traffic round your own use of a runway, like a tower would. From when you're "
                    + "expected over the threshold (your Flight Map route's arrival time, or your "
                    + "approach once you're lined up within about 18 km) the "
                    + "last 150 s before it until you've turned off are yours: traffic before then carries "
                    + "on, departures meanwhile queue at the hold-short point (a few; the rest wait at "
                    + "their stands) and go one after another once you're clear, and arrivals due then "
                    + "are sequenced after you (a longer way round, or another runway if that can't be "
                    + "done). While you're on approach, on the runway or climbing away (until 3 km away "
                    + "or 300 m up) it's kept clear: nothing lines up, light aircraft and helicopters "
                    + "keep away. Runways crossing it count too; the airport's other runways keep "
                    + "working. In multiplayer other players' runways are handled the same way (on "
                    + "your screen).",
                    null, "valdaren:label=Keep Your Runway Clear"));
    
            // The Flight values are in SI units (m/s, metres, m/s², degrees). Each has its own
            // clamped range.
            CruiseSpeed = Config.Bind("Flight", "CruiseSpeed", 110f, new ConfigDescription(
                "Cruise airspeed (m/s).", new AcceptableValueRange<float>(60f, 250f), "valdaren:unit= m/s", "valdaren:step=1"));
            ApproachSpeed = Config.Bind("Flight", "ApproachSpeed", 72f, new ConfigDescription(
                "Final approach airspeed (m/s).", new AcceptableValueRange<float>(50f, 110f), "valdaren:unit= m/s", "valdaren:step=1"));
            // Default 6100 m. MigrateDefaults moves files still holding the old default of 2200 m
            // up to this value.
            CruiseAltitude = Config.Bind("Flight", "CruiseAltitude", 6100f, new ConfigDescription(
                "Cruise altitude of flights between airports (m above sea level; 6100 m is FL200, about 20,000 ft). "
                + "They climb at 8% and descend at 5% (3°), so on this map most routes turn into their descent before "
                + "they get that high. Overflights have their own altitudes.", new AcceptableValueRange<float>(600f, 12000f), "valdaren:unit= m", "valdaren:step=100"));
            GlideSlope = Config.Bind("Flight", "GlideSlope", 3f, new ConfigDescription(
                "Approach angle (degrees).", new AcceptableValueRange<float>(2f, 6f), "valdaren:unit=°", "valdaren:step=0.1"));
            FinalLength = Config.Bind("Flight", "FinalLength", 12000f, new ConfigDescription(
                "Length of the straight-in final approach (metres).", new AcceptableValueRange<float>(3000f, 25000f), "valdaren:unit= m", "valdaren:step=500"));
            RotateSpeed = Config.Bind("Flight", "RotateSpeed", 72f, new ConfigDescription(
                "Lift-off speed (m/s).", new AcceptableValueRange<float>(40f, 110f), "valdaren:unit= m/s", "valdaren:step=1"));
            TakeoffAcceleration = Config.Bind("Flight", "TakeoffAcceleration", 2.2f, new ConfigDescription(
                "Acceleration on the takeoff roll (m/s²).", new AcceptableValueRange<float>(1f, 5f), "valdaren:unit= m/s²", "valdaren:step=0.1"));
            ClimbOutDistance = Config.Bind("Flight", "ClimbOutDistance", 3000f, new ConfigDescription(
                "Straight climb-out after lift-off before turning (metres).", new AcceptableValueRange<float>(500f, 10000f), "valdaren:unit= m", "valdaren:step=100"));
            BankAngle = Config.Bind("Flight", "BankAngle", 25f, new ConfigDescription(
                "Bank angle in turns (degrees); sets the turn radius.", new AcceptableValueRange<float>(10f, 40f), "valdaren:unit=°", "valdaren:step=1"));

            // Overflights: airliners that cross high over the area without ever landing,
            // leaving contrails behind them.
            OverflightCount = Config.Bind("Overflights", "Count", 4, new ConfigDescription(
                "Airliners passing high over the area without landing, on top of the airliners around "
                + "you. They cross the traffic area (1.5x the spawn radius) in a straight line at a "
                + "flight level between the lowest and highest altitude, then leave. They're what "
                + "fills the daytime sky with contrails.", new AcceptableValueRange<int>(0, 20), "valdaren:label=Overflights"));
            // The lowest and highest overflight altitudes are bound separately with the same 4000
            // to 13000 m range.
            OverflightMinAltitude = Config.Bind("Overflights", "MinAltitude", 6100f, new ConfigDescription(
                "Lowest overflight altitude (m above sea level; 6100 m = FL200). Eastbound flights get odd "
                + "flight levels (FL210, FL230...), westbound even ones, as in real life.",
                new AcceptableValueRange<float>(4000f, 13000f), "valdaren:label=Lowest Altitude", "valdaren:unit= m", "valdaren:step=100"));
            OverflightMaxAltitude = Config.Bind("Overflights", "MaxAltitude", 10700f, new ConfigDescription(
                "Highest overflight altitude (m above sea level; 10700 m = FL350).",
                new AcceptableValueRange<float>(4000f, 13000f), "valdaren:label=Highest Altitude", "valdaren:unit= m", "valdaren:step=100"));
            OverflightSpeed = Config.Bind("Overflights", "Speed", 220f, new ConfigDescription(
                "Overflight speed (m/s; 220 m/s is about 430 knots, a typical airliner cruise). Each one varies by a few percent.",
                new AcceptableValueRange<float>(120f, 280f), "valdaren:label=Speed", "valdaren:unit= m/s", "valdaren:step=5"));
            // Defaults to false. OnDestroy calls RestoreStockAi so the game's random AI is given
            // back when the plugin goes away.
            KeepStockRandomAi = Config.Bind("Traffic", "KeepStockRandomAi", false, new ConfigDescription(
                "Single player: also let SP2 spawn its own random sandbox AI while airliner traffic is on (AI you spawn "
                + "yourself always works). In multiplayer the game's random AI is never switched off.", null, "valdaren:label=Allow SP2's Random AI"));
            // Kilometres, like the other traffic distances. The shadow and collision distances
            // below are in metres.
            HideDistanceKm = Config.Bind("Performance", "HideDistanceKm", 12f, new ConfigDescription(
                "Beyond this distance an airliner's body isn't drawn (its lights still are). At 12 km a 737 is only a few pixels.", new AcceptableValueRange<float>(2f, 40f), "valdaren:label=Hide Distance", "valdaren:unit= km", "valdaren:step=1"));
            ModelCacheEnabled = Config.Bind("Performance", "ModelCache", true, new ConfigDescription(
                "Keep each airliner model baked from a craft file on disk (BepInEx/cache/AirTraffic), so from the next flight on it loads at once as a plain "
                + "model, without reading the craft. It's baked again by itself when the craft file or the game changes. Off: bake from the craft file every flight.", null, "valdaren:label=Keep Baked Models"));
            ShadowDistance = Config.Bind("Performance", "ShadowDistance", 400f, new ConfigDescription(
                "Airliners only cast shadows within this distance (metres). Shadows of hundreds of parts are expensive.", new AcceptableValueRange<float>(0f, 3000f), "valdaren:unit= m", "valdaren:step=50"));
            // A metre value, default 2500 m, between 500 and 10000 m.
            CollisionDistance = Config.Bind("Performance", "CollisionDistance", 2500f, new ConfigDescription(
                "Single player: airliners only keep their colliders within this distance of you (metres) — far ones can't be hit anyway. In multiplayer they have none.", new AcceptableValueRange<float>(500f, 10000f), "valdaren:unit= m", "valdaren:step=100"));
            VerboseLog = Config.Bind("Performance", "VerboseLog", false,
                new ConfigDescription("Write a log line for every spawn, despawn, flight path and model layout (for troubleshooting).", null, "valdaren:label=Detailed Log"));
            Destructible = Config.Bind("Combat", "Destructible", true,
                new ConfigDescription("Single player: airliners can be shot down (bullets, missiles, bombs). Crashing into one always destroys it.", null, "valdaren:label=Can Be Shot Down"));
            Targetable = Config.Bind("Combat", "Targetable", false,
                new ConfigDescription("Single player: airliners can be locked onto by weapons (they then also show up as targets). Applies to new spawns.", null, "valdaren:label=Lockable By Weapons"));
            // Has no ConfigDescription, so it carries no tags. Its SettingChanged handler below
            // starts or stops the profiler recorders live.
            ShowDiagnostics = Config.Bind("Performance", "ShowDiagnostics", false,
                "Show frame time, draw calls, shadow casters and airliner part counts in the menu's status section.");

            // Navigation lights: airliners flash (wingtip strobes) and glow (beacons, position
            // lights), visible far away too.
            LightBrightness = Config.Bind("Lights", "LightBrightness", 4f, new ConfigDescription(
                "How bright airliners' navigation lights, strobes, beacons and landing lights glow "
                + "(high enough to bloom).", new AcceptableValueRange<float>(0.5f, 15f), "valdaren:label=Light Brightness", "valdaren:step=0.5"));
            // Pixels on screen, not a world size, so the glow keeps at least this size at any
            // distance.
            LightSizePx = Config.Bind("Lights", "LightSizePx", 6f, new ConfigDescription(
                "Smallest size of a light's glow on screen, however far away (pixels). Flashing strobes and landing lights are bigger.",
                new AcceptableValueRange<float>(1f, 16f), "valdaren:label=Light Size", "valdaren:unit= px", "valdaren:step=0.5"));
            MaxLightDistanceKm = Config.Bind("Lights", "MaxLightDistanceKm", 40f, new ConfigDescription(
                "Airliner lights are drawn out to this distance at night (by day, strobes to 12 km at most).",
                new AcceptableValueRange<float>(5f, 80f), "valdaren:label=Max Light Distance", "valdaren:unit= km", "valdaren:step=1"));
            DayStrobes = Config.Bind("Lights", "DayStrobes", false, new ConfigDescription(
                "By day, show small faint white strobe flashes (and landing lights) on airliners 1 to 12 km away, never closer. "
                + "Off: no airliner lights at all by day (real strobes are hard to see in daylight).", null, "valdaren:label=Day Strobes"));
            CabinLights = Config.Bind("Lights", "CabinLights", true, new ConfigDescription(
                "At night each cabin window pane is lit with a soft, warm cabin light (and the cockpit windows glow dimly). "
                + "Seen from further away, a faint line of light along the cabin, out to about 3 km. "
                + "Windows are found in the craft's window-row labels (rows of dots).", null, "valdaren:label=Cabin Lights"));
            CabinBrightness = Config.Bind("Lights", "CabinBrightness", 0.6f, new ConfigDescription(
                "How bright the cabin windows glow at night (about 1 and up starts to bloom).",
                new AcceptableValueRange<float>(0.1f, 3f), "valdaren:label=Cabin Brightness", "valdaren:step=0.05"));
            ContrailsEnabled = Config.Bind("Contrails", "Enabled", true, new ConfigDescription(
                "White trails behind airliners flying above the onset altitude. They sink, drift with the wind, spread and fade, and "
                + "take the colour of the sunlight (orange at sunset, faint at night).", null, "valdaren:label=Contrails"));
            // Default 5000 m. MigrateDefaults raises files still holding the old default of 1700 m
            // to this value.
            ContrailOnset = Config.Bind("Contrails", "OnsetAltitude", 5000f, new ConfigDescription(
                "Airliners leave trails above this height (m above sea level; they build up over 150 m either side). Real contrails need the cold air up high. "
                + "Flights between airports here rarely climb above about 4 km, so with the default mostly the overflights leave trails; lower it (e.g. to 2500) to see trails from local flights too.",
                new AcceptableValueRange<float>(300f, 12000f), "valdaren:label=Onset Altitude", "valdaren:unit= m", "valdaren:step=50"));
            ContrailLifetime = Config.Bind("Contrails", "TrailLifetime", 120f, new ConfigDescription(
                "How long a trail lasts before it has spread and faded away (seconds). With Weather Affects Trails, shorter in clear dry air and longer in cloudy humid air.",
                new AcceptableValueRange<float>(20f, 300f), "valdaren:label=Trail Lifetime", "valdaren:unit= s", "valdaren:step=10"));
            ContrailWidth = Config.Bind("Contrails", "Width", 1f, new ConfigDescription(
                "Scales how wide trails are: about 2.5 m behind the engines, spreading to about 70 m by the end of their life.",
                new AcceptableValueRange<float>(0.3f, 3f), "valdaren:label=Width", "valdaren:step=0.1"));
            ContrailOpacity = Config.Bind("Contrails", "Opacity", 0.7f, new ConfigDescription(
                "How dense (opaque) a fresh trail is.", new AcceptableValueRange<float>(0.1f, 1f), "valdaren:label=Opacity", "valdaren:percent", "valdaren:step=0.05"));
            ContrailBrightness = Config.Bind("Contrails", "Brightness", 1.3f, new ConfigDescription(
                "How bright trails are in sunlight (above 1 they can glow slightly). Lower it if they look too white.",
                new AcceptableValueRange<float>(0.3f, 4f), "valdaren:label=Brightness", "valdaren:step=0.1"));
            ContrailWeather = Config.Bind("Contrails", "WeatherAffectsTrails", true, new ConfigDescription(
                "Trails last longer in cloudy (humid) weather and shorter in clear skies. Fog and cloud decks between you and a trail hide it either way.", null, "valdaren:label=Weather Affects Trails"));

            // The remaining groups are bound here, before MigrateDefaults. The migration reads and
            // writes CruiseAltitude, ContrailOnset, DayStrobes and Crafts, so those entries must
            // exist by then.
            BindSmallTraffic();
            BindGround();
            BindSounds();
            // Takes the flag read before binding, so a brand-new file skips the migration
            // entirely.
            MigrateDefaults(freshConfig);
            // Runs after binding, so only keys no bound entry claims are still in the orphaned
            // entries.
            DropRemovedSettings();
            try
            {
                // Start or stop the profiler recorders with the setting.
                ShowDiagnostics.SettingChanged += (_, __) => UpdateRecorders();
                // Applies the value loaded at startup. The handler above only fires on later
                // changes.
                UpdateRecorders();
            }
            catch (Exception e) { Log.LogWarning("Couldn't set up the diagnostics: " + e.Message); }
            // Lets RunwayGuard ask this plugin for its traffic. OnDestroy clears this only while
            // it still points here.
            RunwayGuard.ListTraffic = ListTrafficForGuard;
            // Set near the end of Awake, after every setting is bound.
            _instance = this;
            // Gets the plugin's own folder from the location of its assembly.
            EngineSounds.Create(this, System.IO.Path.GetDirectoryName(Info.Location));
            Log.LogInfo("Air Traffic 0.9.5 loaded (game version " + Application.version + ").");
        }

        // Started when turned on in the settings, disposed when turned off.
        private void UpdateRecorders()
        {
            // Always disposes first, so turning the setting off stops the recorders and turning it
            // on again never starts a second set.
            DisposeRecorders();
            if (!ShowDiagnostics.Value) return;
            // Keeps the last 15 samples of main-thread time. The render counters keep the default
            // capacity.
            _mainThread = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Internal, "Main Thread", 15);
            _drawCalls = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Draw Calls Count");
            _batches = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Batches Count");
            _setPass = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "SetPass Calls Count");
            _shadowCasters = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Shadow Casters Count");
        }

        /// <summary>
        /// Disposes each recorder that is running. Exceptions are swallowed, because this runs from
        /// OnDestroy and when the setting changes.
        /// </summary>
        private void DisposeRecorders()
        {
            try
            {
                // Valid is false for a default recorder, so this also works when the recorders
                // were never started.
                if (_mainThread.Valid) _mainThread.Dispose();
                if (_drawCalls.Valid) _drawCalls.Dispose();
                if (_batches.Valid) _batches.Dispose();
                if (_setPass.Valid) _setPass.Dispose();
                if (_shadowCasters.Valid) _shadowCasters.Dispose();
            }
            catch (Exception) { }
            // Resetting to default makes each Valid false afterwards, so a second dispose does
            // nothing.
            _mainThread = _drawCalls = _batches = _setPass = _shadowCasters = default;
        }

        /// <summary>
        /// Everything runs in one try block, so an exception in an early step skips the later ones
        /// without surfacing.
        /// </summary>
        void OnDestroy()
        {
            try
            {
                // Gives the game's own random AI back, matching the KeepStockRandomAi handling.
                RestoreStockAi();
                DisposeRecorders();
                // Delegates compare equal when they share the target and method, so this is true
                // only while the hook set in Awake is still installed. A hook installed later by
                // other code is left alone.
                if (RunwayGuard.ListTraffic == (Action<List<RunwayGuard.Traffic>>)ListTrafficForGuard)
                    RunwayGuard.ListTraffic = null;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Static, so it may run before Awake has bound VerboseLog; the null checks make it do
        /// nothing then.
        /// </summary>
        internal static void Verbose(string message)
        {
            if (VerboseLog != null && VerboseLog.Value)
                Log?.LogInfo(message);
        }

        // The retired 0.8 settings, removed from the settings file if still there. Only settings
        // that no longer do anything may appear here.
        private void DropRemovedSettings()
        {
            try
            {
                // BepInEx keeps keys read from the file but never bound in a non-public
                // OrphanedEntries property. If reflection finds no such property, the cast gives
                // null and the method returns.
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
                if (orphans == null) return;
                // Only these six Performance keys are removed. Anything else orphaned in the file
                // is kept.
                var removed = new[] { "LightweightAirliners", "LightweightInMultiplayer", "RealCraftsInMultiplayer",
                    "MergeMeshes", "SyncEveryTicksSolo", "SyncEveryTicksMultiplayer" };
                int dropped = 0;
                foreach (var key in removed)
                    if (orphans.Remove(new ConfigDefinition("Performance", key))) dropped++;
                if (dropped > 0)
                {
                    // Saves only when something was removed, so an already tidy file is never
                    // rewritten.
                    Config.Save();
                    Log.LogInfo($"Air Traffic: removed {dropped} old real-craft airliner settings from the settings file (airliners are always models now).");
                }
            }
            catch (Exception e) { Log.LogInfo("Couldn't tidy old settings out of the settings file (" + e.Message + "); they're ignored."); }
        }

        /// <summary>
        /// Upgrades the values of older settings files step by step, tracked by a hidden version
        /// number stored in the file itself.
        /// </summary>
        private void MigrateDefaults(bool fresh)
        {
            try
            {
                // A new file starts at 3, so nothing is upgraded. An existing file without the key
                // reads as 1 and goes through both steps. A file at 2 only gets the crafts step.
                var version = Config.Bind("Traffic", "SettingsVersion", fresh ? 3 : 1,
                    new ConfigDescription("Which defaults the settings were last updated to (don't change).", null, "valdaren:hidden"));
                // Files already at version 3 are left completely untouched.
                if (version.Value >= 3) return;
                // Newer defaults: cruise up to FL200, contrails from 5000 m, no day strobes.
                if (version.Value < 2)
                {
                    // Approximately lets a float written to text and read back still match. Only
                    // values still at the old default are replaced, and a user's own altitude
                    // stays.
                    if (Mathf.Approximately(CruiseAltitude.Value, 2200f)) CruiseAltitude.Value = 6100f;
                    if (Mathf.Approximately(ContrailOnset.Value, 1700f)) ContrailOnset.Value = 5000f;
                    // Unlike the two lines above, this resets the value whatever it was.
                    DayStrobes.Value = false;
                    Log.LogInfo("Air Traffic: updated settings to the new defaults (cruise FL200, contrails from 5000 m, no lights by day).");
                }
                // The old default crafts list is switched to the bundled Boeing 737; customised
                // lists are left alone.
                if (Crafts.Value == OldDefaultCrafts)
                {
                    // An exact string match, so any edit to the list, even extra spacing, keeps it
                    // as it is.
                    Crafts.Value = DefaultCrafts;
                    Log.LogInfo("Air Traffic: airliner crafts setting updated to the bundled Boeing 737.");
                }
                // Stamped last. If an exception interrupts the upgrade, the version stays old and
                // the steps run again on the next start.
                version.Value = 3;
            }
            catch (Exception e) { Log.LogWarning("Couldn't update old settings: " + e.Message); }
        }

        private static bool IsHost
        {
            get
            {
                // Reads the game's session state on every access, never cached.
                return Session.IsHost;
            }
        }

        // The local player's world position.
        private Vector3 PlayerPosition
        {
            get
            {
                // Goes through FlightSceneScript.Instance and its LocalPlayer on every read, so it
                // depends on both existing at the time of the read.
                return FlightSceneScript.Instance.LocalPlayer.GlobalPosition;
            }
        }

        void Update()
        {
            // An exponential moving average with a 5% weight per frame. Steady at 60 fps, a single
            // 100 ms frame (10 fps) moves it from 60 to 57.5. The Max caps a zero-length frame at
            // 1000 fps instead of dividing by zero.
            _fps = Mathf.Lerp(_fps, 1f / Mathf.Max(Time.unscaledDeltaTime, 0.001f), 0.05f);
            // Flush the model cache's log lines and the template callbacks on the main thread.
            ModelCache.FlushLog();
            // Both pumps come before the back-off check, so cache logs and callbacks keep flowing
            // even while Tick is paused.
            TemplateCache.PumpCallbacks();
            
            // _quietUntil is only set after an exception, so normally this check passes. Unscaled
            // time keeps counting through game pauses and time scaling.
            if (Time.unscaledTime < _quietUntil) return;
            // All per-frame traffic work happens in Tick. Catching here keeps one failing frame
            // from stopping the plugin's Update for good.
            try { Tick(); }
            catch (Exception e)
            {
                // Back off for 5 s after a failed update.
                _quietUntil = Time.unscaledTime + 5f;
                // Logged through LogOnce under the key "update", with the full exception text
                // rather than just the message.
                LogOnce("update", $"Air Traffic update failed (retrying every 5 s): {e}");
            }
        }
    }
}
