/*
 * Builds the meshes and the texture for a night traffic scene: road vehicles chosen by kind, a
 * street-light pole, a soft round light-pool texture with its flat quad, and a locomotive and a
 * freight car. Each builder fills a MeshData with boxes, quads and one block, then most turn it
 * into a named Mesh with ToMesh. Pole instead returns the MeshData itself and uses a second
 * submesh. Bodies are centred on the origin in x and z, stand up from y = 0, and their windshield
 * quads face +z.
 */
using UnityEngine;
namespace NightTraffic
{
    internal static class Shapes
    {
        /// <summary>
        /// Vehicle sends KindCar and any unknown value, including out-of-range ints, to its default
        /// car shape.
        /// </summary>
        public const int KindCar = 0, KindVan = 1, KindTruck = 2, KindBus = 3;
        public const int KindCount = 4;
        /// <summary>
        /// Indexed by kind. Each entry is 0.05 inside that mesh's outermost z extent: the van's
        /// boxes reach ±2.5 and its entry is 2.45. An index of 4 or more throws here, even though
        /// Vehicle would still build a car for it.
        /// </summary>
        public static readonly float[] HalfLength = new float[] { 2.15f, 2.45f, 4.25f, 5.95f };
        private static readonly Color Paint = Color.white, Glass = new Color(0.13f, 0.14f, 0.16f), Dark = new Color(0.08f, 0.08f, 0.08f), Cargo = new Color(0.95f, 0.95f, 0.95f);
        /// <summary>
        /// These are full lengths, twice the half-lengths used inside the builders: Locomotive uses
        /// H = 10 and FreightCar uses L = 7.8.
        /// </summary>
        public const float LocomotiveLength = 20f, FreightCarLength = 15.6f;

        public static Mesh Vehicle(int kind)
        {
            // Only submesh 0 is used here; Pole passes 2 and also draws into index 1.
            MeshData m = new MeshData(1);
            switch (kind)
            {
                case KindVan:
                    m.Box(0, new Vector3(-0.92f, 0.12f, -2.4f), new Vector3(0.92f, 0.45f, 2.4f), Dark, false);
                    m.Box(0, new Vector3(-0.98f, 0.4f, -2.5f), new Vector3(0.98f, 2.05f, 2.5f), Paint, false);
                    m.Quad(0, new Vector3(-0.9f, 1.25f, 2.51f), new Vector3(0.9f, 1.25f, 2.51f), new Vector3(0.9f, 1.95f, 2.51f), new Vector3(-0.9f, 1.95f, 2.51f), Vector3.forward, Glass);
                    // The side windows sit at x = ±0.99, just outside the 0.98 body, and the front
                    // glass sits at 2.51 against the 2.5 face, so the panes lie clear of the
                    // paint.
                    SideWindows(m, 0.99f, 1.25f, 1.95f, 1.3f, 2.42f);
                    break;
                case KindTruck:
                    m.Box(0, new Vector3(-1f, 0.2f, -4.2f), new Vector3(1f, 0.9f, 4.2f), Dark, false);
                    m.Box(0, new Vector3(-1.15f, 0.6f, 2.4f), new Vector3(1.15f, 3f, 4.3f), Paint, false);
                    m.Quad(0, new Vector3(-1.05f, 1.9f, 4.31f), new Vector3(1.05f, 1.9f, 4.31f), new Vector3(1.05f, 2.85f, 4.31f), new Vector3(-1.05f, 2.85f, 4.31f), Vector3.forward, Glass);
                    SideWindows(m, 1.16f, 1.9f, 2.8f, 3.2f, 4.2f);
                    // The cargo box stops at z = 2.25, and the cab starts at 2.4, leaving a small
                    // gap between them.
                    m.Box(0, new Vector3(-1.25f, 0.95f, -4.3f), new Vector3(1.25f, 3.9f, 2.25f), Cargo, false);
                    break;
                case KindBus:
                    m.Box(0, new Vector3(-1.2f, 0.15f, -5.9f), new Vector3(1.2f, 0.5f, 5.9f), Dark, false);
                    m.Box(0, new Vector3(-1.27f, 0.35f, -6f), new Vector3(1.27f, 3.05f, 6f), Paint, false);
                    // On the bus the window band runs nearly its whole length, from z = -5.6 to
                    // 5.7.
                    SideWindows(m, 1.28f, 1.35f, 2.45f, -5.6f, 5.7f);
                    m.Quad(0, new Vector3(-1.15f, 1f, 6.01f), new Vector3(1.15f, 1f, 6.01f), new Vector3(1.15f, 2.7f, 6.01f), new Vector3(-1.15f, 2.7f, 6.01f), Vector3.forward, Glass);
                    m.Quad(0, new Vector3(-1.1f, 1.6f, -6.01f), new Vector3(1.1f, 1.6f, -6.01f), new Vector3(1.1f, 2.6f, -6.01f), new Vector3(-1.1f, 2.6f, -6.01f), Vector3.back, Glass);
                    break;
                default:
                    m.Box(0, new Vector3(-0.84f, 0.12f, -2.12f), new Vector3(0.84f, 0.42f, 2.12f), Dark, false);
                    m.Box(0, new Vector3(-0.9f, 0.38f, -2.2f), new Vector3(0.9f, 0.86f, 2.2f), Paint, false);
                    // Eight corners: a lower ring at the top of the body (y = 0.86) and a
                    // narrower, shorter ring at y = 1.42, so the cabin tapers. The first colour is
                    // Paint and the other three are Glass.
                    m.Block(0, new Vector3[]{ new Vector3(-0.82f, 0.86f, -1.55f), new Vector3(0.82f, 0.86f, -1.55f), new Vector3(0.82f, 0.86f, 1.1f), new Vector3(-0.82f, 0.86f, 1.1f), new Vector3(-0.7f, 1.42f, -1.05f), new Vector3(0.7f, 1.42f, -1.05f), new Vector3(0.7f, 1.42f, 0.45f), new Vector3(-0.7f, 1.42f, 0.45f) }, Paint, Glass, Glass, Glass, false);
                    break;
            }
            // The name carries the kind number, for example "NightTraffic Vehicle 2" for a truck.
            return m.ToMesh("NightTraffic Vehicle " + kind);
        }

        /// <summary>
        /// Mirrors one window quad to +x and -x, with right and left normals. Callers pass an x a
        /// hair beyond the body's half-width.
        /// </summary>
        private static void SideWindows(MeshData m, float x, float y0, float y1, float z0, float z1)
        {
            m.Quad(0, new Vector3(x, y0, z0), new Vector3(x, y0, z1), new Vector3(x, y1, z1), new Vector3(x, y1, z0), Vector3.right, Glass);
            m.Quad(0, new Vector3(-x, y0, z0), new Vector3(-x, y0, z1), new Vector3(-x, y1, z1), new Vector3(-x, y1, z0), Vector3.left, Glass);
        }

        public static MeshData Pole(float height, float arm)
        {
            MeshData m = new MeshData(2); Color w = Color.white;
            m.Box(0, new Vector3(-0.1f, 0f, -0.1f), new Vector3(0.1f, height, 0.1f), w, false);
            // The arm runs from the top of the pole along +z out to the distance arm, and the head
            // box spans arm - 0.35 to arm + 0.45.
            m.Box(0, new Vector3(-0.06f, height - 0.16f, 0f), new Vector3(0.06f, height - 0.04f, arm), w, false);
            m.Box(0, new Vector3(-0.2f, height - 0.3f, arm - 0.35f), new Vector3(0.2f, height - 0.08f, arm + 0.45f), w, false);
            // Placed 0.005 below the head's underside at height - 0.3, so the downward-facing quad
            // in submesh 1 sits just under it.
            float y = height - 0.305f;
            m.Quad(1, new Vector3(-0.17f, y, arm - 0.3f), new Vector3(0.17f, y, arm - 0.3f), new Vector3(0.17f, y, arm + 0.4f), new Vector3(-0.17f, y, arm + 0.4f), Vector3.down, Color.white);
            return m;
        }

        public static Texture2D PoolTexture()
        {
            // Created with mipmaps. Apply(true, true) later rebuilds them and drops the CPU copy,
            // so the pixels can't be read back afterwards.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            tex.name = "NightTraffic Pool";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            // c = 31.5 is the centre of the 64-pixel grid, so dx and dy reach ±1 at the edge pixel
            // centres.
            Color32[] pixels = new Color32[64 * 64]; float c = 31.5f;
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float dx = (x - c) / c, dy = (y - c) / c;
                float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                // The falloff reaches 0 at d = 1, so the corners clamp to transparent. At d = 0.5,
                // (0.75)² = 0.5625, and the boost factor 0.75 + 0.25·e^-1.5 ≈ 0.806 brings it to
                // about 0.453, which is byte 115. The centre comes out at 255.
                float a = (1f - d * d) * (1f - d * d);
                a *= 0.75f + 0.25f * Mathf.Exp(-d * d * 6f);
                byte b = (byte)(255f * Mathf.Clamp01(a));
                // All four channels get the same value, so the colour and the alpha fade together.
                pixels[y * 64 + x] = new Color32(b, b, b, b);
            }
            tex.SetPixels32(pixels); tex.Apply(true, true);
            return tex;
        }

        public static Mesh PoolQuad()
        {
            MeshData m = new MeshData(1);
            m.Quad(0, new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f), Vector3.up, Color.white);
            // After the quad is added, every entry in C is set to opaque white.
            for (int i = 0; i < m.C.Count; i++)
                m.C[i] = new Color32(255, 255, 255, 255);
            return m.ToMesh("NightTraffic Light Pool");
        }

        public static Mesh Locomotive()
        {
            MeshData m = new MeshData(1);
            float H = 10f;
            // Two dark bogie boxes sit 1.6 to 5.2 in from each end.
            m.Box(0, new Vector3(-1.3f, 0.15f, -H + 1.6f), new Vector3(1.3f, 1.05f, -H + 5.2f), Dark, false);
            m.Box(0, new Vector3(-1.3f, 0.15f, H - 5.2f), new Vector3(1.3f, 1.05f, H - 1.6f), Dark, false);
            m.Box(0, new Vector3(-1.1f, 0.5f, -2.8f), new Vector3(1.1f, 1.2f, 2.8f), Dark, false);
            m.Box(0, new Vector3(-1.55f, 1.05f, -H), new Vector3(1.55f, 1.35f, H), new Color(0.30f, 0.30f, 0.30f), false);
            // From the back to the front: a narrow hood, a wider and taller cab between H - 6.2
            // and H - 3.4, then a short nose.
            m.Box(0, new Vector3(-1.05f, 1.35f, -H + .5f), new Vector3(1.05f, 4f, H - 6.2f), Paint, false);
            m.Box(0, new Vector3(-1.5f, 1.35f, H - 6.2f), new Vector3(1.5f, 4.45f, H - 3.4f), Paint, false);
            m.Box(0, new Vector3(-1.05f, 1.35f, H - 3.4f), new Vector3(1.05f, 3f, H - .3f), Paint, false);
            // The windshield sits 0.01 ahead of the cab's front face at H - 3.4.
            m.Quad(0, new Vector3(-1.35f, 3.35f, H - 3.39f), new Vector3(1.35f, 3.35f, H - 3.39f), new Vector3(1.35f, 4.2f, H - 3.39f), new Vector3(-1.35f, 4.2f, H - 3.39f), Vector3.forward, Glass);
            SideWindows(m, 1.51f, 3.3f, 4.15f, H - 5.9f, H - 3.7f);
            return m.ToMesh("NightTraffic Locomotive");
        }

        public static Mesh FreightCar()
        {
            MeshData m = new MeshData(1);
            float L = 7.8f;
            m.Box(0, new Vector3(-1.25f, .15f, -L + 1.2f), new Vector3(1.25f, 1f, -L + 4f), Dark, false);
            m.Box(0, new Vector3(-1.25f, .15f, L - 4f), new Vector3(1.25f, 1f, L - 1.2f), Dark, false);
            m.Box(0, new Vector3(-1.4f, 1f, -L), new Vector3(1.4f, 1.3f, L), new Color(.25f, .25f, .25f), false);
            m.Box(0, new Vector3(-1.45f, 1.3f, -L + .2f), new Vector3(1.45f, 4.1f, L - .2f), Paint, false);
            Color side = new Color(.72f, .72f, .72f);
            // Lighter door panels on both sides, 0.01 outside the 1.45 body, centred over z =
            // ±1.6.
            m.Quad(0, new Vector3(1.46f, 1.45f, -1.6f), new Vector3(1.46f, 1.45f, 1.6f), new Vector3(1.46f, 3.8f, 1.6f), new Vector3(1.46f, 3.8f, -1.6f), Vector3.right, side);
            m.Quad(0, new Vector3(-1.46f, 1.45f, -1.6f), new Vector3(-1.46f, 1.45f, 1.6f), new Vector3(-1.46f, 3.8f, 1.6f), new Vector3(-1.46f, 3.8f, -1.6f), Vector3.left, side);
            return m.ToMesh("NightTraffic Freight Car");
        }
    }
}
