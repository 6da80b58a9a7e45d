// Stand-in for the game's craft data and its building (AircraftData, PartData's part graph, the craft's assembly, theme
// and centre of mass): a craft file's parts (<Part id partType position rotation scale materials enabled/>), their
// connections (<Connection partA partB/>) and themes (<Material color/>) are read; the game object is the craft
// root with one child a part, each a box of its scale.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Craft.Parts.Modifiers;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public partial class AircraftData
    {
        public AircraftData(XElement xml, CraftLoadContext context)
        {
            if (xml == null) throw new ArgumentNullException(nameof(xml));
            Name = (string)xml.Attribute("name") ?? "Craft";
            Assembly = new CraftAssembly();
            var byId = new Dictionary<int, PartData>();
            foreach (var p in xml.Descendants("Part"))
            {
                var part = new PartData((string)p.Attribute("partType") ?? "Part")
                {
                    Id = (int?)p.Attribute("id") ?? byId.Count,
                    PartType = new PartType((string)p.Attribute("partType") ?? "Part"),
                    Enabled = (bool?)p.Attribute("enabled") ?? true,
                    Position = Vec((string)p.Attribute("position"), Vector3.zero),
                    Rotation = Vec((string)p.Attribute("rotation"), Vector3.zero),
                    Scale = Vec((string)p.Attribute("scale"), Vector3.one),
                    MaterialIds = ((string)p.Attribute("materials") ?? "0").Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray(),
                };
                part.IsCockpit = part.PartType.Name.IndexOf("Cockpit", StringComparison.OrdinalIgnoreCase) >= 0;
                AddModifiers(part, p);
                byId[part.Id] = part;
                Assembly.Parts.Add(part);
            }
            foreach (var c in xml.Descendants("Connection"))
                if (byId.TryGetValue((int?)c.Attribute("partA") ?? -1, out var a) && byId.TryGetValue((int?)c.Attribute("partB") ?? -1, out var b))
                {
                    var connection = new PartConnection(a, b);
                    a.PartConnections.Add(connection);
                    b.PartConnections.Add(connection);
                }
            Theme = new CraftTheme(xml.Descendants("Material").Select(m => Colour((string)m.Attribute("color"))).ToList());
        }

        public string Name { get; }
        public CraftAssembly Assembly { get; }
        public CraftTheme Theme { get; }

        static Vector3 Vec(string text, Vector3 fallback)
        {
            if (string.IsNullOrEmpty(text)) return fallback;
            float[] v = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        // "#rrggbb" or "rrggbb"; anything else is white.
        static Color Colour(string hex)
        {
            hex = hex?.TrimStart('#');
            if (hex == null || hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb)) return Color.white;
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }

        // Builds the craft: the root with the craft script and one box child a part; onComplete is called once built.
        public static GameObject GenerateGameObjectMultipleFrames(AircraftData data, PartData.PartCreationInfo info, int partsPerFrame, Action onComplete)
        {
            var root = new GameObject(data.Name);
            if (info.CreateRigidBody) root.AddComponent<Rigidbody>().isKinematic = info.IsRigidBodyKinematic;
            var craft = root.AddComponent<AircraftScript>();
            craft.Data = data;
            Mesh box = Box();
            foreach (var part in data.Assembly.Parts)
            {
                var go = new GameObject(part.PartType.Name);
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = part.Position;
                go.transform.localRotation = Quaternion.Euler(part.Rotation);
                go.transform.localScale = part.Scale;
                var script = go.AddComponent<PartScript>();
                script.SetPart(part);
                go.AddComponent<MeshFilter>().sharedMesh = box;
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = data.Theme.GetMaterial(part.MaterialIds[0]).PrimaryColor };
                if (part.IsCockpit && craft.MainCockpit == null) craft.MainCockpit = script;
                Equip(go, part);
            }
            craft.IsInitialized = true;
            onComplete?.Invoke();
            return root;
        }

        static Mesh Box()
        {
            var mesh = new Mesh { name = "Part Box" };
            mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) != 0 ? 0.5f : -0.5f, (i & 2) != 0 ? 0.5f : -0.5f, (i & 4) != 0 ? 0.5f : -0.5f)).ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public class CraftAssembly
    {
        public List<PartData> Parts { get; } = new List<PartData>();
    }

    public class CraftTheme
    {
        private readonly List<Color> _colors;
        internal CraftTheme(List<Color> colors) { _colors = colors; }
        public CraftTheme Theme => this;
        public ThemeMaterial GetMaterial(int id) => new ThemeMaterial(id >= 0 && id < _colors.Count ? _colors[id] : Color.white);
    }

    public class ThemeMaterial
    {
        internal ThemeMaterial(Color primary) { PrimaryColor = primary; }
        public Color PrimaryColor { get; }
    }

    public class CenterOfMassInfo
    {
        internal CenterOfMassInfo(Vector3 centre) { CenterOfMass = centre; }
        public Vector3 CenterOfMass { get; }
    }

    public partial class AircraftScript
    {
        internal AircraftData Data { get; set; }

        public AircraftData Aircraft => Data;
        public CraftTheme Theme => Data?.Theme;
        public ReflectionProbe ReflectionProbe => GetComponentInChildren<ReflectionProbe>(true);

        // The mean of the parts' positions in the craft's frame, each part weighing the same.
        public CenterOfMassInfo CenterOfMass
        {
            get
            {
                var parts = GetComponentsInChildren<PartScript>(true);
                if (parts.Length == 0) return new CenterOfMassInfo(Vector3.zero);
                Vector3 sum = Vector3.zero;
                foreach (var p in parts) sum += transform.InverseTransformPoint(p.transform.position);
                return new CenterOfMassInfo(sum / parts.Length);
            }
        }
    }

    public partial class BodyScript
    {
        public AircraftScript Aircraft => GetComponentInParent<AircraftScript>();
    }
}

namespace Assets.Scripts.Craft.Parts
{
    public class PartType
    {
        internal PartType(string name) { Name = name; PartTypeId = name; }
        public string Name { get; }
        public string PartTypeId { get; }
    }

    public class PartConnection
    {
        internal PartConnection(PartData a, PartData b) { PartA = a; PartB = b; }
        public PartData PartA { get; }
        public PartData PartB { get; }
    }

    public partial class PartData
    {
        public PartType PartType { get; internal set; }
        public bool Enabled { get; internal set; } = true;
        public bool IsCockpit { get; internal set; }
        public List<PartConnection> PartConnections { get; } = new List<PartConnection>();
        public List<object> Modifiers { get; } = new List<object>();
        public int[] MaterialIds { get; internal set; } = { 0 };
        internal Vector3 Position { get; set; }
        internal Vector3 Rotation { get; set; }
        internal Vector3 Scale { get; set; } = Vector3.one;

        public class PartCreationInfo
        {
            public bool CreateHingeJoints;
            public bool IsRigidBodyKinematic;
            public bool CreateRigidBody;
            public bool EnableWingScript;
        }
    }

    public partial class PartScript
    {
        internal void SetPart(PartData part) { _part = part; }
    }
}
