// Stand-in for the game's start locations (StartLocationType, StartLocationData, MapStartingLocations): one map's
// locations of one type, read from the game's StartingLocations XML.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace Assets.Scripts.Flight.StartLocations
{
    public enum StartLocationType { Runway, Airport, Ground }

    // Velocity and onGround are how a craft starts there; nothing here reads them back.
    public class StartLocationData
    {
        public StartLocationData(string id, string displayName, string areaName, StartLocationType locationType,
            Vector3 position, Vector3 rotation, Vector3 velocity, bool onGround)
        {
            Id = id;
            DisplayName = displayName;
            AreaName = areaName;
            LocationType = locationType;
            Position = position;
            Rotation = rotation;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string AreaName { get; }
        public StartLocationType LocationType { get; }
        public Vector3 Position { get; }
        public Vector3 Rotation { get; }
        // A location placed where the player last was, not one of the map's own.
        public bool IsDynamicLocation { get; internal set; }
        public float InitialSpeed { get; set; }
        public float InitialThrottle { get; set; }
    }

    // <Map id="…"><Location id="…" name="…" area="…" position="x,y,z" rotation="x,y,z" [dynamic="true"]/>…</Map>
    public class MapStartingLocations
    {
        public MapStartingLocations(XElement map, StartLocationType type)
        {
            MapId = (string)map.Attribute("id");
            StartingLocations = map.Elements("Location").Select(l => new StartLocationData((string)l.Attribute("id"),
                (string)l.Attribute("name"), (string)l.Attribute("area"), type, Vector((string)l.Attribute("position")),
                Vector((string)l.Attribute("rotation")), Vector3.zero, true)
            { IsDynamicLocation = (bool?)l.Attribute("dynamic") ?? false }).ToList();
        }

        internal MapStartingLocations(string mapId)
        {
            MapId = mapId;
            StartingLocations = new List<StartLocationData>();
        }

        public string MapId { get; }
        public List<StartLocationData> StartingLocations { get; }

        static Vector3 Vector(string text)
        {
            float[] v = (text ?? "0,0,0").Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }
    }
}
