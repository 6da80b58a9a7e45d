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
            Points = lines.Select(l => l.Decimated(10f)).ToArray();
            Lit = lines.Select(l => lit.Contains(l.Id)).ToArray();
            Towns = towns;
            TrafficScale = trafficScale;
            Origin = origin;
            Revision++;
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
