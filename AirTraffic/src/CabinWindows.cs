using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace AirTraffic
{
    /// <summary>
    /// <para>
    /// Windows, for a visitor who walks a plane's cabin. A craft's windows are TMP labels
    /// made only of ring, square and bar symbols (and, without any symbols, a run of
    /// o / O / 0 letters). Each quad of such a label's mesh becomes a window, placed in the
    /// frame the caller supplies, and keeps the glyph's corners and UVs when a material
    /// to draw it with is given.
    /// </para>
    /// <para>
    /// Where a craft carries no such labels, <see cref="Synthesize"/> places a row of
    /// windows down each side of the fuselage, where its width stays fat at mid height.
    /// </para>
    /// </summary>
    internal static class CabinWindows
    {
        // The ring family plus the square, small-square and bar shapes.
        private const string Symbols = "\u25cf\u2022\u2b24\u25cb\u25ef\u25c9\u25e6\u2219\u00b7\u25a0\u25aa\u25fc\u25fe\u25ae\u25af\u25d8";

        /// <summary>
        /// Letters count only when no symbol is present: "●●o" passes on its two symbols, "●o"
        /// fails, "oooo" passes and "ooo" fails.
        /// </summary>
        private const string Letters = "oO0";

        /// <summary>Strip tags and whitespace — a window label is only symbols ("●●●●" or
        /// "<color=#ffffaa>●●●</color>") or, without any symbols, a run of letters.</summary>
        public static bool IsWindowText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            // Tags are stripped first, or the characters of "<color=...>" would count as unknown
            // glyphs and reject the label.
            text = Tags.Replace(text, "");
            int symbols = 0, letters = 0;
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    continue;
                }
                // Unknown glyph → not a window label.
                if (Symbols.IndexOf(c) >= 0)
                {
                    symbols++;
                }
                else if (Letters.IndexOf(c) >= 0)
                {
                    letters++;
                }
                else
                {
                    return false;
                }
            }
            // Two or more symbols, or no symbols and at least four window letters.
            return symbols >= 2 || (symbols == 0 && letters >= 4);
        }

        /// <summary>The text a label renders — its laid-out characters where the layout has
        /// run, else its text — considering the renderer's own transform and the two
        /// above it.</summary>
        public static string LabelText(Component renderer)
        {
            int depth = 0;
            // The first TMP_Text found walking up wins. A level without one is skipped, and a
            // failing GetComponent ends the search with null.
            for (Transform t = renderer.transform; t != null && depth < 3; t = t.parent, depth++)
            {
                TMP_Text tmp = null;
                try { tmp = t.GetComponent<TMP_Text>(); } catch { return null; }
                if (tmp == null)
                {
                    continue;
                }
                try
                {
                    var info = tmp.textInfo;
                    if (info?.characterInfo != null && info.characterCount > 0)
                    {
                        // characterCount can run past the array's length — index only what's there.
                        int n = Mathf.Min(info.characterCount, info.characterInfo.Length);
                        var laid = new char[n];
                        for (int j = 0; j < n; j++)
                        {
                            laid[j] = info.characterInfo[j].character;
                        }
                        return new string(laid);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.LogOnce("cabin-text-info",
                        "Couldn't read a label's laid-out characters (" + ex.Message + "); using its text.");
                }
                // Reached when nothing has been laid out yet or reading the layout failed.
                try { return tmp.text; }
                catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Collect the window panes a label's mesh carries — one per quad, each placed in the
        /// frame <paramref name="toFrame"/> maps to. <paramref name="labels"/> gathers the
        /// text of up to 12 distinct labels, window labels or not. Returns the count found.
        /// </summary>
        public static int Collect(Renderer renderer, Mesh mesh, Matrix4x4 toFrame, List<CabinWindow> into,
            ICollection<string> labels = null, Material material = null)
        {
            try
            {
                // A mesh not marked readable can't give its vertices to the CPU, so it yields
                // nothing.
                if (renderer == null || mesh == null || !mesh.isReadable || into == null)
                {
                    return 0;
                }
                string text = LabelText(renderer);
                // Labels are recorded before the window test, so this also gathers texts that turn
                // out not to be windows.
                if (labels != null && !string.IsNullOrWhiteSpace(text)
                    && labels.Count < 12 && !labels.Contains(text))
                {
                    labels.Add(text);
                }
                if (!IsWindowText(text))
                {
                    return 0;
                }
                var verts = mesh.vertices;
                var normals = mesh.normals;
                // Normals are used only when there is one per vertex. Otherwise each pane's normal
                // comes from its edges.
                bool haveNormals = normals != null && normals.Length == verts.Length;
                // Only a caller with the material to draw with asks for the glyph frames.
                List<Vector4> uv0 = null;
                List<Vector2> uv1 = null;
                if (material != null)
                {
                    try
                    {
                        uv0 = new List<Vector4>(verts.Length);
                        mesh.GetUVs(0, uv0);
                        // A UV channel whose length doesn't match the vertices is dropped. Without
                        // uv0 a pane gets no glyph, and without uv1 its uv1 is zero.
                        if (uv0.Count != verts.Length)
                        {
                            uv0 = null;
                        }
                        uv1 = new List<Vector2>(verts.Length);
                        mesh.GetUVs(1, uv1);
                        if (uv1.Count != verts.Length)
                        {
                            uv1 = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.LogOnce("cabin-glyph-uvs",
                            "Couldn't read a window label's texture coordinates (" + ex.Message
                            + "); its windows get plain lit panes.");
                        uv0 = null;
                    }
                }
                int found = 0;
                // Each four vertices in order form one quad, a-b-c-d. Trailing vertices short of a
                // full quad are ignored, so 10 vertices give 2 panes.
                for (int f = 0; f + 3 < verts.Length; f += 4)
                {
                    Vector3 a = verts[f], b = verts[f + 1], c = verts[f + 2], d = verts[f + 3];
                    // Edges are measured after the frame mapping, so the 1 mm cut-off and the size
                    // are in the frame's units and include its scale.
                    Vector3 edgeU = toFrame.MultiplyVector(b - a), edgeV = toFrame.MultiplyVector(d - a);
                    float wU = edgeU.magnitude, wV = edgeV.magnitude;
                    if (wU < 1e-3f || wV < 1e-3f)
                    {
                        continue;
                    }
                    // The normal is normalised only below, and a sum or cross product near zero
                    // leaves the pane with a zero normal.
                    Vector3 n = haveNormals
                        ? toFrame.MultiplyVector(normals[f] + normals[f + 1] + normals[f + 2] + normals[f + 3])
                        : Vector3.Cross(edgeV, edgeU);
                    WindowGlyph glyph = null;
                    if (uv0 != null)
                    {
                        glyph = new WindowGlyph { Material = material };
                        for (int v = 0; v < 4; v++)
                        {
                            glyph.Corners[v] = toFrame.MultiplyPoint3x4(verts[f + v]);
                            glyph.Uv0[v] = uv0[f + v];
                            glyph.Uv1[v] = uv1 != null ? uv1[f + v] : Vector2.zero;
                        }
                    }
                    into.Add(new CabinWindow
                    {
                        Position = toFrame.MultiplyPoint3x4((a + b + c + d) * 0.25f),
                        Normal = n.sqrMagnitude > 1e-8f ? n.normalized : Vector3.zero,
                        Size = Mathf.Min(wV, wU) * 0.75f,
                        FromLabel = true,
                        Glyph = glyph,
                    });
                    found++;
                }
                return found;
            }
            catch (Exception ex)
            {
                // Panes added to the list before a failure stay there, though the count returned
                // is 0.
                Plugin.LogOnce("cabin-windows", "Couldn't read a label's windows: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Windows for a craft that carries none of its own: along the stretch from
        /// <paramref name="from"/> to <paramref name="to"/> of the shape's length, at the given
        /// pitch, one window at each side where the fuselage is at least 1 m tall and its
        /// half-width at 60 % height is between 0.3 m and three quarters of that height.
        /// </summary>
        public static List<CabinWindow> Synthesize(ShapeExtents shape, float from, float to, float pitch,
            float size, int maxPerSide = 60)
        {
            var windows = new List<CabinWindow>();
            if (shape == null || !shape.Any)
            {
                return windows;
            }
            // cx is the middle of the X extent, and both sides are measured from it. The row
            // starts at the MaxZ end and steps towards MinZ.
            float cx = (shape.MinX.x + shape.MaxX.x) * 0.5f;
            float along = shape.MaxZ.z;
            float span = shape.MaxZ.z - shape.MinZ.z;
            // A shape shorter than 2 along Z, or a pitch of 0.05 or less, gets no windows.
            if (span < 2f || pitch <= 0.05f)
            {
                return windows;
            }
            // Span 30, from 0.1, to 0.9 and pitch 0.5 give floor(48) + 1 = 49 per side. At least
            // one window is placed even when to is not past from.
            int n = Mathf.Clamp(Mathf.FloorToInt(span * (to - from) / pitch) + 1, 1, maxPerSide);
            float z0 = along - span * from;
            // When the clamp cuts the count, the step widens so the row still covers from..to:
            // span 60, 0..1 and pitch 0.5 give 121, clamped to 60 with a step of 60/59 ≈ 1.02.
            float step = n > 1 ? span * (to - from) / (n - 1) : 0f;
            for (int i = 0; i < n; i++)
            {
                float z = z0 - i * step;
                // A station where the shape reports no spine is skipped, not retried.
                if (!shape.Spine(z, cx, out float topY, out float bottomY))
                {
                    continue;
                }
                float height = topY - bottomY;
                if (height < 1f)
                {
                    continue;
                }
                // Sides are sampled at 60 % of the height up from the bottom.
                float mid = Mathf.Lerp(bottomY, topY, 0.6f);
                if (!shape.SideAt(z, mid, out float vMin, out float vMax))
                {
                    continue;
                }
                foreach (float sign in new[] { -1f, 1f })
                {
                    // Each half-width is measured from the X centre, so an off-centre section
                    // gives different halves, and each side is tested on its own.
                    float half = sign > 0 ? vMax - cx : cx - vMin;
                    // Panes stand 0.02 m outboard of the wall.
                    const float FuselageOffset = 0.02f;
                    // At a height of 3, a side qualifies with a half-width from 0.3 to 2.25.
                    if (half < 0.3f || half > 0.75f * height)
                    {
                        // A side too short to hold a window, or so wide for its height that
                        // it isn't a cabin wall.
                        continue;
                    }
                    windows.Add(new CabinWindow
                    {
                        Position = new Vector3(cx + sign * (half + FuselageOffset), mid, z),
                        Normal = new Vector3(sign, 0f, 0f),
                        Size = size,
                    });
                }
            }
            return windows;
        }

        // A rich-text tag.
        private static readonly Regex Tags = new Regex(@"<[^>]*>");
    }

    /// <summary>
    /// A window label glyph's geometry: its corners and UVs as the label mesh carried them
    /// (in the frame the windows were collected in), plus the label's material.
    /// </summary>
    internal sealed class WindowGlyph
    {
        public Material Material;
        /// <summary>
        /// Exactly four corners, in the order the label mesh laid them out. Build replays them as
        /// one quad.
        /// </summary>
        public readonly Vector3[] Corners = new Vector3[4];
        public readonly Vector4[] Uv0 = new Vector4[4];
        public readonly Vector2[] Uv1 = new Vector2[4];
    }

    /// <summary>
    /// Cabin window panes, batched per material and facing so each cabin interior is a
    /// handful of draw calls rather than one per window. A glyph-backed pane draws its
    /// label's glyph itself; the glyph-less fallbacks keep a plain quad.
    /// </summary>
    internal sealed class PaneMesh
    {
        public Mesh Mesh;
        public Material Material;
        public bool Glyph;
        /// <summary>Average pane position of the mesh, relative to the origin it was built about.</summary>
        public Vector3 Centre;
        public Vector3 Normal;
    }

    internal sealed class CabinPanes
    {
        /// <summary>Hard ceiling on panes per aircraft, glyph-backed ones and quads together.</summary>
        private const int MaxPanes = 2000;

        // ---- glyph panes ------------------------------------------------------------------

        private static bool _loggedGlyphShader;

        /// <summary>
        /// A glyph pane's material: a copy of the label's own material when it already uses an
        /// unlit TextMesh Pro distance-field shader, else a new material on the first supported
        /// such shader with the label's properties and atlas. Outline, underlay, glow and bevel
        /// are switched off, the face tinted window yellow, culling off, and the pane drawn
        /// just after the label's render queue.
        /// </summary>
        private static Material GlyphMaterial(Material label)
        {
            try
            {
                // Null means no glyph material, and Build then gives this label's panes the plain
                // quad instead.
                if (label == null || label.shader == null)
                {
                    return null;
                }
                // Without an atlas texture there is nothing for the glyph to sample.
                var texture = label.HasProperty("_MainTex") ? label.GetTexture("_MainTex") : label.mainTexture;
                if (texture == null)
                {
                    return null;
                }
                Material material;
                // A straight copy needs the label's shader both listed and supported here.
                if (Array.IndexOf(UnlitTextShaders, label.shader.name) >= 0 && label.shader.isSupported)
                {
                    // The label's own material already runs the distance-field path: a straight copy.
                    material = new Material(label);
                }
                else
                {
                    Shader shader = null;
                    // The first supported shader in list order wins, so the desktop shader is
                    // preferred to the mobile one.
                    foreach (string name in UnlitTextShaders)
                    {
                        var s = Shader.Find(name);
                        if (s != null && s.isSupported)
                        {
                            shader = s;
                            break;
                        }
                    }
                    if (shader == null)
                    {
                        Plugin.LogOnce("cabin-glyph-shader",
                            "No unlit TextMesh Pro shader found (labels use '" + label.shader.name
                            + "'); cabin windows get plain lit panes.");
                        return null;
                    }
                    material = new Material(shader);
                    material.CopyPropertiesFromMaterial(label);
                    // Keywords from the label's shader don't follow the new shader.
                    material.shaderKeywords = new string[0];
                    material.SetTexture("_MainTex", texture);
                    // The distance-field shaders read the atlas size out of their own properties.
                    if (material.HasProperty("_TextureWidth"))
                    {
                        material.SetFloat("_TextureWidth", texture.width);
                    }
                    if (material.HasProperty("_TextureHeight"))
                    {
                        material.SetFloat("_TextureHeight", texture.height);
                    }
                }
                // The suffix marks the copy as one this plugin made.
                material.name = label.name + LitWindowsSuffix;
                SetFloat(material, "_OutlineWidth", 0f);
                SetFloat(material, "_OutlineSoftness", 0f);
                SetFloat(material, "_UnderlayDilate", 0f);
                SetFloat(material, "_UnderlaySoftness", 0f);
                SetFloat(material, "_GlowPower", 0f);
                SetFloat(material, "_GlowOuter", 0f);
                SetFloat(material, "_Bevel", 0f);
                // A small positive dilation keeps the glyph edges antialiased.
                SetFloat(material, "_FaceDilate", 0.08f);
                // Two-sided, so a pane shows whichever way the wall faces.
                SetFloat(material, "_CullMode", 0f);
                if (material.HasProperty("_UnderlayColor"))
                {
                    material.SetColor("_UnderlayColor", Color.clear);
                }
                if (material.HasProperty("_GlowColor"))
                {
                    material.SetColor("_GlowColor", Color.clear);
                }
                if (material.HasProperty("_FaceColor"))
                {
                    material.SetColor("_FaceColor", PaneColor);
                }
                if (material.HasProperty("_OutlineColor"))
                {
                    material.SetColor("_OutlineColor", PaneColor);
                }
                DepthTestLikeTheWorld(material);
                // The queue is at least 3002, else two past the label's: a label at 2450 gives
                // 3002, one at 3100 gives 3102. The fallback panes also draw at 3002.
                material.renderQueue = Mathf.Max(label.renderQueue, 3000) + 2;
                material.enableInstancing = false;
                // Only the first glyph material of the session is logged.
                if (!_loggedGlyphShader)
                {
                    _loggedGlyphShader = true;
                    Plugin.Log.LogInfo("Lit cabin windows: label shader '" + label.shader.name
                        + "', lit copy drawn with '" + material.shader.name + "'.");
                }
                return material;
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("cabin-glyph-material",
                    "Couldn't make a lit copy of a window label's material (" + ex.Message
                    + "); its windows get plain lit panes.");
                return null;
            }
        }

        /// <summary>
        /// Set the pane's depth test through the <c>unity_GUIZTestMode</c> property to 4
        /// (<c>CompareFunction.LessEqual</c>), so panes are occluded like ordinary geometry.
        /// </summary>
        internal static void DepthTestLikeTheWorld(Material m)
        {
            m.SetFloat("unity_GUIZTestMode", 4f);
        }

        private static void SetFloat(Material m, string name, float value)
        {
            if (m.HasProperty(name))
            {
                m.SetFloat(name, value);
            }
        }

        /// <summary>
        /// The material the glyph-less fallback panes draw with — an additive particle material
        /// over a white pane texture, made lazily so cabins without fallbacks pay nothing.
        /// </summary>
        private static Material _quadMaterial;
        private static Texture2D _quadTexture;
        private static bool _quadFailed;

        public static Material QuadMaterial
        {
            get
            {
                // A failed creation is remembered, so the additive material is never retried and
                // the getter returns null every time.
                if (_quadMaterial != null || _quadFailed)
                {
                    return _quadMaterial;
                }
                if (_quadTexture == null)
                {
                    _quadTexture = PaneTexture();
                }
                // One material is shared by every cabin and is never added to a cabin's owned
                // list.
                _quadMaterial = Valdaren.Shared.ParticleMaterials.Additive("AirTraffic cabin panes", _quadTexture, 10);
                _quadFailed = _quadMaterial == null;
                if (_quadMaterial != null)
                {
                    // Kept through unused-asset unloads, since no cabin keeps a reference in its
                    // owned list.
                    _quadMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _quadMaterial.renderQueue = 3002;
                }
                return _quadMaterial;
            }
        }

        /// <summary>White rounded pane — tinted per pane with the warm overlay colour.</summary>
        private static Texture2D PaneTexture()
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "AirTraffic Cabin Pane",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            var pixels = new Color32[size * size];
            // half is 31.5, so the superellipse spans the texture edge to edge.
            float half = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // A superellipse of exponent 3 — recognisably a window.
                    float dx = Mathf.Abs((x - half) / half);
                    float dy = Mathf.Abs((y - half) / half);
                    float u = Mathf.Pow(Mathf.Pow(dx, 3f) + Mathf.Pow(dy, 3f), 1f / 3f);
                    // Alpha is full at the centre and eases to about 0.91 by u = 0.72. It falls to
                    // zero at 0.97, so the edge midpoints (u = 1) and corners (u ≈ 1.26) are fully
                    // clear.
                    float alpha = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 0.97f, u)))
                        * (0.82f + 0.18f * (1f - u * u));
                    byte a = (byte)(255f * Mathf.Clamp01(alpha));
                    // Colour equals alpha, so the clear parts are black and add nothing under
                    // additive blending.
                    pixels[y * size + x] = new Color32(a, a, a, a);
                }
            }
            texture.SetPixels32(pixels);
            // Mipmaps are built and the CPU copy is released, so the pixels can't be rewritten
            // afterwards.
            texture.Apply(true, true);
            return texture;
        }

        private static readonly string[] UnlitTextShaders =
        {
            "TextMeshPro/Distance Field",
            "TextMeshPro/Mobile/Distance Field",
        };

        /// <summary>Window yellow.</summary>
        private static readonly Color PaneColor = new Color(1f, 0.8f, 0.55f);

        internal const string LitWindowsSuffix = " (AirTraffic lit windows)";

        /// <summary>One per-material mesh, as raw buffers.</summary>
        private class Builder
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector4> Uv0 = new List<Vector4>();
            public readonly List<Vector2> Uv1 = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();
            public Vector3 SumNormal;
            public Vector3 SumPosition;
            public int Count;

            /// <summary>A quad, from the corners the caller laid out.</summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal,
                Vector4 ua, Vector4 ub, Vector4 uc, Vector4 ud, Vector2 sa, Vector2 sb, Vector2 sc, Vector2 sd)
            {
                int baseIndex = Vertices.Count;
                Vertices.Add(a);
                Vertices.Add(b);
                Vertices.Add(c);
                Vertices.Add(d);
                for (int i = 0; i < 4; i++)
                {
                    Normals.Add(normal);
                }
                Uv0.Add(ua);
                Uv0.Add(ub);
                Uv0.Add(uc);
                Uv0.Add(ud);
                Uv1.Add(sa);
                Uv1.Add(sb);
                Uv1.Add(sc);
                Uv1.Add(sd);
                // The two triangles a-b-c and c-d-a share the diagonal a-c. Their facing follows
                // the order the caller gave the corners.
                Triangles.Add(baseIndex);
                Triangles.Add(baseIndex + 1);
                Triangles.Add(baseIndex + 2);
                Triangles.Add(baseIndex + 2);
                Triangles.Add(baseIndex + 3);
                Triangles.Add(baseIndex);
                SumNormal += normal;
                SumPosition += (a + b + c + d) * 0.25f;
                Count++;
            }
        }

        /// <summary>
        /// Build the pane meshes, grouped by material AND by which way the pane faces (left,
        /// right, or neither), relative to <paramref name="origin"/>. Every material and mesh
        /// made is added to <paramref name="owned"/>.
        /// </summary>
        public static CabinPanes Build(List<CabinWindow> windows, List<Vector3> normals, Vector3 origin, List<UnityEngine.Object> owned)
        {
            if (windows == null || windows.Count == 0)
            {
                return null;
            }
            var builders = new Dictionary<(Material, int), Builder>();
            // Each label's glyph material, made once.
            var glyphMaterials = new Dictionary<Material, Material>();
            var sizes = new List<float>();
            var built = new CabinPanes();
            // Normals come from the parallel list, not from the windows. Only as many windows as
            // both lists hold are used, and a null normals list throws.
            int count = Mathf.Min(windows.Count, normals.Count);
            // The cap counts panes built, so skipped windows don't use it up.
            for (int i = 0; i < count && built.Glyphs + built.Quads < MaxPanes; i++)
            {
                var w = windows[i];
                Vector3 n = normals[i];
                // Normals are expected near unit length: a zero normal, or one shorter than about
                // 0.71, is skipped.
                if (n.sqrMagnitude < 0.5f)
                {
                    continue;
                }
                // Group key: 1 for panes facing +X, 0 for −X, and 2 for those whose normal is less
                // than half sideways.
                int sign = Mathf.Abs(n.x) >= 0.5f ? (n.x > 0f ? 1 : 0) : 2;
                Material material = null;
                // A failed lit copy is cached as null too, so each label material is tried once
                // per build and its panes fall back to quads.
                if (w.Glyph != null && w.Glyph.Material != null
                    && !glyphMaterials.TryGetValue(w.Glyph.Material, out material))
                {
                    material = GlyphMaterial(w.Glyph.Material);
                    glyphMaterials[w.Glyph.Material] = material;
                    if (material != null)
                    {
                        owned?.Add(material);
                    }
                }
                if (!builders.TryGetValue((material, sign), out var b))
                {
                    builders[(material, sign)] = b = new Builder();
                }
                // Sizes include every pane, glyph or quad, for the median below.
                sizes.Add(w.Size);
                if (material != null)
                {
                    // The label's own quad with its own UVs, lifted slightly off the wall.
                    var g = w.Glyph;
                    // The lift grows with the window: size 0.2 moves the glyph 0.014 along its
                    // normal. The corners are in the collection frame, so the origin is
                    // subtracted.
                    Vector3 toNormal = n * (0.01f + 0.02f * w.Size) - origin;
                    b.Quad(g.Corners[0] + toNormal, g.Corners[1] + toNormal, g.Corners[2] + toNormal, g.Corners[3] + toNormal,
                        n, g.Uv0[0], g.Uv0[1], g.Uv0[2], g.Uv0[3], g.Uv1[0], g.Uv1[1], g.Uv1[2], g.Uv1[3]);
                    built.Glyphs++;
                    continue;
                }
                // up lies horizontal across the normal. When n is within about 11.5° of vertical
                // this cross product is too short, and forward is used instead.
                Vector3 up = Vector3.Cross(Vector3.up, n);
                if (up.sqrMagnitude < 0.04f)
                {
                    up = Vector3.Cross(Vector3.forward, n);
                }
                up.Normalize();
                Vector3 right = Vector3.Cross(n, up).normalized;
                Vector3 centre = w.Position - origin + n * 0.015f;
                Vector3 halfUp = up * (w.Size * 0.5f);
                // The pane is Size tall and 1.3 × Size wide: 0.3 gives 0.3 × 0.39.
                Vector3 halfRight = right * (w.Size * 0.65f);
                b.Quad(
                    centre - halfUp - halfRight,
                    centre - halfUp + halfRight,
                    centre + halfUp + halfRight,
                    centre + halfUp - halfRight,
                    n,
                    new Vector4(0f, 0f), new Vector4(0f, 1f), new Vector4(1f, 1f), new Vector4(1f, 0f),
                    Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                built.Quads++;
            }
            foreach (var kv in builders)
            {
                var b = kv.Value;
                if (b.Count == 0)
                {
                    continue;
                }
                var mesh = new Mesh
                {
                    name = kv.Key.Item1 != null ? "AirTraffic cabin glyph panes" : "AirTraffic cabin panes",
                };
                // At 2000 panes of 4 vertices, a mesh holds at most 8000 vertices, so 16-bit
                // indices suffice unless the cap is raised.
                if (b.Vertices.Count > 65000)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                mesh.SetVertices(b.Vertices);
                mesh.SetNormals(b.Normals);
                if (kv.Key.Item1 != null)
                {
                    mesh.SetUVs(0, b.Uv0);
                    mesh.SetUVs(1, b.Uv1);
                }
                else
                {
                    // Fallback panes get two-component UVs over the pane texture and no second
                    // channel.
                    var uv = new List<Vector2>(b.Uv0.Count);
                    foreach (var v in b.Uv0)
                    {
                        uv.Add(new Vector2(v.x, v.y));
                    }
                    mesh.SetUVs(0, uv);
                }
                // A white vertex colour, so the material's own tint shows unchanged.
                var white = new Color32[b.Vertices.Count];
                for (int i = 0; i < white.Length; i++)
                {
                    white[i] = new Color32(255, 255, 255, 255);
                }
                mesh.colors32 = white;
                mesh.SetTriangles(b.Triangles, 0);
                mesh.RecalculateBounds();
                ModelCache.Seal(mesh);
                owned?.Add(mesh);
                // A mesh of panes facing neither side gets a zero normal, and a side group gets
                // the average of its normals.
                var sum = kv.Key.Item2 == 2 ? Vector3.zero
                    : (b.SumNormal.sqrMagnitude > 1e-6f ? b.SumNormal.normalized : Vector3.zero);
                built.Meshes.Add(new PaneMesh
                {
                    Mesh = mesh, Material = kv.Key.Item1, Glyph = kv.Key.Item1 != null,
                    Centre = b.SumPosition / b.Count, Normal = sum,
                });
            }
            // Null also when every window was skipped, so callers get null for both an empty and a
            // fully filtered list.
            if (built.Meshes.Count == 0)
            {
                return null;
            }
            sizes.Sort();
            // This takes the upper median with a 0.05 floor: sizes 0.1, 0.2, 0.3 and 0.4 give 0.3.
            // Sizes is never empty here, since a mesh exists only when some pane was built.
            built.WindowSize = Mathf.Max(0.05f, sizes[sizes.Count / 2]);
            return built;
        }

        public readonly List<PaneMesh> Meshes = new List<PaneMesh>();
        public float WindowSize = 0.3f;
        /// <summary>Panes that draw a label's own glyph.</summary>
        public int Glyphs;
        /// <summary>The glyph-less fallback panes.</summary>
        public int Quads;

        /// <summary>
        /// With no panes of either kind this reads "0 lit quads".
        /// </summary>
        public string Describe() => Glyphs > 0 && Quads > 0
            ? Glyphs + " lit glyph panes, " + Quads + " lit quads"
            : Glyphs > 0 ? Glyphs + " lit glyph panes" : Quads + " lit quads";
    }
}
