/*
 * Builds the rows of the status panel and runs the small-traffic side: it binds the settings for
 * business jets, turboprops, light aircraft, helicopters, parked aircraft and the blimp and
 * balloons, decides which kind of big plane and which model to spawn, and keeps the light-aircraft
 * and helicopter counts topped up. LoadSmallTrafficData resets the per-scene pad,
 * point-of-interest and fill state. TickSmallTraffic then runs every frame and calls TrySpawnGa.
 * TrySpawnGa adds a placeholder Flight to _flights and plans it only when Models.Request hands
 * back a template. StatusRows only reads that same _flights list and counters kept by other
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.StartLocations;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AirTraffic
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Rows for the status panel: (label, value).</summary>
        IEnumerable<(string Name, string Value)> StatusRows()
        {
            // Frame rate with no decimals.
            yield return ("FPS", $"{_fps:F0}");
            // A null status means no runway is claimed. The label checks KeptClearForYou before
            // ForYou, so a runway kept clear for you never shows as a planned arrival.
            var claimStatus = RunwayReservation.Status;
            if (claimStatus != null)
            {
                yield return (RunwayReservation.KeptClearForYou ? "Runway kept clear for you"
                             : RunwayReservation.ForYou ? "Your arrival (planned)" : "A player's runway",
                              claimStatus);
            }

            // Bizjets and turboprops count here too, since they run the airliner state machine.
            // Flights still loading their model are in the fleet but are taken off the flying
            // figure.
            var fleet = _flights.Where(f => IsAirlinerKind(f.Type)).ToList();
            // Overflights are counted across the whole fleet, loading ones included.
            int loading = fleet.Count(f => f.Loading), overflights = fleet.Count(f => f.Overflight),
                bizjets = fleet.Count(f => f.Type == TrafficType.Bizjet),
                turboprops = fleet.Count(f => f.Type == TrafficType.Turboprop);
            // Example: 10 in the fleet, 2 loading, 3 overflights and no small types gives "8
            // flying, 2 loading (3 overflights)". The prefix appears only when Enabled is off.
            yield return ("Airliners", (Enabled.Value ? "" : "off (overflights only); ")
                + $"{fleet.Count - loading} flying"
                + (loading > 0 ? $", {loading} loading" : "")
                + (overflights > 0 ? $" ({overflights} overflights)" : "")
                + (bizjets + turboprops > 0 ? $", {bizjets} bizjets, {turboprops} turboprops" : ""));
            // Light aircraft count in every phase here, unlike the topping-up count in
            // TickSmallTraffic.
            int gaCount = _flights.Count(f => f.Type == TrafficType.GeneralAviation),
                heliCount = _flights.Count(f => f.Type == TrafficType.Helicopter);
            // Shown when either count is configured or any such flight still exists, so leftovers
            // stay visible after both settings are set to 0.
            if (GaCount.Value > 0 || HeliCount.Value > 0 || gaCount + heliCount > 0)
                yield return ("Light aircraft / helicopters", $"{gaCount} / {heliCount}");
            // Parked figures only mean something inside a flight scene, hence the _scene check.
            if (ParkedEnabled.Value && _scene != null)
                yield return ("Parked aircraft", ParkedAircraft.Live + " placed ("
                    + ParkedAircraft.Found + " spots found nearby)"
                    + (ParkedAircraft.LitGame > 0 ? $", {ParkedAircraft.LitGame} of the game's lit at night" : ""));
            if (GroundEnabled.Value && _scene != null)
            {
                // Parked ground traffic is the total minus the taxiing ones. An airport counts as
                // mapped only when its network is both Ready and Usable.
                int taxiing = GroundTaxiing(), total = GroundTotal(),
                    mapped = _nets.Values.Count(n => n.Ready && n.Usable);
                // When ground traffic isn't allowed, the text says whether the Airliners setting
                // is the reason.
                yield return ("Ground traffic", GroundAllowed
                    ? $"{taxiing} taxiing, {total - taxiing} parked; {mapped} airport(s) mapped"
                      + (_netBuilding != null ? ", probing " + _netBuilding.Airport : "")
                    : (Enabled.Value ? "off" : "off (needs Airliners on)"));
            }
            if (EngineSoundsEnabled.Value)
                yield return ("Engine sounds", EngineSounds.Status);
            // The row also appears with both settings off while a blimp or balloons are still out.
            if (_scene != null && (BlimpEnabled.Value || BalloonsEnabled.Value || Ambient.HasBlimp
                    || Ambient.BalloonCount > 0))
            {
                // The detail stays empty while balloons are allowed to fly or when balloons are
                // turned off.
                string detail = "";
                if (BalloonsEnabled.Value && !Ambient.BalloonHours(_scene))
                {
                    float hour = Ambient.Hour(_scene);
                    // Hour is fractional. For example, 6.75 gives floor 6, and 0.75 × 60 = 45,
                    // which prints as "6:45". A NaN hour leaves the time out.
                    string nowTime = float.IsNaN(hour) ? "" : $", now {Mathf.FloorToInt(hour)}:{Mathf.FloorToInt((hour % 1f) * 60f):00}";
                    // The hours in this text are written into the string and are not read from
                    // BalloonHours.
                    detail = $" (balloons fly 5:00-9:30 and 16:00-20:00{nowTime})";
                }
                yield return ("Blimp / balloons",
                    $"{(Ambient.HasBlimp ? 1 : 0)} / {Ambient.BalloonCount}{detail}");
            }
            // Only flights whose model exists and isn't destroyed are counted for models and
            // renderers.
            var live = _flights.Where(f => f.Light != null && !f.Light.Destroyed).ToList();
            yield return ("Models", $"{live.Count} aircraft, {live.Sum(f => f.Light.RendererCount):N0} renderers");
            if (AirLights.Count > 0)
                yield return ("Lights", AirLights.Night > 0.5f
                    ? $"night, {AirLights.Drawn} glows"
                    : DayStrobes.Value ? $"day (strobes), {AirLights.Drawn} glows"
                    : "day: off");
            if (ContrailsEnabled.Value && _scene != null)
            {
                // The highest altitude any airliner reaches is the cruise altitude, or the higher
                // overflight bound when overflights are on. Example: cruise 11000 with no
                // overflights gives 11000, so an onset of 11200 (11050 after the margin) triggers
                // the first explanation.
                float highest = Mathf.Max(CruiseAltitude.Value,
                    OverflightCount.Value > 0 ? Mathf.Max(OverflightMinAltitude.Value, OverflightMaxAltitude.Value) : 0f);
                // Contrails need the onset altitude minus 150 m to be below the
                // highest cruise. Otherwise this explanation replaces the count.
                if (ContrailOnset.Value - 150f >= highest)
                    yield return ("Contrails: the onset altitude is above every cruise altitude, so no airliner gets high enough.", "");
                else if (OverflightCount.Value == 0 && ContrailOnset.Value > 4000f && Contrails.Active == 0)
                    yield return ("Contrails: with no overflights, few airliners here climb above the onset altitude.", "");
                else if (Contrails.Active > 0)
                    yield return ("Contrails", $"{Contrails.Active} trails, {Contrails.Drawn} in view");
            }
            // Rows with an empty value carry a whole sentence in the label, as here. This one only
            // shows in multiplayer sessions.
            if (_scene != null && !IsSinglePlayer)
                yield return ("Multiplayer: your traffic is only on your screen (other players see their own, if"
                    + " they have the mod). It can't be hit, and the game's own random AI stays as the server has it.", "");
            if (_scene != null && _lastAirliner != null)
            {
                // Null when the last airliner has no entry in TemplateCache, and then the cache
                // suffix is left off.
                var shownTemplate = TemplateCache.All.FirstOrDefault(t => t.Craft == _lastAirliner);
                // The source suffix checks bundled models before game models and otherwise treats
                // the model as the player's own craft.
                yield return ("Airliner model", Models.ShownName(_lastAirliner)
                    + (Bundled.Is(_lastAirliner) ? " (bundled)" : WorldModels.Is(_lastAirliner) ? " (game model)" : " (your craft)")
                    + (shownTemplate != null && shownTemplate.FromCache ? ", from the model cache" : ""));
            }

            // _status holds the latest message set by the spawn code, such as the failures in
            // TrySpawnGa.
            if (!string.IsNullOrEmpty(_status))
                yield return (_status, "");

            // Everything below appears only with the diagnostics setting on.
            if (ShowDiagnostics.Value)
            {
                // The same filter as live above, recomputed for the diagnostic totals.
                var diagLive = _flights.Where(f => f.Light != null && !f.Light.Destroyed).ToList();
                yield return ("Main thread", Stat(_mainThread, true));
                yield return ("Draw calls / batches", Stat(_drawCalls, false) + " / " + Stat(_batches, false));
                yield return ("SetPass calls", Stat(_setPass, false));
                yield return ("Shadow casters", Stat(_shadowCasters, false));
                // Night is printed as a percentage of the 0-1 factor.
                yield return ("Light glows", $"{AirLights.Drawn} drawn for {AirLights.Count} airliners ({AirLights.ShaderName}), {AirLights.PanesDrawn} lit window meshes, night {AirLights.Night:P0}");
                yield return ("Contrail cost", $"{Contrails.Active} trails, {Contrails.Drawn} drawn, {Contrails.Vertices:N0} verts, {Contrails.Milliseconds:F2} ms ({Contrails.ShaderName})");
                yield return ("Aircraft renderers / colliders", $"{diagLive.Sum(f => f.Light.RendererCount):N0} / {diagLive.Sum(f => f.Light.ColliderCount):N0}");
                // One row per baked template, showing the renderer count before and after the
                // build.
                foreach (var t in TemplateCache.All)
                    yield return ("Model " + Models.DisplayName(t.Craft), $"{t.SourceRenderers} -> {t.Renderers} renderers, {t.Vertices:N0} verts, "
                        + $"{t.BuildMs:F0} ms" + (t.FromCache ? " (model cache)" : ""));
                yield return ("Model cache", ModelCache.Status);
                // One row per game world model, with how many parts spin.
                foreach (var t in WorldModels.All)
                    yield return ("Model " + Models.DisplayName(t.Craft),
                        $"{t.Renderers} renderers, {t.Spinners.Count} spinning, {t.BuildMs:F0} ms");
                if (TemplateCache.BuildingCount > 0)
                    yield return ("Models being built", TemplateCache.BuildingCount.ToString());
            }

            // Per-flight rows measure distance from the player, so the list ends here when there
            // is no scene or no local player.
            if (_scene == null || _scene.LocalPlayer == null) yield break;
            foreach (var f in _flights)
            {
                // Each flight gets a route label, using " > " as the separator.
                string route = RouteLabel(f, " > ");
                var airliner = f.Light;
                // A flight with no live model shows "building model" while loading and "gone"
                // otherwise, and gets no phase or distance.
                if (f.Loading || airliner == null || airliner.Destroyed)
                {
                    yield return (route, f.Loading ? "building model" : "gone");
                    continue;
                }
                // Only set during ground operations: the Waiting text, or the GiveUp text when
                // Waiting is null.
                string waiting = f.GroundOps != null && f.GroundOps.OnGroundOps
                    ? f.GroundOps.Waiting ?? f.GroundOps.GiveUp : null;
                // Flat() of the offset from the player, in metres, divided by 1000 and shown with
                // one decimal. For example, 12345 gives "12.3 km".
                yield return (route, $"{airliner.Phase}, {Flat(airliner.AbsolutePosition - PlayerPosition) / 1000f:F1} km"
                    + (waiting != null ? $" ({waiting})" : ""));
            }
        }

        // ---- small traffic: GA and helicopters ----

        void BindSmallTraffic()
        {
            // Each entry has a section, key, default and a description. The AcceptableValueRange
            // clamps the value, and the trailing strings are passed through as ConfigDescription
            // tags. The status and spawn code in this class read these entries' Value, so they
            // rely on this having run.
            BizjetShare = Config.Bind("Traffic", "BizjetShare", 0.15f, new ConfigDescription(
                "Of the airliners around you, the share that are business jets instead (faster, steeper "
                + "climbs, paved runways of 1200 m or more, never small fields). Lightweight traffic only.",
                new AcceptableValueRange<float>(0f, 1f),
                "valdaren:label=Business Jets", "valdaren:percent", "valdaren:step=0.05"));
            // PickAirlinerType reads this share together with BizjetShare from a single random
            // draw.
            TurbopropShare = Config.Bind("Traffic", "TurbopropShare", 0.15f, new ConfigDescription(
                "Of the airliners around you, the share that are turboprop transports instead (C-130 with "
                + "turning propellers; slower, lower, shorter finals). Lightweight traffic only.",
                new AcceptableValueRange<float>(0f, 1f),
                "valdaren:label=Turboprops", "valdaren:percent", "valdaren:step=0.05"));
            // A plain string with no range. PickModel splits it on | and keeps only available
            // models.
            BizjetModels = Config.Bind("Traffic", "BizjetModels", "world:private",
                "Business jet models, separated by |: world:private is the game's own Citation X model; craft files "
                + "(with .xml) are baked like the airliners.");
            // The default is the FallbackAirliner constant.
            TurbopropModels = Config.Bind("Traffic", "TurbopropModels", FallbackAirliner,
                "Turboprop models, separated by |: world:hercules is the game's own C-130 model; craft files "
                + "(with .xml) are baked like the airliners (their propellers don't turn).");
            // TickSmallTraffic compares the live light-aircraft count against this target.
            GaCount = Config.Bind("General Aviation", "Count", 4, new ConfigDescription(
                "Light aircraft (Cessna class) flying around you, on top of the airliners: circuits with touch-and-gos, "
                + "short hops between nearby fields, and sightseeing loops.",
                new AcceptableValueRange<int>(0, 20),
                "valdaren:label=Light Aircraft"));
            GaModels = Config.Bind("General Aviation", "Models", "world:cessna|world:vplane",
                "Light aircraft models, separated by |: world:cessna (Cessna 172), world:vplane (Cirrus SR22), "
                + "world:cropplane (crop duster) are the game's own models with turning propellers; craft files "
                + "(with .xml, e.g. Stock Craft/Cobia.xml) are baked like the airliners (their propellers don't turn). "
                + "Undiscovered discoverable crafts are skipped.");
            // TrySpawnGa turns this value into metres to pick departure runways.
            GaRadiusKm = Config.Bind("General Aviation", "RadiusKm", 15f, new ConfigDescription(
                "Light aircraft use airfields within this distance and are removed beyond 1.6x it.",
                new AcceptableValueRange<float>(5f, 50f),
                "valdaren:label=Light Aircraft Radius", "valdaren:unit= km", "valdaren:step=1"));
            GaCircuitShare = Config.Bind("General Aviation", "CircuitShare", 0.45f, new ConfigDescription(
                "Share of light aircraft flying traffic circuits (300 m above the field, touch-and-goes, then a full-stop landing).",
                new AcceptableValueRange<float>(0f, 1f),
                "valdaren:label=Circuits", "valdaren:percent", "valdaren:step=0.05"));
            GaTourShare = Config.Bind("General Aviation", "TourShare", 0.2f, new ConfigDescription(
                "Share of light aircraft on sightseeing loops over nearby points of interest. The rest hop to another field.",
                new AcceptableValueRange<float>(0f, 1f),
                "valdaren:label=Sightseeing", "valdaren:percent", "valdaren:step=0.05"));
            GaSpeed = Config.Bind("General Aviation", "Speed", 55f, new ConfigDescription(
                "Cruise speed of light aircraft (m/s; circuits are flown at 42 m/s at most).",
                new AcceptableValueRange<float>(40f, 80f),
                "valdaren:label=Cruise Speed", "valdaren:unit= m/s", "valdaren:step=1"));
            // The lower bound of the range is the SpawnTerrainClearance constant.
            GaMinAltitude = Config.Bind("General Aviation", "MinAltitude", 450f, new ConfigDescription(
                "Lowest cruise height of hops and tours above the fields (m). They always stay at least 150 m "
                + "above the terrain.",
                new AcceptableValueRange<float>(SpawnTerrainClearance, 1500f),
                "valdaren:label=Lowest Cruise", "valdaren:unit= m", "valdaren:step=50"));
            // The range runs from SpawnTerrainClearance up to the UnknownGroundSafeHeight
            // constant.
            GaMaxAltitude = Config.Bind("General Aviation", "MaxAltitude", 1200f,
                new ConfigDescription(
                    "Highest cruise height of hops and tours above the fields (m).",
                    new AcceptableValueRange<float>(SpawnTerrainClearance, UnknownGroundSafeHeight),
                    "valdaren:label=Highest Cruise", "valdaren:unit= m", "valdaren:step=50"));
            // Besides limiting spawns, this count also enables the periodic scene pad scan in
            // TickSmallTraffic.
            HeliCount = Config.Bind("Helicopters", "Count", 2, new ConfigDescription(
                "Helicopters flying around you: pad to pad (Kunimitsu's helipads, Bannock's HeliSAR pad, and apron spots well away from the "
                + "runways at airports you've been near) and city tours, low, with vertical take-offs and landings. They never use runways, "
                + "and never land on a pad you're on (they go around and divert or hold). Lightweight models only.",
                new AcceptableValueRange<int>(0, 10),
                "valdaren:label=Helicopters"));
            HeliModels = Config.Bind("Helicopters", "Models", "world:heli",
                "Helicopter models, separated by |: world:heli is the game's own helicopter (turning rotors). Baked "
                + "crafts work but their rotors don't turn.");
            HeliRadiusKm = Config.Bind("Helicopters", "RadiusKm", 15f, new ConfigDescription(
                "Helicopters use landing sites within this distance and are removed beyond 1.6x it.",
                new AcceptableValueRange<float>(5f, 50f),
                "valdaren:label=Helicopter Radius", "valdaren:unit= km", "valdaren:step=1"));
            HeliTourShare = Config.Bind("Helicopters", "TourShare", 0.35f, new ConfigDescription(
                "Share of helicopter flights that are tours (out over a few points of interest and back to the same pad).",
                new AcceptableValueRange<float>(0f, 1f),
                "valdaren:label=Tours", "valdaren:percent", "valdaren:step=0.05"));
            HeliSpeed = Config.Bind("Helicopters", "Speed", 55f, new ConfigDescription(
                "Helicopter cruise speed (m/s).",
                new AcceptableValueRange<float>(30f, 80f),
                "valdaren:label=Cruise Speed", "valdaren:unit= m/s", "valdaren:step=1"));
            // The default is the AheadTerrainClearance constant.
            HeliMinAltitude = Config.Bind("Helicopters", "MinAltitude", AheadTerrainClearance, new ConfigDescription(
                "Lowest cruise height above the ground (m).",
                new AcceptableValueRange<float>(100f, 1000f),
                "valdaren:label=Lowest Cruise", "valdaren:unit= m", "valdaren:step=25"));
            HeliMaxAltitude = Config.Bind("Helicopters", "MaxAltitude", 450f, new ConfigDescription(
                "Highest cruise height above the ground (m).",
                new AcceptableValueRange<float>(100f, 1500f),
                "valdaren:label=Highest Cruise", "valdaren:unit= m", "valdaren:step=25"));
            // A null range leaves the boolean unconstrained.
            ParkedEnabled = Config.Bind("Parked Aircraft", "Enabled", true, new ConfigDescription(
                "Parked light aircraft on the aprons of airports near you (the game's empty parking spots, and flat paved ground by "
                + "the hangars, never on runways or near start locations). Same spots and models every time.",
                null,
                "valdaren:label=Parked Aircraft"));
            ParkedPerAirport = Config.Bind("Parked Aircraft", "PerAirport", 6, new ConfigDescription(
                "Most parked aircraft placed on the aprons of one airport (the game's own parking spots come on top).",
                new AcceptableValueRange<int>(0, 20),
                "valdaren:label=Per Airport"));
            ParkedRangeKm = Config.Bind("Parked Aircraft", "RangeKm", 4f, new ConfigDescription(
                "Parked aircraft are placed at airports within this distance of the camera (and removed beyond 1.3x it).",
                new AcceptableValueRange<float>(1f, 10f),
                "valdaren:label=Show Within", "valdaren:unit= km", "valdaren:step=0.5"));
            ParkedColliders = Config.Bind("Parked Aircraft", "Solid", true, new ConfigDescription(
                "Parked aircraft have simple box colliders: hitting one is like hitting a building (nothing explodes). Off: you pass through.",
                null,
                "valdaren:label=Solid"));
            ParkedNightLights = Config.Bind("Parked Aircraft", "NightLights", true, new ConfigDescription(
                "At night some parked aircraft have their cabin lit (crew on board) and a few a flashing beacon; the rest are dark.",
                null,
                "valdaren:label=Night Lights"));
            LightGameParked = Config.Bind("Parked Aircraft", "LightGameParked", true, new ConfigDescription(
                "The same night lights on the game's own parked planes and helicopters.",
                null,
                "valdaren:label=Light The Game's Parked Planes"));
            // A plain string of world models.
            ParkedModels = Config.Bind("Parked Aircraft", "Models",
                "world:cessna|world:vplane|world:cessna|world:private|world:heli",
                "Models for parked aircraft (world models only; repeat one to make it more common). Big ones only go "
                + "where there's room; military fields (Bannock Station...) also get a C-130 now and then.");
            BlimpEnabled = Config.Bind("Ambient", "Blimp", true,
                new ConfigDescription("A blimp slowly circling a landmark near you, low and slow (lit at night).",
                    null,
                    "valdaren:label=Blimp"));
            BalloonsEnabled = Config.Bind("Ambient", "Balloons", true,
                new ConfigDescription("Hot-air balloons drifting with the wind 2-8 km around you at dawn (5:00-9:30) "
                    + "and dusk (16:00-20:00); their burners glow.",
                    null,
                    "valdaren:label=Hot-Air Balloons"));
            // Only the count is limited here, from 1 to 8.
            BalloonCount = Config.Bind("Ambient", "BalloonCount", 3,
                new ConfigDescription("How many balloons at once.",
                    new AcceptableValueRange<int>(1, 8),
                    "valdaren:label=Balloons At Once"));
        }

        /// <summary>Airliner, business jet, or turboprop (all fly the airliner state machine).</summary>
        static bool IsAirlinerKind(TrafficType t) =>
            t == TrafficType.Airliner || t == TrafficType.Bizjet || t == TrafficType.Turboprop;

        /// <summary>Which kind of big plane the next pick should be (drawn between spawn attempts).</summary>
        TrafficType PickAirlinerType()
        {
            // One draw serves both shares. With 0.15 and 0.15, r below 0.15 gives a bizjet, r from
            // 0.15 up to 0.30 a turboprop, and anything higher an airliner.
            float r = UnityEngine.Random.value;
            // If no bizjet model is usable, a low r falls through to the turboprop test. Because r
            // is also below the sum, the bizjet share goes to turboprops when one is available.
            if (r < BizjetShare.Value && PickModel(BizjetModels.Value) != null)
                return TrafficType.Bizjet;
            // When the two shares add up to 1 or more, and models exist, no plain airliner is ever
            // picked.
            if (r < BizjetShare.Value + TurbopropShare.Value && PickModel(TurbopropModels.Value) != null)
                return TrafficType.Turboprop;
            return TrafficType.Airliner;
        }

        /// <summary>A random usable model from a | list (no craft catalog needed at spawn time).</summary>
        static string PickModel(string list)
        {
            // Returns null when nothing in the list is usable. The caller decides what that means.
            var usable = Models.Parse(list).Where(Models.Available).ToList();
            // Random.Range with ints excludes the upper bound, so every usable entry has an equal
            // chance.
            return usable.Count == 0 ? null : usable[UnityEngine.Random.Range(0, usable.Count)];
        }

        /// <summary>The model pick for this kind of plane.</summary>
        string PickCraft(TrafficType type)
        {
            // Bizjets and turboprops draw from their own lists.
            switch (type)
            {
                case TrafficType.Bizjet: return PickModel(BizjetModels.Value);
                case TrafficType.Turboprop: return PickModel(TurbopropModels.Value);
                // Every other type, Airliner included, goes to the parameterless PickCraft.
                default: return PickCraft();
            }
        }

        /// <summary>Once per session scene: start locations for pads, and the initial small-plane fill.</summary>
        void LoadSmallTrafficData()
        {
            // If loading throws, _locations and _locationPoints keep whatever was assigned before
            // the failure.
            try
            {
                _locations = RunwayDb.AllLocations(MapId);
                _pads = Helipads.Load(_locations);
                _pois = Helipads.PointsOfInterest(_locations);
                // Dynamic start locations are left out of the point list.
                _locationPoints = _locations.Where(l => !l.IsDynamicLocation).Select(l => l.Position).ToList();
            }
            catch (Exception e)
            {
                Log.LogWarning($"Couldn't load helipads and points of interest: {e.Message}");
                // Empty lists instead of stale or null ones, so pad and point-of-interest code
                // still has something to iterate.
                _pads = new List<Helipad>();
                _pois = new List<(string, Vector3)>();
            }
            // The per-scene scan state is reset, so the next tick starts a fresh series of quick
            // scene pad scans.
            _patternSide.Clear();
            _scenePadTries = 0;
            _nextScenePadScan = 0f;
            // With InitialFill on, the next 90 seconds use the faster fill spawning in
            // TickSmallTraffic. Otherwise 0 turns fill off at once.
            _fillSmallUntil = InitialFill.Value ? Time.time + 90f : 0f;
        }

        /// <summary>Keep the GA and helicopter counts topped up (every frame, cheap when counts are met).</summary>
        void TickSmallTraffic()
        {
            // Nothing spawns until runways are loaded.
            if (_runways == null) return;
            // Pad upkeep runs at most every 10 seconds, not every frame.
            if (Time.time >= _nextPadScan)
            {
                _nextPadScan = Time.time + 10f;
                // Tries 1 to 5 schedule the next scan 10 s later, and from the sixth try on, 60 s
                // later. The scan still only runs on a 10-second pad tick.
                if (HeliCount.Value > 0 && Time.time >= _nextScenePadScan) // every 10 s at first, then once a minute
                {
                    _scenePadTries++;
                    _nextScenePadScan = Time.time + (_scenePadTries < 6 ? 10f : 60f);
                    Helipads.FindScenePads(_pads);
                }
                // Apron spots are added on each pad tick, whether or not helicopters are enabled.
                Helipads.AddApronSpots(_pads);
            }
            bool fill = Time.time < _fillSmallUntil;
            int gaCount = 0, heliCount = 0;
            foreach (var f in _flights)
            {
                // Light aircraft in a ground phase don't take up a slot, so a landed or parked one
                // lets another take off. Helicopters count in every phase.
                if (f.Type == TrafficType.GeneralAviation && !IsGroundPhase(f)) gaCount++;
                else if (f.Type == TrafficType.Helicopter) heliCount++;
            }
            if (gaCount < GaCount.Value && Time.time >= _nextGa)
            {
                // During fill, 0.75 is passed as the circuit chance instead of 0.3.
                bool ok = TrySpawnGa(fill ? 0.75f : 0.3f);
                // After a success, the next try comes 1.5 s later during fill or 6 to 15 s later
                // otherwise. After a failure it comes 4 s later.
                _nextGa = Time.time + (ok ? (fill ? 1.5f : UnityEngine.Random.Range(6f, 15f)) : 4f);
            }
            if (heliCount < HeliCount.Value && Time.time >= _nextHeli)
            {
                // Helicopters follow the same pattern with their own chances and delays: 2 s
                // during fill, 8 to 20 s otherwise, and 5 s after a failure.
                bool ok = TrySpawnHeli(fill ? 0.7f : 0.3f);
                _nextHeli = Time.time + (ok ? (fill ? 2f : UnityEngine.Random.Range(8f, 20f)) : 5f);
            }
            // Fill ends early once both targets are met, instead of running the full 90 seconds.
            if (fill && gaCount >= GaCount.Value && heliCount >= HeliCount.Value) _fillSmallUntil = 0f;
        }

        /// <summary>Spawn one light aircraft flight near the camera. airShare = chance it flies a traffic circuit.</summary>
        bool TrySpawnGa(float airShare)
        {
            // The failure message goes to _status, which StatusRows shows.
            string picked = PickModel(GaModels.Value);
            if (picked == null) { _status = "None of the light aircraft models are available."; return false; }
            float radius = GaRadiusKm.Value * 1000f;
            Vector3 player = PlayerPosition;
            var profile = AircraftProfile.GeneralAviation();
            // Runways must be within the radius of the player, usable by the light-aircraft
            // profile, and not blocked by a runway reservation.
            var usable = _runways.Where(r => Flat(r.Threshold - player) < radius && r.UsableBy(profile)
                && !RunwayReservation.Blocks(r)).ToList();
            if (usable.Count == 0) { _status = $"No airfield within {GaRadiusKm.Value:F0} km for light aircraft."; return false; }
            // The factors multiply. A 1200 m runway at "X Airfield" gets 3 × 2 = 6, while a 2500 m
            // runway at an airport without those words gets 1.
            var from = Weighted(usable, r => (r.Length < 1700f ? 3f : 1f) // small strips are the nice touch
                * (IsSmallField(r.Airport) ? 2f : 1f));
            var flight = new Flight
            {
                Craft = picked, Type = TrafficType.GeneralAviation, Profile = AircraftProfile.GeneralAviation(),
                SpawnedAt = Time.time, PlannedAt = from.Threshold, From = from
            };
            // The flight is added before its model exists, so it already shows in _flights (as
            // "building model" in the status list) while the model request runs.
            _flights.Add(flight);
            // The current scene is captured so the callback can tell if the scene has changed by
            // the time the model arrives.
            var scene = _scene;
            Models.Request(this, picked, template =>
            {
                // The callback exits without doing anything if the flight was removed, the scene
                // changed, or there is no game world.
                if (!_flights.Contains(flight) || scene != _scene || GameWorld.Instance == null) return; // left/restarted meanwhile
                // A null template or a failed plan removes the placeholder, so it doesn't stay in
                // the list as "gone" or "building model".
                if (template == null) { _flights.Remove(flight); return; }
                try { if (!PlanGa(flight, template, airShare)) _flights.Remove(flight); }
                catch (Exception e) { Log.LogWarning($"Couldn't plan a light aircraft flight: {e}"); _flights.Remove(flight); }
            });
            // True means the model request was made, not that the flight was planned. A later
            // failure in the callback doesn't trigger the 4-second retry delay.
            return true;
        }

        /// <summary>Airfields, airstrips and other fields named as such.</summary>
        static bool IsSmallField(string airport) =>
            airport.IndexOf("Airfield", StringComparison.OrdinalIgnoreCase) >= 0
            || airport.IndexOf("Airstrip", StringComparison.OrdinalIgnoreCase) >= 0
            || airport.IndexOf("Field", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
