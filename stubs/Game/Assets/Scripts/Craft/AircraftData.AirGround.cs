// Stand-in for the game's craft building (continued): a part's modifiers come with its part type. Landing gear parts
// carry landing-gear data; light parts a light; label parts their text (the part's
// text attribute) drawn by TextMeshPro, one quad a character laid out along the label's front.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Craft.Parts.Modifiers;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public partial class AircraftData
    {
        static readonly Regex RichTextTag = new Regex("<[^>]*>");

        static bool Is(PartData part, string kind) => part.PartType.Name.IndexOf(kind, StringComparison.OrdinalIgnoreCase) >= 0;

        static void AddModifiers(PartData part, XElement xml)
        {
            if (Is(part, "LandingGear")) part.Modifiers.Add(new LandingGearData());
            if (Is(part, "Label")) part.Text = (string)xml.Attribute("text") ?? "";
        }

        static void Equip(GameObject go, PartData part)
        {
            if (Is(part, "Light")) go.AddComponent<LightScript>();
            if (!Is(part, "Label")) return;
            go.AddComponent<TMPro.TMP_Text>().text = part.Text;
            string shown = RichTextTag.Replace(part.Text, "");
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < shown.Length; i++)
            {
                if (char.IsWhiteSpace(shown[i])) continue;
                float x0 = -0.5f + (float)i / shown.Length, x1 = -0.5f + (i + 0.8f) / shown.Length;
                int first = verts.Count;
                verts.AddRange(new[] { new Vector3(x0, -0.4f, -0.5f), new Vector3(x1, -0.4f, -0.5f), new Vector3(x1, 0.4f, -0.5f), new Vector3(x0, 0.4f, -0.5f) });
                tris.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            var mesh = new Mesh { name = "Label Text", vertices = verts.ToArray(), triangles = tris.ToArray() };
            mesh.RecalculateNormals();
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
        }
    }
}

namespace Assets.Scripts.Craft.Parts.Modifiers
{
    // Stand-in for the game's landing gear modifier data on a part.
    public class LandingGearData
    {
    }
}

namespace Assets.Scripts.Craft.Parts
{
    public partial class PartData
    {
        internal string Text { get; set; } = "";
    }
}
