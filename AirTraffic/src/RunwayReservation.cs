/*
 * Keeps runways clear for human players. On each half-second tick it builds strips from the runway
 * ends and samples every local and human player's position. It can also add the local player's
 * landing route, read by reflection from another loaded assembly. All of this becomes at most one
 * reservation per strip. Rebuild then works out which ends carry a timing window and which are
 * blocked outright, including runways that cross a reserved one. Queries such as Blocks,
 * Conflicts, DepartureMayGo, MustLeave and Alternative read those tables. The Note methods record
 * counts that are logged when a reservation finishes. All state is static and is reset by Clear or
 * when the runway list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Flight;
using UnityEngine;

namespace AirTraffic
{
    /// <summary>
    /// Every member is static, so one set of reservations exists per process and it is only touched
    /// from Tick and the query methods.
    /// </summary>
    static class RunwayReservation
    {
        /// <summary>
        /// The runway list the strips were last built from; Tick compares the incoming list against
        /// it by reference.
        /// </summary>
        static IList<RunwayEnd> _source;
        static float _next;
        /// <summary>
        /// Starts at -1 so that no real list count matches it, and it returns to -1 whenever the
        /// strips are discarded.
        /// </summary>
        static int _sourceCount = -1;
        /// <summary>
        /// Holds both ends of a strip when a reciprocal exists, so either end maps back to the same
        /// strip.
        /// </summary>
        static readonly Dictionary<RunwayEnd, Strip> StripOf = new Dictionary<RunwayEnd, Strip>();
        // When to look for Flight Map again, while it has not been found.
        static float _nextLookup;

        public const string KeptClearWhat = "the runway is kept clear for a player";
        /// <summary>
        /// Used by Alternative as the search range for runways at other airports, for everything
        /// except general aviation.
        /// </summary>
        public const float SequenceWithin = 40000f;
        public const float GoAroundWithin = 4000f;   // a player approach this close makes traffic on the kept-clear runway leave it
        /// <summary>
        /// Example with both limits: an approach 10 km out at 80 m/s is 125 s away, so a departure
        /// may go; at 200 m/s it is 50 s away, so it may not.
        /// </summary>
        const float DepartureMayGoDistance = 8000f;  // a departure may still go while every player approach is at least this far out...
        /// <summary>
        /// The speed is floored at 30 m/s before dividing, so a stationary contributor 9 km out
        /// counts as 300 s away.
        /// </summary>
        const float DepartureMayGoSeconds = 100f;    // ...and at least this long away
        /// <summary>
        /// The seconds between two passes of Tick; Tick skips any call made before the next pass is
        /// due.
        /// </summary>
        const float Interval = 0.5f;
        public const int MaxQueue = 3;

        /// <summary>
        /// Replaced rather than cleared on a rebuild, so a list handed out earlier keeps its old
        /// strips.
        /// </summary>
        static List<Strip> _strips = new List<Strip>();
        // Every designator an end answers to, with whether it is the strip's B end.
        static readonly Dictionary<string, (Strip, bool)> ByLabel = new Dictionary<string, (Strip, bool)>(StringComparer.OrdinalIgnoreCase);

        // Each player's own runway traffic, sampled every interval: where they are, which way they are going, and
        // what their plane is doing.
        static readonly Dictionary<FlightScenePlayer, PlayerTrack> Tracks = new Dictionary<FlightScenePlayer, PlayerTrack>();

        // ---- runway windows: one for each runway being protected, at any moment ----
        sealed class Contributor
        {
            /// <summary>
            /// A snapshot of one player's or one route's claim on a strip, copied out of
            /// PlayerTrack so the reservation does not change between ticks.
            /// </summary>
            public bool You; public KeepMode Mode; public bool FromB; public bool Landed;
            public bool Route; public float Distance; public float Speed;
        }

        /// <summary>
        /// One reservation per strip that some contributor wants; it lives in ActiveStrips from the
        /// first tick it is wanted until Finish removes it.
        /// </summary>
        sealed class Active
        {
            public Strip Strip;
            public float Since;
            /// <summary>
            /// Refilled on every Rebuild from that tick's contributors.
            /// </summary>
            public readonly List<Contributor> Who = new List<Contributor>();
            public bool You;
            public RunwayWindow Window;       // when this runway is being protected
            public bool WasHard;              // the protection has reached the window at least once
            /// <summary>
            /// These four sets only feed the counts in Finish and Status; being sets, the same
            /// aircraft reported twice counts once.
            /// </summary>
            public readonly HashSet<object> Ahead = new HashSet<object>();
            public readonly HashSet<object> Held = new HashSet<object>();
            public readonly HashSet<object> Sequenced = new HashSet<object>();
            public readonly HashSet<object> Sent = new HashSet<object>();
            public string Reason = "";        // what is keeping it clear, for reports
            /// <summary>
            /// Once this is set, Finish logs the reservation as an arrival with this first ETA
            /// instead of as a plain runway release.
            /// </summary>
            public float FirstEta = -1f;      // the scheduled ETA at the first reservation, for the release report
        }
        static readonly Dictionary<Strip, Active> ActiveStrips = new Dictionary<Strip, Active>();

        // Runway ends being kept clear right now, the runways crossing them included.
        static readonly HashSet<RunwayEnd> Blocked = new HashSet<RunwayEnd>();

        // ---- runway windows: when each runway is occupied ----------------------------------------------------
        static readonly List<Strip> BlockedStrips = new List<Strip>();
        /// <summary>
        /// Records the reservation that blocks each end. A reservation on the end's own strip
        /// replaces one that only blocks it by crossing.
        /// </summary>
        static readonly Dictionary<RunwayEnd, Active> BlockedBy = new Dictionary<RunwayEnd, Active>();

        // For each end: the reservations with a window on it, those of its own strip first.
        static readonly Dictionary<RunwayEnd, List<Active>> WindowsOn = new Dictionary<RunwayEnd, List<Active>>();

        /// <summary>
        /// True while at least one end is hard-blocked.
        /// </summary>
        public static bool Any { get { return Blocked.Count > 0; } }
        /// <summary>
        /// A null end is never blocked.
        /// </summary>
        public static bool Blocks(RunwayEnd r) { return r != null && Blocked.Count > 0 && Blocked.Contains(r); }

        /// <summary>
        /// Discards everything without calling Finish, so no release is logged. The reflection
        /// lookup and its logged flag survive, and zeroing _next lets the next Tick run at once.
        /// </summary>
        public static void Clear()
        {
            Tracks.Clear();
            ActiveStrips.Clear();
            Blocked.Clear();
            BlockedStrips.Clear();
            BlockedBy.Clear();
            WindowsOn.Clear();
            _strips = new List<Strip>();
            StripOf.Clear();
            ByLabel.Clear();
            _source = null;
            _sourceCount = -1;
            _routeStrip = null;
            _routeFailSince = -1f;
            _routeDone = null;
            _routeReleased = null;
            _next = 0f;
        }

        public static void Tick(IList<RunwayEnd> runways, bool enabled)
        {
            // Throttles the work to once per Interval, whatever the frame rate.
            if (Time.time < _next) return;
            _next = Time.time + Interval;

            try
            {
                FlightSceneScript scene = FlightSceneScript.Instance;
                // With no scene, no local player or no runway list, every reservation is finished.
                // The reason is "switched off" only when the feature itself is disabled.
                if (!enabled || runways == null || scene == null || scene.LocalPlayer == null)
                {
                    if (ActiveStrips.Count > 0 || Tracks.Count > 0)
                    {
                        // ToList is needed because Finish removes entries from ActiveStrips while
                        // this loop runs.
                        foreach (Active a in ActiveStrips.Values.ToList()) Finish(a, enabled ? "runways reloading" : "switched off");
                        Tracks.Clear();
                        _routeStrip = null;
                        Rebuild();
                    }
                    // Forgetting the source makes the next non-null list count as new and trigger
                    // a Build.
                    if (runways == null) _source = null;
                    return;
                }
                // A new list instance or a changed count triggers a rebuild. An in-place edit that
                // keeps the same count does not.
                if (!ReferenceEquals(runways, _source) || runways.Count != _sourceCount) Build(runways);

                // The order matters: UpdateRoute reads the local player's fresh track, and Rebuild
                // reads both the tracks and the route state.
                UpdateTracks(scene);
                UpdateRoute(scene);
                Rebuild();
            }
            catch (Exception e)
            {
                Plugin.LogOnce("runway-keep-clear",
                    "Keeping runways clear for players failed (retrying): " + e);
                // After a failure the next attempt waits 5 s instead of the usual half second.
                _next = Time.time + 5f;
            }
        }

        /// <summary>
        /// Rebuilds strips, designator lookups and crossings from scratch. Every current
        /// reservation is finished first and all player tracks and the route hold are dropped.
        /// </summary>
        static void Build(IList<RunwayEnd> runways)
        {
            // A new runway set means a new airport or scenario: nothing carries over.
            foreach (Active a in ActiveStrips.Values.ToList()) Finish(a, "runways reloaded");

            Tracks.Clear();
            _routeStrip = null;
            _source = runways;
            _sourceCount = runways.Count;
            _strips = new List<Strip>();
            StripOf.Clear();
            ByLabel.Clear();

            foreach (RunwayEnd r in runways)
            {
                // An end already in StripOf is the reciprocal of an earlier end, so each physical
                // runway yields only one strip.
                if (r == null || StripOf.ContainsKey(r)) continue;
                Strip s = new Strip { A = r.Threshold, HeadingA = r.Heading, EndA = r, LabelA = r.Label };
                if (r.Reciprocal != null)
                {
                    RunwayEnd o = r.Reciprocal;
                    s.B = o.Threshold; s.EndB = o; s.LabelB = o.Label;
                    // The strip is at least as long as the flat distance between the two
                    // thresholds, even if the recorded length is shorter.
                    s.Length = Mathf.Max(r.Length, ApproachGeometry.Flat(o.Threshold - r.Threshold));
                    // Example: ends labelled "XX 09" and "XX 27" at airport "XX" give the name "XX
                    // 09/27", because Short strips the airport prefix from the second label.
                    s.Name = r.Label + "/" + Short(o);
                    StripOf[o] = s;
                    ByLabel[o.Label] = (s, true);
                }
                else
                {
                    // No opposite end recorded: name it by its own numbering, or say it once and leave it there.
                    s.Length = Mathf.Max(r.Length, 400f);
                    // Without a reciprocal, the B point lies the strip length (at least 400 m)
                    // along the end's forward direction, and EndB stays null.
                    s.B = r.Threshold + r.Forward * s.Length;
                    string prefix;
                    string other = OppositeDesignator(r.Label, out prefix);
                    if (other != null)
                    {
                        s.LabelB = prefix + other;
                        s.Name = r.Label + "/" + other;
                        // A designator made up this way never displaces a label already
                        // registered, for example a real end added earlier.
                        if (!ByLabel.ContainsKey(s.LabelB)) ByLabel[s.LabelB] = (s, true);
                    }
                    else
                    {
                        s.LabelB = r.Label + " (other way)";
                        s.Name = r.Label;
                    }
                }
                StripOf[r] = s;
                // A later end carrying the same label overwrites an earlier entry here.
                ByLabel[r.Label] = (s, false);
                _strips.Add(s);
            }

            // Compares every pair once and records each crossing on both strips, so Crossing lists
            // are always symmetric.
            for (int i = 0; i < _strips.Count; i++)
                for (int j = i + 1; j < _strips.Count; j++)
                    if (ApproachGeometry.Crosses(_strips[i], _strips[j]))
                    {
                        _strips[i].Crossing.Add(_strips[j]);
                        _strips[j].Crossing.Add(_strips[i]);
                    }

            int crossing = _strips.Count(s => s.Crossing.Count > 0);
            Plugin.Verbose(string.Format("Keep runways clear: {0} runways, {1} cross another.", _strips.Count, crossing));
        }

        internal static string OppositeDesignator(string label, out string prefix)
        {
            return ApproachGeometry.OppositeDesignator(label, out prefix);
        }

        /// <summary>
        /// Returns the label without its airport prefix. If nothing would remain, or the label does
        /// not start with the airport, the full label is returned.
        /// </summary>
        static string Short(RunwayEnd e)
        {
            string full = e.Label ?? "";
            if (!string.IsNullOrEmpty(e.Airport) && full.StartsWith(e.Airport, StringComparison.OrdinalIgnoreCase))
            {
                string s = full.Substring(e.Airport.Length).Trim();
                if (s.Length > 0) return s;
            }
            return full;
        }

        /// <summary>
        /// Keeps one PlayerTrack per local or human player and updates each with the current time,
        /// position and strips. Tracks of players no longer present are removed.
        /// </summary>
        static void UpdateTracks(FlightSceneScript scene)
        {
            IReadOnlyList<FlightScenePlayer> all = scene.AllPlayers;
            // Every local and multiplayer-human aircraft, the local one included.
            var seen = new HashSet<FlightScenePlayer>();
            float now = Time.time;
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    FlightScenePlayer p = all[i];
                    if (p == null) continue;
                    try
                    {
                        // AI aircraft are skipped here, so only the local and human players can
                        // ever reserve a runway.
                        if (!p.IsLocal && !Session.IsHuman(p)) continue;
                        Vector3 pos = p.GlobalPosition;
                        PlayerTrack t;
                        if (!Tracks.TryGetValue(p, out t)) Tracks[p] = t = new PlayerTrack();
                        t.Update(now, pos, _strips);
                        seen.Add(p);
                    }
                    catch { }
                }
            // The keys are copied first because Tracks is modified inside the loop.
            foreach (FlightScenePlayer gone in Tracks.Keys.Where(k => !seen.Contains(k)).ToList())
                Tracks.Remove(gone);
        }

        // ---------- Flight Map ------------------------------------------------------------------

        // The running Flight Map route, by reflection into its static route state.
        static Type _routeType;
        /// <summary>
        /// Looked up once per session. Each may be null if the assembly lacks that property, and
        /// only the optional ones are tolerated as missing.
        /// </summary>
        static PropertyInfo _hasRoute, _routeRunway, _isLanding, _routeDistance, _routeOpposite;
        static bool _routeLogged;
        static Strip _routeStrip;          // the runway the local player's route is holding
        static bool _routeFromB;
        static float _routeDist, _routeFailSince = -1f;

        /// <summary>
        /// Returns true only for an active landing route with a non-empty runway name. The distance
        /// is -1 when the route does not supply it.
        /// </summary>
        static bool ReadRoute(out string runway, out string opposite, out float distance)
        {
            runway = null; opposite = null; distance = -1f;
            if (_routeType == null)
            {
                // Searches at most every 15 s of unscaled time while the assembly has not been
                // found.
                if (Time.unscaledTime < _nextLookup) return false;
                _nextLookup = Time.unscaledTime + 15f;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        if (a.GetName().Name != "FlightMap") continue;
                        Type t = a.GetType("FlightMap.RouteInfo", false);
                        if (t == null) continue;
                        _hasRoute = t.GetProperty("HasRoute", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        _routeRunway = t.GetProperty("RunwayName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        _isLanding = t.GetProperty("IsLanding", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        _routeDistance = t.GetProperty("DistanceToRunwayMeters", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        _routeOpposite = t.GetProperty("OppositeEndName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        _routeType = t;
                        if (!_routeLogged)
                        {
                            _routeLogged = true;
                            Plugin.Log.LogInfo(_hasRoute != null && _routeRunway != null && _isLanding != null
                                ? "Flight Map found: a route that lands on a runway keeps that runway clear for you."
                                : "Flight Map found, but without the route details Air Traffic needs; routes are ignored.");
                        }
                        break;
                    }
                    catch { continue; }
                }
                if (_routeType == null) return false;
            }
            if (_hasRoute == null || _routeRunway == null || _isLanding == null) return false;
            try
            {
                // A value that is null or not a bool counts as false.
                if (!((_hasRoute.GetValue(null) as bool?) ?? false)) return false;
                if (!((_isLanding.GetValue(null) as bool?) ?? false)) return false;   // not a route that lands
                runway = (_routeRunway.GetValue(null) as string)?.Trim();
                if (_routeDistance != null)
                {
                    object d = _routeDistance.GetValue(null);
                    if (d != null) distance = Convert.ToSingle(d);
                }
                if (_routeOpposite != null)
                {
                    try { opposite = (_routeOpposite.GetValue(null) as string)?.Trim(); }
                    catch { _routeOpposite = null; }   // the opposite end can't be read: go on without it
                }
                return !string.IsNullOrEmpty(runway);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("flightmap-route", "Couldn't read the Flight Map route (" + e.Message + "); routes are ignored.");
                // After one read failure, route reading stays off for the rest of the session,
                // because Clear does not reset _hasRoute.
                _hasRoute = null;
                return false;
            }
        }

        // A route names one end by its designator; this finds its strip and whether it is the B end.
        internal static bool FindEnd(string name, string opposite, out (Strip, bool) end)
        {
            return ApproachGeometry.FindEnd(ByLabel, name, opposite, out end);
        }

        /// <summary>
        /// Matched case-insensitively against the route's runway name; it is cleared as soon as the
        /// route is off or names a different runway.
        /// </summary>
        static string _routeDone;   // the runway of a route that has landed and cleared it

        static Strip _routeReleased;
        static string _routeWhy;

        /// <summary>
        /// Decides whether the local player's route holds a strip, with hysteresis. A new hold
        /// needs at least 25 m/s and an ETA within 1800 s. An existing hold needs at least 10 m/s,
        /// or a keep mode within 5 km, with an ETA within 1920 s. Example: 60 km out at 30 m/s is
        /// 2000 s, so no new hold; at 40 m/s it is 1500 s and the hold starts.
        /// </summary>
        static void UpdateRoute(FlightSceneScript scene)
        {
            FlightScenePlayer me = scene.LocalPlayer;
            PlayerTrack mine = (me != null && Tracks.TryGetValue(me, out PlayerTrack t)) ? t : null;

            string name, opposite;
            float distance;
            bool routeOn = ReadRoute(out name, out opposite, out distance);

            // A route whose runway the player has landed on and cleared is done: it holds nothing until the route
            // names another runway.
            if (_routeDone != null && (!routeOn || !string.Equals(_routeDone, name, StringComparison.OrdinalIgnoreCase)))
                _routeDone = null;
            // A route counts as done when the player's own track reports "landed and cleared" on
            // the very strip the route names.
            if (routeOn && mine != null && mine.ReleasedStrip != null && mine.Released == "landed and cleared"
                && FindEnd(name, opposite, out var landedOn) && ReferenceEquals(landedOn.Item1, mine.ReleasedStrip))
                _routeDone = name;

            bool holding = false;
            Strip strip = null;
            bool fromB = false;
            if (routeOn && mine != null && !string.Equals(_routeDone, name, StringComparison.OrdinalIgnoreCase)
                && FindEnd(name, opposite, out var fe))
            {
                (strip, fromB) = fe;
                // When the route gives no distance, the flat distance from the player to the named
                // threshold is used.
                if (distance < 0f) distance = ApproachGeometry.Flat(strip.Threshold(fromB) - mine.Position);
                float spd = mine.FlatSpeed;
                // Flooring the speed at 1 m/s avoids dividing by zero when the player is stopped.
                float eta = distance / Mathf.Max(spd, 1f);
                if (ReferenceEquals(_routeStrip, strip))
                    holding = (spd >= 10f || (distance < 5000f && mine.Mode != KeepMode.None)) && eta <= 32f * 60f;
                else
                    holding = spd >= 25f && eta <= 30f * 60f;
            }
            if (holding)
            {
                _routeStrip = strip;
                _routeFromB = fromB;
                _routeDist = distance;
                _routeFailSince = -1f;
            }
            else if (_routeStrip != null)
            {
                // A route done or changed releases at once. Otherwise the hold is kept for up to 8
                // s of failing checks before it is released.
                bool released = routeOn && string.Equals(_routeDone, name, StringComparison.OrdinalIgnoreCase);
                bool changed = !routeOn || !ReferenceEquals(strip, _routeStrip) || released;
                if (_routeFailSince < 0f) _routeFailSince = Time.time;
                if (changed || Time.time - _routeFailSince > 8f)
                {
                    _routeReleased = _routeStrip;
                    // The first matching reason wins: landed, then route cleared, then route
                    // changed, then too slow or too far.
                    _routeWhy = released ? "landed and cleared" : !routeOn ? "Flight Map route cleared"
                        : !ReferenceEquals(strip, _routeStrip) ? "Flight Map route changed" : "no longer on the way in";
                    _routeStrip = null;
                    _routeFailSince = -1f;
                }
            }
        }

        // ---------- Active reservations ---------------------------------------------------------

        static void Rebuild()
        {
            // Gathers every claim of this tick, per strip, then syncs ActiveStrips with it and
            // rebuilds the window and block tables.
            var wanted = new Dictionary<Strip, List<Contributor>>();
            FlightScenePlayer me = FlightSceneScript.Instance?.LocalPlayer;
            var releasedWhy = new Dictionary<Strip, string>();
            foreach (KeyValuePair<FlightScenePlayer, PlayerTrack> kv in Tracks)
            {
                PlayerTrack t = kv.Value;
                bool you = ReferenceEquals(kv.Key, me);
                // The local player's release reason overrides that of another player for the same
                // strip.
                if (t.ReleasedStrip != null && (you || !releasedWhy.ContainsKey(t.ReleasedStrip)))
                    releasedWhy[t.ReleasedStrip] = t.Released;
                if (t.Mode != KeepMode.None && t.Strip != null)
                {
                    List<Contributor> l;
                    if (!wanted.TryGetValue(t.Strip, out l)) wanted[t.Strip] = l = new List<Contributor>();
                    l.Add(new Contributor { You = you, Mode = t.Mode, FromB = t.FromB, Landed = t.Landed, Distance = t.Distance, Speed = t.FlatSpeed });
                }
            }
            // The route adds its own approach claim even when the local player's track already
            // claims the strip, so one strip can list the local player twice.
            if (_routeStrip != null)
            {
                List<Contributor> l;
                if (!wanted.TryGetValue(_routeStrip, out l)) wanted[_routeStrip] = l = new List<Contributor>();
                PlayerTrack mine = me != null && Tracks.TryGetValue(me, out PlayerTrack m) ? m : null;
                l.Add(new Contributor { You = true, Route = true, Mode = KeepMode.Approach, FromB = _routeFromB, Distance = _routeDist, Speed = mine?.FlatSpeed ?? 0f });
            }
            // A track's release reason takes precedence over the route's. The route's reason is
            // used only once and then cleared.
            if (_routeReleased != null && !releasedWhy.ContainsKey(_routeReleased)) releasedWhy[_routeReleased] = _routeWhy;
            _routeReleased = null;

            // Reservations nobody wants any more are finished before the wanted ones are updated.
            foreach (Active a in ActiveStrips.Values.ToList())
                if (!wanted.ContainsKey(a.Strip))
                {
                    string why;
                    Finish(a, releasedWhy.TryGetValue(a.Strip, out why) && why != null ? why : "no longer needed");
                }

            float now = Time.time;
            foreach (KeyValuePair<Strip, List<Contributor>> kv in wanted)
            {
                Active a;
                bool isNew = !ActiveStrips.TryGetValue(kv.Key, out a);
                // A reservation that carries on keeps its original Since and its counts; only new
                // strips get a fresh one.
                if (isNew) ActiveStrips[kv.Key] = a = new Active { Strip = kv.Key, Since = now };
                a.Who.Clear();
                a.Who.AddRange(kv.Value);
                a.You = a.Who.Any(c => c.You);
                a.Reason = Describe(a.Who);
                a.Window = RunwayWindow.From(now, a.Who.Select(c => new WindowPart { Mode = c.Mode, Route = c.Route, Distance = c.Distance, Speed = c.Speed }).ToList());
                // FirstEta is recorded only once, the first time the window is an arrival, and
                // stays fixed after that.
                if (a.FirstEta < 0f && a.Window.Arrival) a.FirstEta = a.Window.Eta - now;
                string whom = a.You ? "you" : "another player";
                // Logs once, when the window first becomes hard, and lists any crossing runways
                // that are blocked with it.
                if (a.Window.Hard && !a.WasHard)
                {
                    a.WasHard = true;
                    string crossing = a.Strip.Crossing.Count > 0
                        ? "; also " + string.Join(", ", a.Strip.Crossing.Select(c => c.Name)) + ", which cross it" : "";
                    string eta = a.Window.Arrival && a.Window.Eta > now + 1f ? string.Format(", ETA {0:F0} s", a.Window.Eta - now) : "";
                    Plugin.Log.LogInfo("Runway reserved for " + whom + ": " + a.Strip.Name + " (" + a.Reason + eta + ")" + crossing + ".");
                }
                else if (isNew && !a.Window.Hard)
                {
                    Plugin.Log.LogInfo(string.Format("{0} arrival at {1}: ETA {2:F0} s ({3}). ",
                        a.You ? "Your" : "Another player's", a.Strip.Name, a.Window.Eta - now, a.Reason)
                        + "Traffic before then carries on; anything due in the last 150 s before it or until it has turned off is fitted in after.");
                }
            }

            // All four tables are rebuilt from scratch on every pass.
            Blocked.Clear();
            BlockedStrips.Clear();
            BlockedBy.Clear();
            WindowsOn.Clear();
            // Own-strip windows are added before crossing ones, so each end's list starts with the
            // reservation on its own strip, which WindowFor relies on.
            foreach (Active a in ActiveStrips.Values) AddWindow(a.Strip, a);
            foreach (Active a in ActiveStrips.Values)
                foreach (Strip c in a.Strip.Crossing) AddWindow(c, a);
            // Only hard windows block ends; soft windows just constrain timing through WindowsOn.
            foreach (Active a in ActiveStrips.Values)
                if (a.Window.Hard)
                {
                    AddBlocked(a.Strip, a);
                    foreach (Strip c in a.Strip.Crossing) AddBlocked(c, a);
                }
        }

        static void AddWindow(Strip s, Active a)
        {
            // A strip built without a reciprocal has no EndB, and the null is skipped.
            foreach (RunwayEnd r in new RunwayEnd[] { s.EndA as RunwayEnd, s.EndB as RunwayEnd })
            {
                if (r == null) continue;
                List<Active> l;
                if (!WindowsOn.TryGetValue(r, out l)) WindowsOn[r] = l = new List<Active>();
                if (!l.Contains(a)) l.Add(a);
            }
        }

        static void AddBlocked(Strip s, Active by)
        {
            if (!BlockedStrips.Contains(s)) BlockedStrips.Add(s);
            foreach (RunwayEnd r in new RunwayEnd[] { s.EndA as RunwayEnd, s.EndB as RunwayEnd })
            {
                if (r == null) continue;
                Blocked.Add(r);
                // The first reservation to block an end keeps it, unless a later one is on the
                // end's own strip.
                if (!BlockedBy.ContainsKey(r) || ReferenceEquals(by.Strip, s)) BlockedBy[r] = by;
            }
        }

        /// <summary>
        /// Builds the reservation reason shown in logs. The local player's claims come first and
        /// track claims come before routes. Identical phrases are kept once and joined with " / ".
        /// </summary>
        static string Describe(List<Contributor> who)
        {
            var parts = new List<string>();
            foreach (Contributor entry in who.OrderByDescending(c => c.You).ThenBy(c => c.Route))
            {
                string s;
                if (entry.Route) s = string.Format("Flight Map route, {0:F0} km out", entry.Distance / 1000f);
                else
                    switch (entry.Mode)
                    {
                        case KeepMode.Approach: s = string.Format("approach, {0:F0} km out", entry.Distance / 1000f); break;
                        case KeepMode.OnRunway: s = entry.Landed ? "landing" : "on the runway"; break;
                        default: s = entry.Landed ? "going around" : "climbing out"; break;
                    }
                if (!entry.You) s = "another player: " + s;
                if (!parts.Contains(s)) parts.Add(s);
            }
            // Example: "approach, 12 km out" and a route entry together become "approach, 12 km
            // out / Flight Map route", dropping the route's own distance.
            if (parts.Count > 1 && parts.Any(p => p.StartsWith("approach")) && parts.Any(p => p.StartsWith("Flight Map route")))
                parts = parts.Select(p => p.StartsWith("Flight Map route") ? "Flight Map route" : p).ToList();
            return string.Join(" / ", parts);
        }

        /// <summary>
        /// Removes the reservation and logs its outcome with the counts of aircraft noted against
        /// it. Callers iterating ActiveStrips pass a copy.
        /// </summary>
        static void Finish(Active a, string why)
        {
            ActiveStrips.Remove(a.Strip);
            string counts = string.Format("departures ahead: {0}, queued: {1}, arrivals sequenced after {2}: {3}, diverted: {4}",
                a.Ahead.Count, a.Held.Count, a.You ? "you" : "them", a.Sequenced.Count, a.Sent.Count);
            Plugin.Log.LogInfo(a.FirstEta >= 0f
                ? string.Format("{0} arrival at {1}: ETA {2:F0} s when first planned, {3} after {4:F0} s; {5}.",
                    a.You ? "Your" : "Another player's", a.Strip.Name, a.FirstEta, why, Time.time - a.Since, counts)
                : string.Format("Runway {0} released for {1} ({2}) after {3:F0} s; {4}.",
                    a.Strip.Name, a.You ? "you" : "another player", why, Time.time - a.Since, counts));
        }

        /// <summary>
        /// Returns the first reservation on the end, which is the one on its own strip when there
        /// is one.
        /// </summary>
        static Active WindowFor(RunwayEnd r)
        {
            List<Active> l;
            return r != null && WindowsOn.TryGetValue(r, out l) && l.Count > 0 ? l[0] : null;
        }

        public static void NoteHeld(RunwayEnd r, object who) { Active a = WindowFor(r); if (who != null && a != null) a.Held.Add(who); }
        /// <summary>
        /// A departure counts as ahead only while the arrival's ETA has not yet passed.
        /// </summary>
        public static void NoteAhead(RunwayEnd r, object who)
        {
            Active a = WindowFor(r);
            if (who != null && a != null && a.Window != null && a.Window.Arrival && Time.time < a.Window.Eta) a.Ahead.Add(who);
        }
        public static void NoteSequenced(RunwayEnd r, object who) { Active a = WindowFor(r); if (who != null && a != null) a.Sequenced.Add(who); }
        public static void NoteSent(RunwayEnd r, object who) { Active a = WindowFor(r); if (who != null && a != null) a.Sent.Add(who); }
        /// <summary>
        /// True for ends with any window, hard or planned.
        /// </summary>
        public static bool HasWindow(RunwayEnd r) { return r != null && WindowsOn.Count > 0 && WindowsOn.ContainsKey(r); }

        // ---------- runway windows: occupation ----------------------------------------------------------

        // Is `r` occupied by a protected runway during the given span? Each reservation is checked in turn.
        public static bool Conflicts(RunwayEnd r, float from, float to, float spacing)
        {
            List<Active> l;
            if (r == null || WindowsOn.Count == 0 || !WindowsOn.TryGetValue(r, out l)) return false;
            for (int i = 0; i < l.Count; i++) if (l[i].Window != null && l[i].Window.Overlaps(from, to, spacing)) return true;
            return false;
        }

        /// <summary>
        /// Asks whether the next 60 s are occupied, with no spacing.
        /// </summary>
        public static bool WindowNow(RunwayEnd r) { return Conflicts(r, Time.time, Time.time + 60f, 0f); }

        // Would an arrival touching down at this time fall inside a reservation on `r`?
        public static bool ArrivalConflicts(RunwayEnd r, float touchdown)
        {
            List<Active> l;
            if (r == null || WindowsOn.Count == 0 || !WindowsOn.TryGetValue(r, out l)) return false;
            for (int i = 0; i < l.Count; i++) if (l[i].Window != null && l[i].Window.ArrivalOverlaps(touchdown)) return true;
            return false;
        }

        /// <summary>
        /// Returns the latest SequenceAfter of all windows on the end, and never a time before now.
        /// </summary>
        public static float SequenceAfter(RunwayEnd r)
        {
            float t = Time.time;
            List<Active> l;
            if (r != null && WindowsOn.TryGetValue(r, out l))
                foreach (Active a in l) if (a.Window != null) t = Mathf.Max(t, a.Window.SequenceAfter);
            return t;
        }

        // A departure from a kept-clear runway may still go when the runway is held only for player approaches
        // from the same direction that are still far out, and no runway crossing it is held.
        public static bool DepartureMayGo(RunwayEnd origin)
        {
            if (!Blocks(origin) || !StripOf.TryGetValue(origin, out var strip)) return true;
            if (!ActiveStrips.TryGetValue(strip, out var a)) return false;
            if (strip.Crossing.Any(c => ActiveStrips.ContainsKey(c))) return false;   // a crossing runway is held as well
            // Tells which end of the strip the departure uses, so it can be compared with each
            // approach's end.
            bool fromB = ReferenceEquals(strip.EndB, origin);
            foreach (Contributor c in a.Who)
            {
                // Every claim must be an approach to the same end as the departure; any other
                // claim stops the departure.
                if (c.Mode != KeepMode.Approach || c.Distance < 0f && false || c.FromB != fromB) return false;   // already on, or arriving the other way
                if (c.Distance < DepartureMayGoDistance || c.Distance / Mathf.Max(c.Speed, 30f) < DepartureMayGoSeconds) return false;
            }
            return true;
        }

        // Must traffic on `r` leave it: is it kept clear for a player on the runway, climbing out, or close in?
        public static bool MustLeave(RunwayEnd r)
        {
            Active a;
            return Blocks(r) && BlockedBy.TryGetValue(r, out a)
                && a.Who.Any(c => c.Mode != KeepMode.Approach || c.Distance < GoAroundWithin);
        }

        /// <summary>
        /// Checks a box around each blocked strip: from 60 m before the start to 60 m past the end,
        /// less than 50 m across, and under 40 m high.
        /// </summary>
        public static bool OnKeptClearRunway(Vector3 p)
        {
            for (int i = 0; i < BlockedStrips.Count; i++)
            {
                ApproachGeometry.Local(BlockedStrips[i], p, out float along, out float across, out float height);
                if (along > -60f && along < BlockedStrips[i].Length + 60f && across < 50f && height < 40f) return true;
            }
            return false;
        }

        // Is the point within `radius` of a runway being kept clear?
        public static bool NearKeptClear(Vector3 p, float radius)
        {
            for (int i = 0; i < BlockedStrips.Count; i++)
                if (ApproachGeometry.Distance(BlockedStrips[i], p) < radius) return true;
            return false;
        }

        // A runway other than the one an arrival is routed to: not kept clear, usable by the aircraft, free when it
        // would get there and with no other player near. One at the same airport is preferred; others must be in range.
        public static RunwayEnd Alternative(RunwayEnd dest, AircraftProfile profile, Vector3 from, float speed)
        {
            IList<RunwayEnd> all = RunwayGuard.Runways;
            if (all == null || dest == null) return null;
            float limit = profile != null && profile.Type == TrafficType.GeneralAviation ? 25000f : SequenceWithin;
            float now = Time.time;
            RunwayEnd best = null;
            float bestKey = float.MaxValue;
            foreach (RunwayEnd r in all)
            {
                if (ReferenceEquals(r, dest) || ReferenceEquals(r, dest.Reciprocal)) continue;
                if (Blocks(r) || !r.UsableBy(profile)) continue;
                float dist = ApproachGeometry.Flat(r.Threshold - from);
                bool sameAirport = r.Airport == dest.Airport;
                if (!sameAirport && dist > limit) continue;
                // Example: 8 km away with no profile at 50 m/s gives (8000 + 12000) / 50 = 400 s.
                // The runway must be free from 375 s to 445 s from now, with 20 s spacing.
                float etaKnown = (dist + (profile != null ? profile.FinalLength : 12000f)) / Mathf.Max(speed, 40f);
                if (!r.IsFree(now + etaKnown - 25f, now + etaKnown + 45f, 20f)) continue;   // free when this aircraft is expected
                // Only checked in multiplayer, where another player could be near the runway.
                if (!Plugin.IsSinglePlayer && RunwayGuard.OtherPlayerNear(r, 1000f)) continue;
                float key = dist - (sameAirport ? 30000f : 0f);
                if (key < bestKey) { bestKey = key; best = r; }
            }
            return best;
        }

        /// <summary>
        /// Null when nothing is reserved. Otherwise each reservation gives one entry, the local
        /// player's first, with its ETA if still ahead, its state and its counts.
        /// </summary>
        public static string Status
        {
            get
            {
                if (ActiveStrips.Count == 0) return null;
                float now = Time.time;
                // Your own reservations first.
                return string.Join("; ", ActiveStrips.Values.OrderByDescending(a => a.You).Select(a =>
                {
                    RunwayWindow w = a.Window;
                    string eta = w != null && w.Arrival && w.Eta > now + 1f ? string.Format("ETA {0:F0} s, ", w.Eta - now) : "";
                    string state = w != null && w.Hard ? "kept clear" : "planned";
                    return a.Strip.Name + ": " + eta + (a.You ? "" : "another player, ") + a.Reason + " (" + state + "); " +
                        string.Format("{0} ahead, {1} queued, {2} sequenced after, {3} diverted",
                        a.Ahead.Count, a.Held.Count, a.Sequenced.Count, a.Sent.Count);
                }));
            }
        }

        // Is any runway reserved for the local player?
        public static bool ForYou { get { return ActiveStrips.Values.Any(a => a.You); } }
        // Is any runway being kept clear for the local player right now?
        public static bool KeptClearForYou { get { return ActiveStrips.Values.Any(a => a.You && a.Window != null && a.Window.Hard); } }
    }
}
