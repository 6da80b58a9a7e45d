/*
 * Runs the airport ground traffic and binds its settings and the engine-sound settings, alongside
 * the plugin's other configuration entries and scene state. LoadGroundData groups the loaded
 * runways by airport into _airportEnds. TickGround then polls routes, frees stands that departures
 * have left, builds at most one taxi network at a time as a coroutine, drops networks that are
 * broken or far away, and every 8 to 16 seconds tries to start a departure. ActiveNet decides
 * whether a network may be used at all. TrySpawnGroundDeparture picks a stand from StandsAt,
 * registers the flight at once, and places it when its model arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Assets.Scripts;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.AI;
using Assets.Scripts.Flight.StartLocations;

namespace AirTraffic
{
    [BepInPlugin(Guid, "Air Traffic", "0.9.5")]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Guid = "jalteria.sp2.airtraffic";
        public const string MapId = "DefaultMap";
        public const string BrasaTorTab = "Air Traffic";
        internal const ushort NeutralTeam = 2;

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> TargetCount;
        internal static ConfigEntry<float> RadiusKm;
        internal static ConfigEntry<float> DepartureShare;
        internal static ConfigEntry<float> MidRouteShare;
        internal static ConfigEntry<bool> InitialFill;
        internal static ConfigEntry<float> InitialMidRouteShare;
        internal static ConfigEntry<float> MidRouteMinDistanceKm;
        internal static ConfigEntry<string> Crafts;
        internal static ConfigEntry<string> ExcludedRunways;
        internal static ConfigEntry<bool> KeepRunwayClear;
        internal static ConfigEntry<float> CruiseSpeed;
        internal static ConfigEntry<float> ApproachSpeed;
        internal static ConfigEntry<float> CruiseAltitude;
        internal static ConfigEntry<float> GlideSlope;
        internal static ConfigEntry<float> FinalLength;
        internal static ConfigEntry<float> RotateSpeed;
        internal static ConfigEntry<float> TakeoffAcceleration;
        internal static ConfigEntry<float> ClimbOutDistance;
        internal static ConfigEntry<float> BankAngle;
        internal static ConfigEntry<float> HideDistanceKm;
        internal static ConfigEntry<float> ShadowDistance;
        internal static ConfigEntry<bool> ModelCacheEnabled;
        internal static ConfigEntry<bool> ShowDiagnostics;
        static Plugin _instance;

        // Profiler recorders.
        ProfilerRecorder _mainThread, _drawCalls, _batches, _setPass, _shadowCasters;

        internal static ConfigEntry<bool> KeepStockRandomAi;
        internal static ConfigEntry<float> CollisionDistance;
        internal static ConfigEntry<bool> Destructible;
        internal static ConfigEntry<bool> Targetable;
        internal static ConfigEntry<float> LightBrightness;
        internal static ConfigEntry<float> LightSizePx;
        internal static ConfigEntry<float> MaxLightDistanceKm;
        internal static ConfigEntry<bool> DayStrobes;
        internal static ConfigEntry<bool> ContrailsEnabled;
        internal static ConfigEntry<float> ContrailOnset;
        internal static ConfigEntry<float> ContrailLifetime;
        internal static ConfigEntry<float> ContrailWidth;
        internal static ConfigEntry<float> ContrailOpacity;
        internal static ConfigEntry<float> ContrailBrightness;
        internal static ConfigEntry<bool> ContrailWeather;
        internal static ConfigEntry<bool> CabinLights;
        internal static ConfigEntry<float> CabinBrightness;
        internal static ConfigEntry<int> OverflightCount;
        internal static ConfigEntry<float> OverflightMinAltitude;
        internal static ConfigEntry<float> OverflightMaxAltitude;
        internal static ConfigEntry<float> OverflightSpeed;
        internal static ConfigEntry<bool> VerboseLog;

        const string FallbackAirliner = "world:hercules";
        const string DefaultCrafts = "Boeing737.xml";
        const string OldDefaultCrafts = "Boeing 737-200 Pan Am BOT VERSION.xml|Boeing737.xml";

        float _sceneStart;
        bool? _savedStockAi;
        AiManagerScript _aiManager;
        float _nextLocationsCheck;
        float _quietUntil;
        string _lastAirliner;
        List<RunwayEnd> _runways;
        FlightSceneScript _scene;
        float _nextSpawnCheck;
        float _nextOverflight;
        float _fillUntil;
        string _runwaySignature;

        const float EstimatedGearHeight = 3f;
        const float SpawnTerrainClearance = 300f;
        const float AheadTerrainClearance = 150f;
        const float UnknownGroundSafeHeight = 2500f;
        const float FeetToMetres = 0.3048f;
        const float OverflightExit = 20000f;
        const float OverflightPopIn = 45000f;
        const float OverflightSpacing = 3000f;

        internal static ConfigEntry<int> GaCount;
        internal static ConfigEntry<string> GaModels;
        internal static ConfigEntry<float> GaRadiusKm;
        internal static ConfigEntry<float> GaCircuitShare;
        internal static ConfigEntry<float> GaTourShare;
        internal static ConfigEntry<float> GaSpeed;
        internal static ConfigEntry<float> GaMinAltitude;
        internal static ConfigEntry<float> GaMaxAltitude;
        internal static ConfigEntry<int> HeliCount;
        internal static ConfigEntry<string> HeliModels;
        internal static ConfigEntry<float> HeliRadiusKm;
        internal static ConfigEntry<float> HeliTourShare;
        internal static ConfigEntry<float> HeliSpeed;
        internal static ConfigEntry<float> HeliMinAltitude;
        internal static ConfigEntry<float> HeliMaxAltitude;
        internal static ConfigEntry<float> BizjetShare;
        internal static ConfigEntry<float> TurbopropShare;
        internal static ConfigEntry<string> BizjetModels;
        internal static ConfigEntry<string> TurbopropModels;
        internal static ConfigEntry<bool> ParkedEnabled;
        internal static ConfigEntry<int> ParkedPerAirport;
        internal static ConfigEntry<float> ParkedRangeKm;
        internal static ConfigEntry<bool> ParkedColliders;
        internal static ConfigEntry<bool> ParkedNightLights;
        internal static ConfigEntry<bool> LightGameParked;
        internal static ConfigEntry<string> ParkedModels;
        internal static ConfigEntry<bool> BlimpEnabled;
        internal static ConfigEntry<bool> BalloonsEnabled;
        internal static ConfigEntry<int> BalloonCount;

        List<Helipad> _pads;
        List<StartLocationData> _locations;
        float _nextGa;
        float _nextHeli;
        float _fillSmallUntil;
        float _nextPadScan;
        float _nextScenePadScan;
        int _scenePadTries;
        const float KeepClearPad = 250f;

        internal static ConfigEntry<bool> EngineSoundsEnabled;
        internal static ConfigEntry<float> EngineVolume;
        internal static ConfigEntry<int> MaxAudibleAircraft;

        /// <summary>
        /// Binds the three "Sounds" entries. The ranges limit Volume to 0 to 2 and the audible
        /// count to 1 to 12, and the extra strings are tags carried on each description.
        /// </summary>
        void BindSounds()
        {
            EngineSoundsEnabled = Config.Bind("Sounds", "EngineSounds", true,
                new ConfigDescription(
                    "Engine sound on the lightweight aircraft around you (airliners, overflights, business jets, turboprops, light aircraft, helicopters, the blimp): " +
                    "idle on the ground, a roar on take-off, quieter in the descent, fainter and duller with distance, " +
                    "pitched by the Doppler effect as they pass, and muffled in cockpit view. Only on your computer.",
                    null, "valdaren:label=Engine Sounds"));
            EngineVolume = Config.Bind("Sounds", "Volume", 1f,
                new ConfigDescription("Volume of the aircraft engine sounds (the game's master volume applies on top).",
                    new AcceptableValueRange<float>(0f, 2f), "valdaren:label=Volume", "valdaren:percent", "valdaren:step=0.05"));
            MaxAudibleAircraft = Config.Bind("Sounds", "MaxAudibleAircraft", 6,
                new ConfigDescription("Only this many of the aircraft you can hear play their sound at once: the loudest (usually the nearest).",
                    new AcceptableValueRange<int>(1, 12), "valdaren:label=Max Audible Aircraft"));
        }

        internal static ConfigEntry<bool> GroundEnabled;
        internal static ConfigEntry<int> MaxTaxiing;
        internal static ConfigEntry<float> GroundRangeKm;

        const float MaxStoppedOnRunway = 20f;

        /// <summary>
        /// Binds the "Ground Traffic" entries. MaxTaxiing may be 0, which turns ground traffic off
        /// through GroundAllowed. RangeKm is limited to 2 to 12 km and sets both the use range and
        /// the build range in TickGround.
        /// </summary>
        void BindGround()
        {
            GroundEnabled = Config.Bind("Ground Traffic", "Enabled", true,
                new ConfigDescription(
                    "Aircraft taxiing at airports near you: departures start up at a stand (often one of the parked aircraft), push back, taxi to " +
                    "the runway, hold short and take off; arrivals leave the runway, taxi to a free stand and park (and may depart again later). " +
                    "They stop for anything in their way, never move while someone is right next to them, and hold short of runways until they're " +
                    "free. Taxi routes are found by probing each airport's taxiways; where none can be found, departures there start on the " +
                    "runway. They're airliners, business jets and turboprops, so they need Airliners (Traffic section) on too. Switch it off " +
                    "for one airport with \"ground:<airport name>\" in Excluded Runways (Traffic section).", null, "valdaren:label=Ground Traffic"));
            MaxTaxiing = Config.Bind("Ground Traffic", "MaxTaxiing", 3,
                new ConfigDescription("Most aircraft taxiing at once (starting up, pushing back, taxiing, holding). Parked arrivals come on top (up to twice as many).",
                    new AcceptableValueRange<int>(0, 10), "valdaren:label=Max Taxiing Aircraft"));
            GroundRangeKm = Config.Bind("Ground Traffic", "RangeKm", 5f,
                new ConfigDescription("Ground traffic only at airports within this distance of the camera (they're removed, out of sight, beyond 1.6x it).",
                    new AcceptableValueRange<float>(2f, 12f), "valdaren:label=Ground Traffic Within", "valdaren:unit= km", "valdaren:step=0.5"));
        }

        /// <summary>
        /// Ground traffic needs the master Enabled switch, its own switch and a non-zero taxi
        /// limit, so setting any one of them off stops every new network build and spawn.
        /// </summary>
        bool GroundAllowed => GroundEnabled.Value && Enabled.Value && MaxTaxiing.Value > 0;

        // True while the aircraft is in the taxi-and-wait part of its departure (starting up, pushing back, taxiing, holding), under either control model.
        static bool IsGroundPhase(Flight f) => f.GroundOps != null ? f.GroundOps.OnGroundOps : (f.Ground && f.Loading);

        /// <summary>
        /// Counts flights that are taxiing right now. A flight with GroundOps reports its own
        /// Taxiing flag, and one without falls back to Ground &amp;&amp; Loading, which is the same
        /// test IsGroundPhase uses, so for those flights both counts agree.
        /// </summary>
        int GroundTaxiing()
        {
            int n = 0;
            foreach (Flight f in _flights) if (f.GroundOps != null ? f.GroundOps.Taxiing : (f.Ground && f.Loading)) n++;
            return n;
        }

        /// <summary>
        /// Counts every flight in its ground phase, including those that aren't moving.
        /// TrySpawnGroundDeparture caps this at three times MaxTaxiing.
        /// </summary>
        int GroundTotal()
        {
            int n = 0;
            foreach (Flight f in _flights) if (IsGroundPhase(f)) n++;
            return n;
        }

        /// <summary>
        /// A null or empty airport counts as excluded, so it never gets a network. Each
        /// '|'-separated entry is trimmed and stripped of leading colons, and only entries starting
        /// with "ground:" (7 characters, case-insensitive) count. Any airport whose name contains
        /// the rest, ignoring case, is excluded. For example, "ground:Int" excludes every airport
        /// whose name contains "int", while a bare "ground:" excludes nothing.
        /// </summary>
        static bool GroundExcluded(string airport)
        {
            if (string.IsNullOrEmpty(airport)) return true;
            foreach (string part in (ExcludedRunways.Value ?? "").Split('|'))
            {
                string p = part.Trim().TrimStart(':').Trim();
                if (!p.StartsWith("ground:", StringComparison.OrdinalIgnoreCase)) continue;
                string name = p.Substring(7).Trim();
                if (name.Length > 0 && airport.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the floating-origin offset so the camera position is in the same absolute space as
        /// runway thresholds. Without a camera or world it uses the local player's global position,
        /// and the origin if there is none.
        /// </summary>
        static Vector3 Eye()
        {
            Camera cam = Camera.main;
            GameWorld world = GameWorld.Instance;
            if (cam != null && world != null) return cam.transform.position + world.FloatingOriginOffset;
            return FlightSceneScript.Instance?.LocalPlayer?.GlobalPosition ?? Vector3.zero;
        }

        // Distance from a point to an airport (its mapped runways). float.MaxValue if unknown.
        float AirportDistance(string airport, Vector3 from)
        {
            // An airport with no mapped ends gives float.MaxValue, which fails every range check.
            // Each runway is a segment from its threshold along Forward for its Length. An unknown
            // far end makes the segment zero length, so the distance is measured to the threshold
            // point. The nearest runway wins.
            if (!_airportEnds.TryGetValue(airport, out var ends) || ends.Count == 0) return float.MaxValue;
            float d = float.MaxValue;
            foreach (RunwayEnd e in ends)
            {
                float far = e.FarEndKnown ? e.Length : 0f;
                d = Mathf.Min(d, FlatDistanceToSegment(from, e.Threshold, e.Threshold + e.Forward * far));
            }
            return d;
        }

        // The airport's taxi network, if it's in range, mapped and healthy enough.
        TaxiNet ActiveNet(string airport)
        {
            // Cheap checks run first: a null airport, ground traffic being off, or an excluded
            // airport all give null. After that the network must be built, usable and below 3
            // route failures. Finally the airport must be within GroundRangeKm of the eye, for
            // example 5000 m at the default 5 km.
            if (airport == null || !GroundAllowed || GroundExcluded(airport)) return null;
            if (!_nets.TryGetValue(airport, out TaxiNet net) || !net.Ready || !net.Usable || net.RouteFailures >= 3) return null;
            if (AirportDistance(airport, Eye()) > GroundRangeKm.Value * 1000f) return null;
            return net;
        }

        // True when the airport has an active taxi network.
        bool GroundActive(string airport) => ActiveNet(airport) != null;

        /// <summary>
        /// Stops any build still running, ignoring any exception from StopCoroutine, and forgets
        /// all networks, stand caches, runway state and pending routes. _airportEnds is replaced
        /// with a new empty dictionary rather than cleared.
        /// </summary>
        void ClearGround()
        {
            if (_netBuild != null) { try { StopCoroutine(_netBuild); } catch { } }
            _netBuild = null;
            _netBuilding = null;
            _nets.Clear();
            _spotStands.Clear();
            _activeRunway.Clear();
            _pendingRoutes.Clear();
            _stoppedOnRunway.Clear();
            _airportEnds = new Dictionary<string, List<RunwayEnd>>();
        }

        /// <summary>
        /// Starts from a clean ground state and keys runway ends by their Airport name. Without
        /// runways the map stays empty, so no network is ever built.
        /// </summary>
        void LoadGroundData()
        {
            ClearGround();
            if (_runways == null) return;
            _airportEnds = _runways.GroupBy(r => r.Airport).ToDictionary(g => g.Key, g => g.ToList());
        }

        Coroutine _netBuild;
        TaxiNet _netBuilding;
        float _nextGroundTick;
        float _nextGroundSpawn;

        /// <summary>
        /// Routes are polled on every call, but the rest runs at most once a second. Stands are
        /// released before the GroundAllowed check, so departures still give back their parked
        /// spots after ground traffic is switched off.
        /// </summary>
        void TickGround()
        {
            if (_runways == null) return;
            PollRoutes();
            if (Time.time < _nextGroundTick) return;
            _nextGroundTick = Time.time + 1f;
            Vector3 eye = Eye();

            ReleaseLeftStands();

            if (!GroundAllowed) return;

            // Build one network at a time, for airports within a generous range (so routes are planned before
            // an airport comes into play).
            float buildRange = Mathf.Min(GroundRangeKm.Value * 1000f + 1000f, 4500f);
            foreach (KeyValuePair<string, List<RunwayEnd>> kv in _airportEnds)
            {
                // The network is stored in _nets and marked as building before its coroutine
                // starts, so later ticks skip this airport and start no second build until this
                // one ends.
                if (_netBuilding != null) break;
                if (_nets.ContainsKey(kv.Key) || GroundExcluded(kv.Key) || AirportDistance(kv.Key, eye) > buildRange) continue;
                TaxiNet net = new TaxiNet { Airport = kv.Key };
                _nets[kv.Key] = net;
                _netBuilding = net;
                _netBuild = StartCoroutine(BuildNet(net, kv.Value));
            }

            // Drop networks that turned out unusable, failed plenty of routes, or are
            // long out of reach (they'll simply rebuild when you come back).
            foreach (string airport in _nets.Keys.ToList())
            {
                // The network still being built is never dropped. Ready networks go if they have
                // been unusable for 120 s or have had 3 or more route failures for 300 s, and any
                // network goes once the airport is over 30 km away. A dropped airport fails the
                // ContainsKey test, so it is built again when the eye comes back in range.
                TaxiNet net = _nets[airport];
                if (net == _netBuilding) continue;
                if ((net.Ready && ((!net.Usable && Time.time - net.BuiltAt > 120f)
                    || (net.RouteFailures >= 3 && Time.time - net.BuiltAt > 300f)))
                    || AirportDistance(airport, eye) > 30000f)
                    _nets.Remove(airport);
            }

            if (Time.time >= _nextGroundSpawn)
            {
                // The next attempt is 8 to 16 s away, and passing false keeps a failed attempt
                // from writing a menu status.
                _nextGroundSpawn = Time.time + UnityEngine.Random.Range(8f, 16f);
                TrySpawnGroundDeparture(false);
            }
        }

        /// <summary>
        /// Steps the network's Build enumerator by hand because C# doesn't allow yield return
        /// inside a try that has a catch. An exception is logged once per airport and ends the
        /// build, leaving the network as Build left it. The building markers are cleared only if
        /// this network is still the one being built.
        /// </summary>
        IEnumerator BuildNet(TaxiNet net, List<RunwayEnd> ends)
        {
            IEnumerator steps = net.Build(ends, _locationPoints);
            while (true)
            {
                bool more;
                try { more = steps.MoveNext(); }
                catch (Exception e) { LogOnce("taxinet " + net.Airport, $"Couldn't probe the taxiways of {net.Airport}: {e}"); more = false; }
                if (!more) break;
                yield return steps.Current;
            }
            if (_netBuilding == net) { _netBuilding = null; _netBuild = null; }
        }

        /// <summary>
        /// Uses the template span when it is over 1 m. Otherwise it estimates from length, at least
        /// 6 m: length 30 gives 14.4, and length 10 gives 4.8, which is raised to 6.
        /// </summary>
        static float HalfSpanOf(AirlinerTemplate t)
        {
            if (t.Span > 1f) return t.Span * 0.5f;
            return Mathf.Max(6f, t.Length * 0.48f);
        }

        // Traffic class a parked aircraft departs as, by its model; null where it can't take over.
        static TrafficType? TakeoverType(string model)
        {
            // Only these five model names can depart from a parked spot. Any other model returns
            // null and stays parked.
            switch (WorldModels.NameOf(model))
            {
                case "cessna":
                case "vplane":
                case "cropplane": return TrafficType.GeneralAviation;
                case "private": return TrafficType.Bizjet;
                case "hercules": return TrafficType.Turboprop;
            }
            return null;
        }

        // All stands at an airport: the parked-aircraft spots its taxi network covers plus the network's own stands,
        // except those that sit on a parked spot or a helipad.
        List<Stand> StandsAt(TaxiNet net)
        {
            // The search centre is the average runway threshold. Max(1, …) avoids dividing by zero
            // when there are no ends, leaving the centre at the origin. Parked spots within 6 km
            // that the network covers become stands.
            List<Stand> stands = new List<Stand>();

            Vector3 c = Vector3.zero;
            foreach (RunwayEnd e in net.Ends) c += e.Threshold;
            c /= Mathf.Max(1, net.Ends.Count);
            List<ParkedAircraft.Spot> spots = ParkedAircraft.SpotsNear(c, 6000f).Where(s => net.Covers(s.Ground)).ToList();
            foreach (ParkedAircraft.Spot spot in spots)
            {
                // Stand objects are cached per spot so that Occupant survives between calls.
                // Ground and Heading are refreshed every time. FitHalfSpan is half the model span
                // plus 2 m, or 8 m when the model is unknown.
                if (!_spotStands.TryGetValue(spot, out Stand st))
                {
                    AirlinerTemplate t = WorldModels.Peek(spot.Model);
                    st = new Stand { Airport = net.Airport, Spot = spot, FitHalfSpan = (t != null ? t.Span * 0.5f : 6f) + 2f, Label = net.Airport + " apron" };
                    _spotStands[spot] = st;
                }
                st.Ground = spot.Ground;
                st.Heading = spot.Heading;
                stands.Add(st);
            }
            foreach (Stand st in net.Stands)
            {
                // Network stands within 40 m of a parked spot or 50 m of a helipad are skipped, so
                // one place is never offered twice and helipads stay clear.
                if (spots.Any(s => Flat(s.Ground - st.Ground) < 40f)) continue;
                if (_pads != null && _pads.Any(p => Flat(p.Position - st.Ground) < 50f)) continue;
                stands.Add(st);
            }
            return stands;
        }

        // A stand is free when its aircraft has gone, you're not near it and no airliner is close enough to block it.
        bool StandFree(Stand st, float halfSpan)
        {
            // If the occupant is no longer a live flight, it is cleared here as a side effect. The
            // stand is then busy while the player is within max(60, halfSpan + 40) m, or while a
            // live airliner is within 20 m vertically and within halfSpan + 12 m flat. For
            // example, a half-span of 8 gives 60 m and 20 m.
            if (st.Occupant is Flight f && _flights.Contains(f)) return false;
            st.Occupant = null;
            if (PlayerNear(st.Ground, Mathf.Max(60f, halfSpan + 40f), 30f)) return false;
            foreach (Airliner other in Airliner.Live)
            {
                if (other == null || other.Destroyed) continue;
                Vector3 a = other.AbsolutePosition;
                if (Mathf.Abs(a.y - st.Ground.y) >= 20f) continue;
                if (Flat(a - st.Ground) < halfSpan + 12f) return false;
            }
            return true;
        }

        // Frees the stand of a departure that is on its departure runway or has left ground ops, once it's
        // well clear of the stand.
        void ReleaseLeftStands()
        {
            // Only flights with a stand, a Light and GroundOps are checked. A flight counts as
            // gone once it has a departure runway or is off ground ops. It is released only beyond
            // half its length plus 40 m from the stand, which is 60 m without a template. For a 40
            // m aircraft that is also 60 m.
            foreach (Flight f in _flights)
            {
                Stand st = f.Stand;
                if (st == null || f.Light == null || f.GroundOps == null) continue;
                bool gone = f.GroundOps.DepartureRunway != null || !f.GroundOps.OnGroundOps;
                float reach = (f.Template != null ? f.Template.Length * 0.5f : 20f) + 40f;
                if (!gone || Flat(f.Light.AbsolutePosition - st.Ground) <= reach) continue;
                ReleaseStand(f);
            }
        }

        // Detaches an aircraft from its stand and returns the stand's parked spot. Safe to call on anything: no-ops
        // without a stand.
        void ReleaseStand(Flight f)
        {
            // Occupant is cleared only when it is this flight, so a stand already taken by another
            // aircraft keeps that aircraft. A stand with a parked spot hands the spot back to
            // ParkedAircraft.
            Stand st = f?.Stand;
            if (st == null) return;
            f.Stand = null;
            if (st.Occupant == f) st.Occupant = null;
            if (st.Spot != null) ParkedAircraft.Return(st.Spot);
        }

        // Parked aircraft and parked airliners as ground discs (x, z, half-span); skips the given airliner
        // and anything at the ignored stand.
        static List<Vector3> Discs(Airliner self, Stand ignore)
        {
            // Each Vector3 holds flat x, flat z and a radius. Parked planes use half the larger of
            // span and length, or 7 m unknown, and those within 5 m of the ignored stand are
            // skipped. Live airliners count only in the Parked phase, using HalfSpanOf or 15 m.
            List<Vector3> discs = new List<Vector3>();
            foreach (ParkedPlane pp in ParkedAircraft.All)
            {
                if (pp == null) continue;
                Vector3 ppAbs = pp.Absolute;
                if (ignore != null && Flat(ppAbs - ignore.Ground) < 5f) continue;   // its own stand
                AirlinerTemplate t = WorldModels.Peek(pp.Model);
                discs.Add(new Vector3(ppAbs.x, ppAbs.z, t != null ? Mathf.Max(t.Span, t.Length) * 0.5f : 7f));
            }
            foreach (Airliner a in Airliner.Live)
            {
                if (a == null || a == self || a.Destroyed) continue;
                if (a.Phase != PuppetPhase.Parked) continue;
                Vector3 p = a.AbsolutePosition;
                discs.Add(new Vector3(p.x, p.z, a.Template != null ? HalfSpanOf(a.Template) : 15f));
            }
            return discs;
        }

        // Starts a departure at a free stand of a random active taxi network: mostly a parked aircraft that can
        // take over, otherwise one of the network's own stands with a picked airliner class and craft.
        bool TrySpawnGroundDeparture(bool fromMenu)
        {
            // Returns true as soon as the flight is registered, before its model loads, so
            // placement can still fail later and remove it. fromMenu only controls whether each
            // refusal writes a message to _status.
            if (!GroundAllowed || _runways == null) return false;
            // With MaxTaxiing at 3, this refuses at 3 aircraft taxiing or at 9 in any ground
            // phase.
            if (GroundTaxiing() >= MaxTaxiing.Value || GroundTotal() >= MaxTaxiing.Value * 3)
            {
                if (fromMenu) _status = $"Already {MaxTaxiing.Value} aircraft taxiing (Max Taxiing Aircraft).";
                return false;
            }
            // Only networks that ActiveNet returns as this same instance qualify: in range,
            // healthy and not excluded.
            List<TaxiNet> nets = _nets.Values.Where(n => ActiveNet(n.Airport) == n).ToList();
            if (nets.Count == 0)
            {
                if (fromMenu) _status = $"No airport within {GroundRangeKm.Value:F1} km has its taxiways mapped yet.";
                return false;
            }
            TaxiNet net = nets[UnityEngine.Random.Range(0, nets.Count)];

            List<Stand> all = StandsAt(net);
            // Takeover stands need a present, live parked aircraft whose model maps to a traffic
            // class, a runway end that class can use, and a free stand.
            List<Stand> preferred = all.Where(s =>
            {
                if (s.Spot == null || s.Spot.Away || s.Spot.Live == null) return false;
                TrafficType? tt = TakeoverType(s.Spot.Model);
                if (tt == null || !net.Ends.Any(e => e.UsableBy(AircraftProfile.For(tt.Value)))) return false;  // no takeover class, or no runway long enough
                return StandFree(s, s.FitHalfSpan);
            }).ToList();
            // Stands without a parked spot also need the player beyond 150 m, and must be out of
            // camera view or at least 2.5 km from the camera, so an aircraft never appears in
            // sight.
            List<Stand> own = all.Where(s => s.Spot == null
                                             && StandFree(s, s.FitHalfSpan)
                                             && !PlayerNear(s.Ground, 150f, 60f)
                                             && (!InCameraView(s.Ground, out float camDist) || camDist >= 2500f)).ToList();
            Stand stand; TrafficType type; string craft;
            // When both kinds exist, a takeover is chosen 60% of the time. If only one kind
            // exists, that kind is always used.
            if (preferred.Count > 0 && (own.Count == 0 || UnityEngine.Random.value < 0.6f))
            {
                stand = preferred[UnityEngine.Random.Range(0, preferred.Count)];
                type = TakeoverType(stand.Spot.Model).Value;
                craft = stand.Spot.Model;
            }
            else if (own.Count > 0)
            {
                stand = own[UnityEngine.Random.Range(0, own.Count)];
                type = PickAirlinerType();
                craft = PickCraft(type);
                if (craft == null) return false;
            }
            else
            {
                if (fromMenu) _status = "No free stand at " + net.Airport + " right now.";
                return false;
            }

            AircraftProfile profile = AircraftProfile.For(type);
            // Takeover types were already checked against the runways, so this matters for a class
            // picked for a stand without a parked spot.
            if (!net.Ends.Any(e => e.UsableBy(profile)))
            {
                if (fromMenu) _status = net.Airport + "'s runways are too short for that one.";
                return false;
            }

            // The flight is made before its model loads, and its stand is claimed and the flight
            // added to _flights at once. This lets the taxi counts and StandFree see it right away
            // and stops a second spawn taking the same stand.
            Flight flight = new Flight
            {
                Craft = craft,
                Type = type,
                Profile = profile,
                SpawnedAt = Time.time,
                PlannedAt = stand.Ground,
                Ground = true,
                Stand = stand
            };
            stand.Occupant = flight;
            _flights.Add(flight);
            // The scene is captured so that a model arriving after a scene change is ignored.
            FlightSceneScript scene = _scene;
            Models.Request(this, craft, delegate (AirlinerTemplate template)
            {
                // The callback gives up if the flight was removed meanwhile, the scene changed or
                // the world is gone. A missing template, a failed placement or an exception all
                // remove the flight and release its stand, which returns any parked spot.
                if (!_flights.Contains(flight) || scene != _scene || GameWorld.Instance == null) return;
                try
                {
                    if (template == null || !PlaceAtStand(flight, template)) { _flights.Remove(flight); ReleaseStand(flight); }
                }
                catch (Exception e)
                {
                    Log.LogWarning($"Couldn't place a departure at a stand: {e}");
                    _flights.Remove(flight);
                    ReleaseStand(flight);
                }
            });
            return true;
        }
    }
}
