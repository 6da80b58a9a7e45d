using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Flight.StartLocations;
using UnityEngine;

namespace AirTraffic
{
    /// <summary>
    /// Every usable runway end on the map, from the game's start-location markers. A name
    /// only counts if it reads as a numbered runway end; helipads and oil rigs do not.
    /// Ends named in the Excluded Runways setting are left out of the usable list.
    /// </summary>
    internal static class RunwayDb
    {
        /// <summary>The widest sideways offset at which two ends still count as one centreline; a parallel
        /// runway sits further apart than this.</summary>
        public const float MaxPairAcross = 60f;

        private static List<StartLocationData> _locationsCache;
        private static string _locationsMap;
        private static int _locationsRegistered;
        public static List<StartLocationData> AllLocations(string mapId)
        {
            // The cache is reused only for the same map and the same registered count, so newly
            // registered locations force a re-read.
            int registered = RegisteredCount(mapId);
            if (_locationsCache != null && _locationsMap == mapId && _locationsRegistered == registered)
                return _locationsCache;
            _locationsCache = Valdaren.Shared.StartLocations.ForMap(mapId, Plugin.Log.LogWarning);
            _locationsMap = mapId;
            _locationsRegistered = registered;
            return _locationsCache;
        }

        /// <summary>Drops the cached location list, so the runways are read again next time (settings changed).</summary>
        public static void ClearLocationCache() => _locationsCache = null;

        public static bool IsRunway(StartLocationData l) => Valdaren.Shared.RunwayNames.IsRunway(l?.DisplayName);

        public static List<RunwayEnd> Load(string mapId, string excluded)
        {
            // Heading is brought into [0, 360): -90 gives 270 and 450 gives 90.
            var all = AllLocations(mapId).Where(l => !l.IsDynamicLocation && IsRunway(l))
                .Select(l => new RunwayEnd
                {
                    Label = l.DisplayName.Trim(),
                    Airport = Valdaren.Shared.RunwayNames.Airport(l.DisplayName),
                    Threshold = l.Position,
                    Heading = (l.Rotation.y % 360f + 360f) % 360f
                }).ToList();

            // The Excluded Runways entries, separated by '|'. A leading colon is ignored, and "ground:" entries
            // are not about runways. An entry matches wherever it appears in a label, so naming a runway the game
            // prefixes with its airport ("32" against "Maywar Airport 32") works.
            string[] exclude = (excluded ?? "").Split('|').Select(s => s.Trim().TrimStart(':').Trim())
                .Where(s => s.Length > 0 && !s.StartsWith("ground:", StringComparison.OrdinalIgnoreCase)).ToArray();
            var left = all.Where(e => exclude.Any(x => ExcludeMatches(e.Label, x))).ToList();
            // usable keeps the order of all.
            var usable = all.Where(e => !left.Contains(e)).ToList();

            // Reciprocal ends are paired over every runway end, so a left-out end still marks
            // its partner's far end.
            var pairRaw = Valdaren.Shared.RunwayNames.PairReciprocals(all, e => e.Airport, e => e.Threshold, e => e.Heading);
            for (int i = 0; i < all.Count; i++)
            {
                // Each pair is handled once, from its lower index. Any partner index below i,
                // including a negative one, is skipped.
                if (pairRaw[i].Item1 < i) continue;
                var a = all[i];
                var b = all[pairRaw[i].Item1];
                if (!SameCentreline(a, b))
                {
                    Plugin.Log.LogInfo($"Air traffic: {a.Label} and {b.Label} are two parallel runways, not one runway's two ends.");
                    // Not linked: each keeps its own length and slots.
                    continue;
                }
                a.Reciprocal = b;
                b.Reciprocal = a;
                // Both ends now hold one list instance, so a slot booked at either end blocks both
                // directions.
                b.Slots = a.Slots;
                a.Length = b.Length = pairRaw[i].Item2;
            }

            foreach (var e in all)
            {
                // Order matters: a paired end is marked known before ApplyKnown and
                // RunwaySurvey.Apply run. Both then leave it alone, so a paired length is never
                // replaced by a field entry or a measurement.
                if (e.Reciprocal != null) { e.LengthKnown = true; e.LengthSource = "both ends"; }
                ApplyKnown(e);
                RunwaySurvey.Apply(e);
            }

            // This runs after pairing, so reciprocals already share a list, and it runs over
            // excluded ends too.
            ShareParallelSlots(all);

            Plugin.Log.LogInfo($"Air traffic: {usable.Count} usable runway ends: {string.Join(", ", usable.Select(Describe))}");
            if (left.Count > 0)
                Plugin.Log.LogInfo("Air traffic: left out by Excluded Runways (never flown; a paired one still marks its runway's far end): " +
                                   string.Join(", ", left.Select(e => e.Reciprocal != null ? $"{e.Label} (far end of {e.Reciprocal.Label})" : e.Label)) + ".");
            // An entry is reported only if it matches no end at all, excluded or not.
            foreach (var x in exclude) if (!all.Any(e => ExcludeMatches(e.Label, x)))
                Plugin.Log.LogInfo($"Air traffic: the Excluded Runways entry '{x}' matches no runway end; it does nothing. (An entry ending in a runway number must name the whole number: \"Maywar Airport 03\" doesn't match 03L.)");
            return usable;
        }

        internal static bool SameCentreline(RunwayEnd a, RunwayEnd b) =>
            ApproachGeometry.SameCentreline(a.Threshold, a.Heading, b.Threshold);

        /// <summary>Gives parallel runways of one airport (lined up the same way or opposite, more than
        /// <see cref="MaxPairAcross"/> and at most 300 m apart) one shared slot list, so they are scheduled as one runway.</summary>
        private static void ShareParallelSlots(List<RunwayEnd> all)
        {
            for (int k = 0; k < all.Count; k++)
            {
                for (int j = k + 1; j < all.Count; j++)
                {
                    var e = all[k]; var o = all[j];
                    if (e.Airport != o.Airport || ReferenceEquals(e.Slots, o.Slots) || ReferenceEquals(e.Reciprocal, o)) continue;
                    float diff = Mathf.Abs(Mathf.DeltaAngle(e.Heading, o.Heading));
                    // Headings within 10 degrees, either the same way or opposite, pass. 90 and
                    // 275 give 175 and pass; 90 and 150 give 60 and are skipped.
                    if (diff > 10f && diff < 170f) continue;
                    Vector3 fwd = e.Forward, dA = o.Threshold - e.Threshold;
                    // This 2D cross product is the sideways distance of o's threshold from e's
                    // centreline when Forward has unit length.
                    float across = Mathf.Abs(dA.x * fwd.z - dA.z * fwd.x);
                    // Up to 60 m sideways is one centreline, already handled by pairing; beyond
                    // 300 m is a separate runway.
                    if (across <= MaxPairAcross || across > 300f) continue;

                    // The merge goes into e's list in place, so every end already holding that
                    // list sees it. Slots already in it are not added twice.
                    var shared = e.Slots;
                    RunwayEnd[] ends = { o, o.Reciprocal };
                    foreach (var end in ends)
                    {
                        if (end == null) continue;
                        shared.AddRange(end.Slots.Where(s => !shared.Contains(s)));
                    }
                    o.Slots = shared;
                    
                    if (o.Reciprocal != null)
                        o.Reciprocal.Slots = shared;
                }
            }
        }

        /// <summary>Does an Excluded Runways entry name this end? The entry may appear anywhere in the label.
        /// An entry ending in a digit names a whole runway number, so it must not be followed directly by
        /// another letter or digit ("Maywar Airport 03" matches 03, not 03L).</summary>
        internal static bool ExcludeMatches(string label, string entry)
        {
            if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(entry)) return false;
            bool wholeNumber = char.IsDigit(entry[entry.Length-1]);
            // The search restarts one character after each hit, so a later occurrence can still
            // match when an earlier one is followed by a letter or digit.
            for (int at = label.IndexOf(entry, StringComparison.OrdinalIgnoreCase); at >= 0; at = label.IndexOf(entry, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                int end = at + entry.Length;
                // For an entry ending in a digit, "03" inside "... 03L" is rejected because 'L'
                // follows. "3" inside "... 32" is rejected because '2' follows.
                if (!wholeNumber || end >= label.Length || !char.IsLetterOrDigit(label[end])) return true;
            }
            return false;
        }

        /// <summary>The usable runway a world position is standing on, or none.</summary>
        public static RunwayEnd At(IList<RunwayEnd> runways, Vector3 p, float halfWidth = 45f)
        {
            if (runways == null) return null;
            foreach (var e in runways)
            {
                Vector3 fwd = e.Forward, d = p - e.Threshold;
                float along = d.x * fwd.x + d.z * fwd.z;
                float across = Mathf.Abs(d.x * fwd.z - d.z * fwd.x);
                // When the far end is unknown, at least 1500 m is assumed. Length 800 then accepts
                // along from -60 to 1560 m.
                float far = e.FarEndKnown ? e.Length : Mathf.Max(e.Length, 1500f);
                if (along > -MaxPairAcross && along < far + MaxPairAcross && across < halfWidth) return e;
            }
            return null;
        }

        public static int RegisteredCount(string mapId) => Valdaren.Shared.StartLocations.RegisteredCount(mapId);

        /// <summary>
        /// "?" marks a guessed length. "grass" shows whenever Paved is false, "paved" only for
        /// unpaired paved ends.
        /// </summary>
        public static string Describe(RunwayEnd e) =>
            $"{e.Label}({e.Length:F0}m{(e.LengthKnown ? "" : "?")}{(e.Paved == false ? " grass" : e.Paved == true && e.Reciprocal == null ? " paved" : "")})";

        // Lengths and surfaces known for particular fields; they apply to ends without a reciprocal.
        private static readonly (string label, float length, bool paved, bool wholeRunway)[] Known =
        {
            ("Daland Airfield", 505f, true, false),
            ("Migicovsky", 440f, false, false),
            ("Cochran Airport 04L", 2982f, true, true),
            ("Cochran Airport 22L", 2744f, true, true),
            ("Cochran Airport 18", 2376f, true, true),
        };

        private static void ApplyKnown(RunwayEnd end)
        {
            if (end.Reciprocal != null) return;
            foreach (var (label, length, paved, wholeRunway) in Known)
            {
                // Known labels match like exclusion entries: anywhere in the label, whole runway
                // number only.
                if (!ExcludeMatches(end.Label, label)) continue;
                end.Length = length; end.Paved = paved; end.LengthKnown = true; end.WholeRunwayKnown = wholeRunway; end.LengthSource = "known field"; return;
            }
        }
    }

    /// <summary>
    /// Measuring a runway from its start location: for an end with no reciprocal and no known length, the ground is
    /// probed from the threshold along the runway heading, a few probes per frame, until the surface changes or the
    /// height jumps. Two readings of the same surface that agree within 60 m (or a tenth of the length) and are at
    /// least 14 s apart make the length believed; it is then applied to the end.
    /// </summary>
    internal static class RunwaySurvey
    {
        private static RunwayEnd _end;
        // Progress of the current walk: distance along the runway, the last good height and where it was read.
        private static float _along, _lastY, _lastGood;
        private static float _baseY;
        private static int _misses;
        private static int _samples;
        private static bool _paved;
        private static bool _started;
        // Distance between probes along the runway heading.
        private const float Step = 10f;
        // Longest walk before the reading is cut off.
        private const float MaxLength = 4000f;
        private const float Range = 2500f;
        private const int PerFrame = 8;
        private const int PerSlowFrame = 3;
        private static float _nextSearch;

        /// <summary>
        /// Results and retry times are keyed by label and kept across reloads, so a fresh RunwayEnd
        /// with the same label picks up an earlier measurement.
        /// </summary>
        private static readonly Dictionary<string, Result> Results = new Dictionary<string, Result>();
        private static readonly Dictionary<string, float> NextTry = new Dictionary<string, float>();
        private static readonly RaycastHit[] Hits = new RaycastHit[64];

        public static void Apply(RunwayEnd end)
        {
            // A single reading is never applied; two agreeing ones are needed.
            if (end == null || end.LengthKnown || !Results.TryGetValue(end.Label, out var r) || r.Agree < 2) return;

            end.Length = r.Length;
            end.Paved = r.Paved;
            end.LengthKnown = true;
            end.LengthSource = "measured";
        }

        public static void Tick(List<RunwayEnd> runways, Vector3 eye)
        {
            try
            {
                var world = Assets.Scripts.GameWorld.Instance;
                // A reload makes new end objects, so a walk on an end no longer in the list is
                // dropped.
                if (runways == null || world is null || _end != null && !runways.Contains(_end))
                {
                    _end = null;

                    if (runways == null || world is null) return;
                }

                if (_end == null)
                {
                    // Candidates are looked for at most once a second.
                    if (Time.time < _nextSearch) return;
                    _nextSearch = Time.time + 1f;
                    for (int i = 0; i < runways.Count && _end == null; i++)
                    {
                        var cnd = runways[i];
                        // Only ends without a known length or a reciprocal, within range of the viewer; each waits 20 s after it is first seen.
                        if (cnd.LengthKnown || cnd.Reciprocal != null || Flat(cnd.Threshold - eye) >= Range) continue;
                        // An end's first sighting only starts a 20 s wait.
                        if (!NextTry.TryGetValue(cnd.Label, out float due)) NextTry[cnd.Label] = due = Time.time + 20f;
                        if (Time.time < due) continue;
                        _end = cnd;
                    }
                    if (_end == null) return;

                    // The retry time moves 15 s on at each start. With the 14 s rule in Finish,
                    // this keeps two readings of one end apart.
                    NextTry[_end.Label] = Time.time + 15f; _along = 0f; _misses = 0; _samples = 0; _started = false;
                }

                // Fewer probes on a slow frame.
                int budget = Time.unscaledDeltaTime > 0.025f ? PerSlowFrame : PerFrame;
                // Sample can finish or abandon the walk, which ends this loop early.
                for (int step = 0; step < budget && _end != null; step++) Sample(world.FloatingOriginOffset);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("runway-survey", "Runway measuring failed: " + ex.Message);
                // A failure abandons only the current walk; the message is logged once.
                _end = null;
            }
        }

        /// <summary>One ground probe along the runway heading. The walk goes on while the surface stays the same
        /// (paved or terrain) and each reading stays close to the last one in height.</summary>
        private static void Sample(Vector3 origin)
        {
            var along = _end.Threshold + _end.Forward * _along;
            // Probes start at the last good height, or the threshold's before the first reading.
            float probe = _started ? _lastY : _end.Threshold.y;
            // Raycasts run in the scene frame, so the floating-origin offset is subtracted here
            // and its y added back to the hit.
            bool found = Surface(new Vector3(along.x, probe, along.z) - origin, out float hit, out bool terrain);
            hit += origin.y;
            _samples++;

            if (!_started)
            {
                // No ground at the threshold abandons the walk with no result. The 15 s retry set
                // at the start still applies.
                if (!found) { _end = null; return; }
                if (terrain)
                {
                    // A start location on open ground with pavement at the same height beside it sits next
                    // to the runway rather than on it; it is not measured, and tried again later.
                    var side = new Vector3(_end.Forward.z, 0f, -_end.Forward.x);
                    // Probes 15 m and 30 m to each side. Pavement within 3 m of the threshold's
                    // height means the marker is beside the runway.
                    foreach (float o in new float[] { -30f, -15f, 15f, 30f })
                    {
                        var w = along + side * o;
                        bool q = Surface(new Vector3(w.x, hit, w.z) - origin, out float qy, out bool qTerrain);
                        if (q && !qTerrain && Mathf.Abs(qy + origin.y - hit) < 3f)
                        {
                            Plugin.InfoOnce("survey-beside " + _end.Label, $"Runway {_end.Label}: its start location is on the grass beside pavement; not measured.");
                            NextTry[_end.Label] = Time.time + 120f; _end = null; return;
                        }
                    }
                }
                // _lastGood starts at 0, so a walk with no further good reading finishes at 5 m
                // and is dropped as under 150 m.
                _started = true; _paved = !terrain; _baseY = _lastY = hit; _lastGood = 0f; // The first reading's height; a reading far off it ends the walk.
            }
            else
            {
                // A good reading: same surface, within 2 m (paved) or 1.2 m (terrain) of the last one and within 60 m
                // of the first. Four misses in a row end the walk 5 m past the last good reading.
                bool safely = found && terrain == !_paved && (_paved ? Mathf.Abs(hit - _lastY) < 2f : Mathf.Abs(hit - _lastY) < 1.2f);
                if (safely && Mathf.Abs(hit - _baseY) < 60f) { _lastGood = _along; _lastY = hit; _misses = 0; }
                else if (++_misses >= 4) { Finish(_lastGood + 5f); return; }
            }

            // At 10 m steps, the 4000 m cap is about 400 probes, roughly 50 frames at 8 per frame.
            _along += Step;
            if (_along > MaxLength) Finish(_lastGood + 5f);
        }

        private static void Finish(float length)
        {
            var end = _end; _end = null;
            // A result under 150 m is not stored and leaves any earlier reading untouched.
            if (length < 150f) { Plugin.InfoOnce("survey-short " + end.Label, $"Runway {end.Label}: couldn't measure it ({(_paved ? "paved" : "grass")} for only {length:F0} m from the start location)."); return; }

            if (!Results.TryGetValue(end.Label, out var result)) Results[end.Label] = result = new Result();
            // A second reading agrees only if the surface matches, the lengths differ by less than
            // max(60 m, a tenth of the new length) and at least 14 s have passed. 1000 m then 1080
            // m agree (tolerance 108 m); 500 m then 580 m do not (tolerance 60 m), so 580 m starts
            // a new count.
            if (result.Agree > 0 && result.Paved == _paved && Mathf.Abs(result.Length - length) < Mathf.Max(60f, 0.1f * length) && Time.time - result.At >= 14f)
            {
                result.Agree++;
                // The shorter of two agreeing readings is kept.
                result.Length = Mathf.Min(result.Length, length);
            }
            else
            {
                // A disagreeing reading replaces the stored one, and the count restarts at 1.
                result.Agree = 1; result.Length = length; result.Paved = _paved;
            }
            result.At = Time.time;
            if (result.Agree == 2)
            {
                float before = end.Length;
                Apply(end);
                Plugin.Log.LogInfo($"Runway {end.Label} measured: {result.Length:F0} m {(result.Paved ? "paved" : "grass")} from the start location " +
                    $"(was a {before:F0} m guess). {(end.UsableBy(AircraftProfile.Bizjet()) ? "Fine" : "Too short")} for business jets and turboprops.");
            }
        }

        /// <summary>The nearest static, non-traffic surface below a point (from 60 m above it, 150 m down),
        /// and whether it is terrain rather than a built surface.</summary>
        private static bool Surface(Vector3 frame, out float y, out bool terrain)
        {
            y = 0f;
            terrain = false;
            float nearest = float.MaxValue;
            bool found = false;
            // The cast spans 60 m above to 90 m below the point, on all layers, ignoring triggers.
            // Hits beyond the 64-entry buffer are not seen.
            int count = Physics.RaycastNonAlloc(frame + Vector3.up * 60f, Vector3.down, Hits, 150f, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var h = Hits[i];
                // Colliders on rigidbodies and traffic are skipped. The smallest distance, the
                // highest surface, wins.
                if (h.collider == null || h.collider.attachedRigidbody != null || PathFlyer.IsTraffic(h.collider) || h.distance >= nearest) continue;
                nearest = h.distance;
                y = h.point.y;
                terrain = h.collider.GetType().Name == "TerrainCollider";
                found = true;
            }
            return found;
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        private sealed class Result
        {
            public float Length;
            public bool Paved;
            public int Agree;
            public float At;
        }
    }

    /// <summary>
    /// Checks, one runway end every half second and each at most once a minute, whether high ground rises
    /// above the approach path or the climb-out, for large and for small aircraft.
    /// </summary>
    internal static class RunwayTerrain
    {
        private static int _next;
        private static float _nextAt;
        private const float SampleStep = 500f;

        public static void Tick(List<RunwayEnd> runways)
        {
            if (runways == null || runways.Count == 0 || Time.time < _nextAt) return;
            _nextAt = Time.time + 0.5f;
            // The scan is round-robin, starting after the end checked last. It skips ends checked
            // within 60 s, and a negative time counts as never checked.
            for (int i = 0; i < runways.Count; i++)
            {
                _next = (_next + 1) % runways.Count;
                var end = runways[_next];
                if (end.TerrainCheckedAt >= 0f && Time.time - end.TerrainCheckedAt < 60f) continue;
                end.TerrainCheckedAt = Time.time;
                try
                {
                    // Large aircraft: a 5 km final at 3 degrees, lift-off at min(length, 1500 m),
                    // then 4 km of climb at 4 %.
                    bool large = Blocks(end, runways, 5000f, 3f, Mathf.Min(end.Length, 1500f), 4000f, 0.04f);
                    // The small-aircraft test runs only when the large one is blocked, so small is
                    // never true without large.
                    bool small = large && Blocks(end, runways, 1800f, 3.5f, 400f, 2000f, 0.05f);
                    // Logged only when either flag changes.
                    if (small != end.TerrainBlocksSmall || large != end.TerrainBlocksLarge)
                        Plugin.Log.LogInfo($"Runway {end.Label}: " + (small || large
                            ? "high ground on the approach or climb-out; not used by " + (small && large ? "any traffic" : large ? "airliners, business jets or turboprops" : "light aircraft") + "."
                            : "approach and climb-out are clear again."));
                    end.TerrainBlocksSmall = small;
                    end.TerrainBlocksLarge = large;
                }
                catch (Exception ex)
                {
                    Plugin.LogOnce("runway-terrain", "Couldn't check the terrain around runways: " + ex.Message);
                }
                // At most one end is checked per call.
                return;
            }
        }

        /// <summary>Does the ground rise above the glide path on final, or above the climb gradient after lift-off?</summary>
        private static bool Blocks(RunwayEnd end, IList<RunwayEnd> runways, float final, float glide, float liftOff, float climbOut, float gradient)
        {
            // tan 3 degrees is about 0.052, so the glide path is about 52 m above the threshold
            // per km out, about 262 m at 5 km.
            float slope = Mathf.Tan(glide * Mathf.Deg2Rad);
            for (float d = SampleStep; d <= final; d += SampleStep)
            {
                float? ground = Ground(end.Threshold - end.Forward * d, runways);
                if (ground.HasValue && ground.Value > end.Threshold.y + d * slope) return true;
            }
            for (float d = 300f; d <= climbOut; d += SampleStep)
            {
                float? ground = Ground(end.Threshold + end.Forward * (liftOff + d), runways);
                // The climb line starts 30 m above the threshold. For large aircraft at d = 3800 m
                // it is 30 + 152 = 182 m.
                if (ground.HasValue && ground.Value > end.Threshold.y + 30f + d * gradient) return true;
            }
            return false;
        }

        private static float? Ground(Vector3 p, IList<RunwayEnd> runways)
        {
            float? hit = Plugin.GroundHeight(new Vector3(p.x, 6000f, p.z), null, 0f, 8000f);
            if (hit.HasValue) return hit;
            float? map = TerrainMap.MapOnly(new Vector2(p.x, p.z), runways);
            // With no ray hit, the map height is taken 40 m lower, so it blocks only by that
            // margin.
            return map.HasValue ? map.Value - 40f : (float?)null;
        }
    }

    /// <summary>
    /// A helicopter landing site: one of the game's helipad start locations, a scanned apron spot
    /// or a named scene object. Slots are reserved time intervals.
    /// </summary>
    internal class Helipad
    {
        public string Label;
        public Vector3 Position;
        public float Heading;
        public bool Apron;

        /// <summary>
        /// x is the start time and y the end time of a reservation.
        /// </summary>
        private readonly List<Vector2> Slots = new List<Vector2>();

        public bool IsFree(float from, float to, float spacing = 20f)
        {
            // Slots that ended over 5 s ago are dropped.
            Slots.RemoveAll(s => s.y < Time.time - 5f);        // past slots neither collide nor stay on the list
            // Intervals clash when closer than spacing. With a slot 100 to 130, a request 140 to
            // 160 clashes (140 < 150); one from 151 does not.
            return !Slots.Any(s => from < s.y + spacing && to > s.x - spacing);
        }

        /// <summary>
        /// Reserve does not check IsFree; callers must.
        /// </summary>
        public void Reserve(float from, float to) => Slots.Add(new Vector2(from, to));
    }

    internal static class Helipads
    {
        private static readonly System.Text.RegularExpressions.Regex PadName = new("heli ?pad|heliport|helisar|heli ?base|oil rig|oil platform", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Helipads that exist as scene objects but as no marker, found by name.
        private static readonly string[] SceneProbes = { "Bannock Base HeliSAR" };
        public static List<Helipad> Load(List<StartLocationData> all)
        {
            var pads = new List<Helipad>();
            foreach (var l in all.Where(l => !l.IsDynamicLocation && !string.IsNullOrWhiteSpace(l.DisplayName) && PadName.IsMatch(l.DisplayName)))
            {
                pads.Add(new Helipad { Label = l.DisplayName.Trim(), Position = l.Position, Heading = Mathf.Repeat(l.Rotation.y, 360f) });
            }
            Plugin.Log.LogInfo($"Helicopter landing sites: {pads.Count} helipads ({string.Join(", ", pads.Select(p => p.Label))}); " +
                               "apron spots are added as airports are probed. No runway spots.");
            return pads;
        }

        /// <summary>
        /// Adds the scanned apron spots as landing sites, unless a site with the same name or within 60 m is already there.
        /// </summary>
        public static void AddApronSpots(List<Helipad> pads)
        {
            if (pads == null) return;
            foreach (var spot in ParkedAircraft.TakeHeliSpots())
            {
                // A spot is skipped on a matching label or when it is within 60 m horizontally of
                // an existing site.
                if (pads.Any(p => p.Label == spot.Label || Flat(p.Position - spot.Position) < 60f)) continue;
                pads.Add(spot);
                Plugin.Verbose($"Helicopter landing site: {spot.Label} at ({spot.Position.x:F0}, {spot.Position.y:F1}, {spot.Position.z:F0}).");
            }
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// The named helipad scene objects the game never marked, looked up by name in the scene
        /// and added with their world position, unless a site of that name is already there.
        /// </summary>
        public static void FindScenePads(List<Helipad> pads)
        {
            var world = Assets.Scripts.GameWorld.Instance;
            if (world is null || pads == null) return;
            foreach (string name in SceneProbes)
            {
                if (pads.Any(p => p.Label == name)) continue;
                var go = GameObject.Find(name);
                if (go == null) continue;
                // The floating-origin offset is added, the reverse of the survey's subtraction
                // before raycasting.
                pads.Add(new Helipad { Label = name, Position = go.transform.position + world.FloatingOriginOffset, Heading = go.transform.eulerAngles.y });
                Plugin.Verbose($"Helipad found in the scene: {name} at {go.transform.position + world.FloatingOriginOffset}.");
            }
        }

        /// <summary>Every named fixed marker that is neither a runway end nor a helipad, as a point of interest.</summary>
        public static List<(string name, Vector3 pos)> PointsOfInterest(List<StartLocationData> all) =>
            all.Where(l => !l.IsDynamicLocation && !string.IsNullOrWhiteSpace(l.DisplayName) &&
                           !RunwayDb.IsRunway(l) && !PadName.IsMatch(l.DisplayName))
               .Select(l => (l.DisplayName.Trim(), l.Position)).ToList();
    }
}
