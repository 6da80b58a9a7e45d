using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Valdaren.Shared;
using UnityEngine;

namespace SeaTraffic
{
    // What a fleet is: cargo ships sail port to port and anchor, the others patrol a loop.
    internal enum FleetKind { Cargo, CarrierGroup, AttackSquadron }

    // Something that steers a ship the fleets don't drive (small boats, ferries).
    internal interface IShipPilot
    {
        void Steer(Ship ship, float dt);
    }

    internal enum LightKind
    {
        Masthead, SidePort, SideStarboard, Stern, Anchor, AllRound, Deck, Accommodation, Obstruction, DeckEdge, Flood,
        DockLamp, CraneRed, PierRed, PierGreen, Lighthouse,
    }

    // One navigation or deck light, in the hull's local frame.
    internal sealed class LightPoint
    {
        public Vector3 Local;
        public LightKind Kind;
    }

    // Deck heights read off a ship's own colliders (Ship.ProbeDecks); Ok is false when too few rays hit.
    internal struct DeckProbe
    {
        public bool Ok, HouseFound;
        public float DeckY, TopY, HouseTop;
        public Vector2 HouseMin, HouseMax;
        public float[] EdgeZ, EdgeLeft, EdgeRight;
    }

    // A fixed light in a harbour, in world coordinates; Phase and Period time the flashing ones.
    internal sealed class HarbourLight
    {
        public Vector3 Position;
        public LightKind Kind;
        public float Phase, Period;
    }

    // Land the sea lanes keep off: a square of side 2 × HalfExtent, or a disc when Round.
    internal sealed class Obstacle
    {
        public string Name;
        public Vector2 Centre;
        public float HalfExtent;
        public bool Round;
    }

    // What a harbour raster cell holds.
    internal enum CellClass : byte { Unknown, Water, Land, Quay, Structure }

    // Failures from one feature are logged once in full, then counted; the game carries on.
    internal static class Errors
    {
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

        public static void Report(string key, string message, Exception e, LogLevel level = LogLevel.Error)
        {
            Counts.TryGetValue(key, out int n);
            Counts[key] = ++n;
            if (n == 1) Plugin.Log.Log(level, message + ": " + e);
            else if ((n & (n - 1)) == 0) Plugin.Log.Log(level, $"{message} ({n} times so far): {e.Message}");
        }
    }

    // A private field of a game type read by name; a missing or mistyped field is reported once for the feature and
    // then reads as the fallback.
    internal sealed class SafeField<TOwner, TValue>
    {
        private readonly FieldInfo _field;
        private readonly string _name, _feature;

        public SafeField(string fieldName, string feature)
        {
            _name = fieldName;
            _feature = feature;
            _field = typeof(TOwner).GetField(fieldName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (_field == null || !typeof(TValue).IsAssignableFrom(_field.FieldType)) Missing();
        }

        private void Missing() => Plugin.LogOnce("field:" + typeof(TOwner).Name + "." + _name,
            $"{typeof(TOwner).Name}.{_name} isn't in this version of SP2; {_feature} is off.");

        public bool TryGet(TOwner owner, out TValue value)
        {
            value = default;
            if (_field == null || !typeof(TValue).IsAssignableFrom(_field.FieldType) || owner == null) return false;
            if (!(_field.GetValue(owner) is TValue v)) return false;
            value = v;
            return true;
        }

        public TValue Get(TOwner owner) => Get(owner, default);

        public TValue Get(TOwner owner, TValue fallback) => TryGet(owner, out TValue v) ? v : fallback;
    }

    // The loaded terrain tiles.
    internal static class Terrains
    {
        public static List<Terrain> All()
        {
            var list = new List<Terrain>();
            foreach (var t in Terrain.activeTerrains)
                if (t != null && t.terrainData != null) list.Add(t);
            return list;
        }
    }
}
