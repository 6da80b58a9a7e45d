// Stand-in for the game's craft data and its building (AircraftData, PartData's part graph, the craft's assembly, theme
// and centre of mass): a craft file's parts (<Part id partType position rotation scale materials enabled/>), their
// connections (<Connection partA partB/>) and themes (<Material color/>) are read; the game object is the craft
// root with one child a part, each a box of its scale whose faces are grids of about a metre, as a modelled part has
// vertices all over its hull.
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
        /// <summary>
        /// This stub does not read the context argument. Only parts, connections and material
        /// colours are taken from the XML.
        /// </summary>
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
            // This stub ignores partsPerFrame and the hinge-joint and wing flags of info. It
            // builds every part within this one call, and onComplete runs before it returns.
            var root = new GameObject(data.Name);
            if (info.CreateRigidBody) root.AddComponent<Rigidbody>().isKinematic = info.IsRigidBodyKinematic;
            var craft = root.AddComponent<AircraftScript>();
            craft.Data = data;
            var boxes = new Dictionary<Vector3, Mesh>();
            foreach (var part in data.Assembly.Parts)
            {
                var go = new GameObject(part.PartType.Name);
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = part.Position;
                go.transform.localRotation = Quaternion.Euler(part.Rotation);
                go.transform.localScale = part.Scale;
                var script = go.AddComponent<PartScript>();
                script.SetPart(part);
                if (!boxes.TryGetValue(part.Scale, out Mesh box)) boxes[part.Scale] = box = Box(part.Scale);
                go.AddComponent<MeshFilter>().sharedMesh = box;
                // In this stub only the part's first material id is used, and only as the colour
                // of a new Lit material made for each part.
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = data.Theme.GetMaterial(part.MaterialIds[0]).PrimaryColor };
                if (part.IsCockpit && craft.MainCockpit == null) craft.MainCockpit = script;
                Equip(go, part);
            }
            craft.IsInitialized = true;
            onComplete?.Invoke();
            return root;
        }

        // A unit box (the part's scale stretches it) with each face a grid of cells about a metre across at that scale.
        static Mesh Box(Vector3 scale)
        {
            int[] n = { Segments(scale.x), Segments(scale.y), Segments(scale.z) };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int axis = 0; axis < 3; axis++)
                foreach (float side in new[] { -0.5f, 0.5f })
                {
                    int u = (axis + 1) % 3, v = (axis + 2) % 3, first = vertices.Count;
                    for (int i = 0; i <= n[u]; i++)
                        for (int j = 0; j <= n[v]; j++)
                        {
                            var p = new float[3];
                            p[axis] = side;
                            p[u] = (float)i / n[u] - 0.5f;
                            p[v] = (float)j / n[v] - 0.5f;
                            vertices.Add(new Vector3(p[0], p[1], p[2]));
                        }
                    // Wound to face outward: u then v turns towards +axis.
                    for (int i = 0; i < n[u]; i++)
                        for (int j = 0; j < n[v]; j++)
                        {
                            int a = first + i * (n[v] + 1) + j, b = a + n[v] + 1;
                            triangles.AddRange(side > 0 ? new[] { a, b, a + 1, a + 1, b, b + 1 } : new[] { a, a + 1, b, a + 1, b + 1, b });
                        }
                }
            var mesh = new Mesh { name = "Part Box", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            return mesh;
        }

        static int Segments(float size) => Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(size)));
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
        /// <summary>
        /// This stub sets PartTypeId to the same string as Name, which is the partType attribute.
        /// </summary>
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
