// Stand-in for the game's label parts (a craft file's <Part text="..."/>): the part carries TextMeshPro text, and its
// mesh is the text laid out as TextMeshPro does, one quad a visible character in a row across the part's front face.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public partial class AircraftData
    {
        static readonly Regex Tags = new Regex("<[^>]*>");

        static Mesh LabelMesh(GameObject part, string text)
        {
            part.AddComponent<TMPro.TMP_Text>().text = text;
            string shown = Tags.Replace(text, "").Replace(" ", "");
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            float cell = 1f / Mathf.Max(1, shown.Length);
            for (int i = 0; i < shown.Length; i++)
            {
                float x0 = -0.5f + (i + 0.1f) * cell, x1 = -0.5f + (i + 0.9f) * cell;
                int v = verts.Count;
                // Corners a-b-c-d: bottom left, bottom right, top right, top left; facing the part's +z.
                verts.AddRange(new[] { new Vector3(x0, -0.5f, 0.5f), new Vector3(x1, -0.5f, 0.5f), new Vector3(x1, 0.5f, 0.5f), new Vector3(x0, 0.5f, 0.5f) });
                uvs.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                tris.AddRange(new[] { v, v + 2, v + 1, v, v + 3, v + 2 });
            }
            var mesh = new Mesh { name = "Label " + text };
            mesh.vertices = verts.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.SetNormals(verts.ConvertAll(_ => Vector3.forward));
            return mesh;
        }
    }
}

namespace Assets.Scripts.Craft.Parts
{
    public partial class PartData
    {
        internal string Text { get; set; }
    }
}
