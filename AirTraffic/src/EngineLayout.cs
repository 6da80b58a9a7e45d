using System;
using System.Collections.Generic;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Craft.Parts.Modifiers;
using UnityEngine;

namespace AirTraffic
{
    // Where does a craft's drive live?  Without looking at the craft, contrails would start at two guessed points
    // along the body and vortices would trail at ±11 m.  So we look at the engines.
    //
    // Two independent sources, tried engine-first:
    //   1. the game's own ICraftEngine parts — what actually makes the craft go forwards;
    //   2. any part whose type name or id contains "Inlet" and that faces along the body — the jet intakes.
    //
    // Either way we keep only the points that are clearly off the centreline of the craft's own bounding box,
    // dedupe them, sort by lateral offset and summarise: CENTRE is the middle of the drive, OFFSETS are the
    // innermost and outermost plumes to either side, SPAN is the widest,
    // and VORTEXHALF is how far apart to trail the wake — far enough to clear the airframe, but no narrower than
    // 0.785 of the half-span.
    internal sealed class EngineLayout
    {
        public Vector3 Centre;                 // world
        public float[] Offsets = new float[0]; // lateral, world units, signed (0 = centreline)
        public bool[] Secondary = new bool[0]; // an inner plume where one side has two
        public float VortexHalf = 11f;
        public float HalfSpan = 14f;
        public string Source = "guessed";

        public string Describe()
            => string.Format("{0} contrail lines from {1} at {2} m", Offsets.Length, Source,
                             string.Join("/", Array.ConvertAll(Offsets, o => o.ToString("+0.0;-0.0"))));

        public static void FindCandidates(GameObject root, Matrix4x4 toFrame, List<Vector3> engines, List<Vector3> intakes)
        {
            if (root == null)
                return;
            try
            {
                foreach (var engine in root.GetComponentsInChildren<ICraftEngine>(true))
                {
                    var component = engine as Component;
                    if (component == null)
                        continue;
                    var part = component.GetComponentInParent<PartScript>();
                    // Uses the owning part's transform when there is one, so the position is the
                    // part's rather than a child component's.
                    var t = part != null ? part.transform : component.transform;
                    engines.Add(toFrame.MultiplyPoint3x4(t.position));
                }
            }
            catch (Exception e) { Plugin.LogOnce("contrail-engines", "Couldn't look for engine parts: " + e.Message); }

            try
            {
                foreach (var part in root.GetComponentsInChildren<PartScript>(true))
                {
                    string tag = null;
                    // Only an exception leaves tag null, and that part is then skipped.
                    try { var pt = part.Part?.PartType; tag = pt?.Name + "|" + pt?.PartTypeId; } catch { }
                    if (tag == null || tag.IndexOf("Inlet", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    var facing = toFrame.MultiplyVector(part.transform.forward);
                    // A normalised z of at least 0.5 means the part faces within 60° of the
                    // fore/aft axis.
                    if (facing.sqrMagnitude < 1e-6f || Mathf.Abs(facing.normalized.z) < 0.5f)
                        continue;                       // not facing fore or aft; not our business
                    intakes.Add(toFrame.MultiplyPoint3x4(part.transform.position));
                }
            }
            catch (Exception e) { Plugin.LogOnce("contrail-intakes", "Couldn't look for intake parts: " + e.Message); }
        }

        public static EngineLayout Build(ShapeExtents shape, Vector3 centre, Vector3 origin, List<Vector3> engines, List<Vector3> intakes)
        {
            var layout = new EngineLayout();
            float cx = centre.x, half = 14f;
            bool hasExtents = shape != null && shape.Any;
            if (hasExtents)
            {
                cx = (shape.MinX.x + shape.MaxX.x) * 0.5f;
                // The floor of 2 stops the Pick thresholds collapsing on a very narrow craft.
                half = Mathf.Max(2f, (shape.MaxX.x - shape.MinX.x) * 0.5f);
            }
            var points = Pick(engines, cx, half);
            layout.Source = "engines";
            if (points == null)
            {
                points = Pick(intakes, cx, half);
                layout.Source = "intakes";
            }
            if (points == null)
            {
                float baseY = centre.y - 1f;
                if (hasExtents && shape.Spine(centre.z, cx, out _, out float yBottom))
                    baseY = Mathf.Lerp(yBottom, centre.y, 0.3f);
                // For example, with half = 14 the guessed plumes sit at ±4.62.
                float off = 0.33f * half;
                points = new List<Vector3>
                {
                    new Vector3(cx - off, baseY, centre.z),
                    new Vector3(cx + off, baseY, centre.z),
                };
                layout.Source = "guessed";
            }
            points.Sort((a, b) => a.x.CompareTo(b.x));

            Vector3 sum = Vector3.zero;
            foreach (var p in points) sum += p;
            var c = sum / points.Count;
            // The x comes from the bounding-box middle, not the engine average, so the offsets
            // stay measured from the box centreline.
            layout.Centre = new Vector3(cx, c.y, c.z) - origin;
            layout.Offsets = new float[points.Count];
            layout.Secondary = new bool[points.Count];
            int port = 0, star = 0;
            float widest = 0f;
            for (int i = 0; i < points.Count; i++)
            {
                float o = points[i].x - cx;
                layout.Offsets[i] = o;
                widest = Mathf.Max(widest, Mathf.Abs(o));
                // An offset of exactly zero counts as starboard.
                if (o < 0f) port++; else star++;
            }
            // The points are sorted by ascending x, so port points come first and index 1 is the
            // inner port plume. Pick keeps at most two per side, so 2 is the most either count can
            // reach.
            if (port == 2) layout.Secondary[1] = true;
            // Likewise, the second-to-last point is the inner starboard plume.
            if (star == 2) layout.Secondary[points.Count - 2] = true;
            layout.HalfSpan = half;
            // For example, with half = 14 the floor is 10.99, and an engine at 12 m raises it to
            // 12.
            layout.VortexHalf = Mathf.Max(0.785f * half, widest);
            return layout;
        }

        private static List<Vector3> Pick(List<Vector3> points, float cx, float half)
        {
            // Null lets Build fall through to the next source.
            if (points == null || points.Count < 2)
                return null;
            var clusters = new List<Vector3>();
            var counts = new List<int>();
            foreach (var p in points)
            {
                float dx = Mathf.Abs(p.x - cx);
                // Keeps points between 8% and 95% of the half-span from the centreline. For
                // example, with half = 14 that is 1.12 to 13.3 m either side.
                if (dx < 0.08f * half || dx > 0.95f * half)
                    continue;
                int found = -1;
                for (int i = 0; i < clusters.Count && found < 0; i++)
                {
                    // Clusters hold running sums, so dividing by the count gives the mean; a point
                    // within 2 units of an existing mean joins that cluster instead of starting a
                    // new one.
                    var d = clusters[i] / counts[i] - p;
                    if (d.magnitude < 2f)
                        found = i;
                }
                if (found < 0) { clusters.Add(p); counts.Add(1); }
                else { clusters[found] += p; counts[found]++; }
            }

            var left = new List<Vector3>();
            var right = new List<Vector3>();
            for (int i = 0; i < clusters.Count; i++)
            {
                var m = clusters[i] / counts[i];
                (m.x < cx ? left : right).Add(m);
            }
            if (left.Count == 0 || right.Count == 0)
                return null; // all on one side — not a wing layout

            var picked = new List<Vector3>();
            foreach (var side in new[] { left, right })
            {
                side.Sort((a, b) => Mathf.Abs(a.x - cx).CompareTo(Mathf.Abs(b.x - cx)));
                picked.Add(side[0]);                       // innermost
                if (side.Count > 1) picked.Add(side[side.Count - 1]); // outermost
            }
            return picked;
        }
    }
}
