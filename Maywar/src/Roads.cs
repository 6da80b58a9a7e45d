using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Maywar
{
    /// <summary>
    /// Maywar's roads for other mods, through the AppDomain registry "Valdaren.RoadNetworks" (a list of provider types
    /// whose public static members hold the roads, in contract 1). Points and towns are in Origin's local space.
    /// </summary>
    internal static class Roads
    {
        private const string RegistryKey = "Valdaren.RoadNetworks";
        private const float JunctionReach = 2f;

        public static int Contract => 1;
        public static Transform Origin { get; private set; }
        public static int Revision { get; private set; }
        public static string[] Ids { get; private set; }
        public static string[] Types { get; private set; }
        public static float[] Widths { get; private set; }
        public static int[] Lanes { get; private set; }
        public static float[] SpeedsMph { get; private set; }
        public static Vector3[][] Points { get; private set; }
        public static bool[] Lit { get; private set; }
        public static Vector4[] Towns { get; private set; }
        public static float TrafficScale { get; private set; } = 1f;

        public static void Register()
        {
            lock (typeof(AppDomain))
            {
                var registry = AppDomain.CurrentDomain.GetData(RegistryKey) as List<Type>;
                if (registry == null) AppDomain.CurrentDomain.SetData(RegistryKey, registry = new List<Type>());
                if (!registry.Contains(typeof(Roads))) registry.Add(typeof(Roads));
            }
        }

        public static void Publish(Transform origin, List<RoadLine> lines, Vector4[] towns, HashSet<string> lit, float trafficScale)
        {
            Ids = lines.Select(l => l.Id).ToArray();
            Types = lines.Select(l => l.Spec.Name).ToArray();
            Widths = lines.Select(l => l.Spec.Width).ToArray();
            Lanes = lines.Select(l => 2).ToArray();
            SpeedsMph = lines.Select(l => l.Spec.SpeedMph).ToArray();
            Points = lines.Select(l => PointsOf(l, lines)).ToArray();
            Lit = lines.Select(l => lit.Contains(l.Id)).ToArray();
            Towns = towns;
            TrafficScale = trafficScale;
            Origin = origin;
            Revision++;
        }

        /// <summary>
        /// The line thinned to about one point per 10 m, with the points where other lines' ends meet it part way
        /// (junctions) put in, so a consumer finds the branch's end on its trunk.
        /// </summary>
        private static Vector3[] PointsOf(RoadLine line, List<RoadLine> lines)
        {
            var points = new List<Vector3>(line.Decimated(10f));
            foreach (RoadLine other in lines)
            {
                if (other == line || other.P == null || other.P.Length == 0) continue;
                foreach (Vector3 end in new[] { other.P[0], other.P[other.P.Length - 1] })
                {
                    var e = new Vector2(end.x, end.z);
                    int best = -1;
                    float bestSq = JunctionReach * JunctionReach;
                    for (int i = 0; i + 1 < points.Count; i++)
                    {
                        float d = Geometry.DistanceSq(e, new Vector2(points[i].x, points[i].z), new Vector2(points[i + 1].x, points[i + 1].z), out float t);
                        if (d < bestSq && t > 0f && t < 1f) { bestSq = d; best = i; }
                    }
                    if (best >= 0) points.Insert(best + 1, end);
                }
            }
            return points.ToArray();
        }

        /// <summary>Withdraws the roads: no origin, no lines.</summary>
        public static void Clear()
        {
            if (Origin == null && Points == null) return;
            Origin = null;
            Ids = Types = null;
            Widths = SpeedsMph = null;
            Lanes = null;
            Points = null;
            Lit = null;
            Towns = null;
            Revision++;
        }
    }
}
