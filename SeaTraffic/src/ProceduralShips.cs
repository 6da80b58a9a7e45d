/*
 * Builds ship models at run time from generated hull meshes, generated sail triangles and scaled
 * copies of Unity's cube mesh. Each public Build method draws its sizes and colours from the
 * System.Random it is given. It hangs child GameObjects under a new root parented to the caller's
 * transform and reports the outline as a ShipShape; five builders also return navigation light
 * positions. Hull meshes come from HullMeshes or SymmetricHull through HullCache, sails through
 * SailCache and materials through Lit, so boats with equal parameters share those assets. The
 * cargo ship's container meshes are built for each ship instead and handed to OwnedMesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeaTraffic
{
    /// <summary>
    /// Procedural ship builder: every vessel class is a cached hull mesh plus
    /// box parts in shared materials, returned with its navigation lights and
    /// its outline for the traffic system.
    /// </summary>
    internal static class ProceduralShips
    {
        /// <summary>
        /// Shader found by Lit on first use: URP Lit, else URP Simple Lit. It stays null when
        /// neither exists, and Lit then looks up Standard on each material it creates.
        /// </summary>
        static Shader _lit;
        /// <summary>
        /// Cube mesh taken once from a temporary primitive by the Cube property; null until first
        /// read.
        /// </summary>
        static Mesh _cube;
        /// <summary>
        /// Sail meshes keyed by sail name and boat length, shared by every boat whose key matches.
        /// </summary>
        static readonly Dictionary<string, Mesh> SailCache = new Dictionary<string, Mesh>();

        /// <summary>
        /// Records a light as a kind plus a position in the root's local space; no Light component
        /// is created here.
        /// </summary>
        static void Light(List<LightPoint> list, LightKind kind, float x, float y, float z)
        {
            list.Add(new LightPoint { Local = new Vector3(x, y, z), Kind = kind });
        }
        // Colour options picked per build so a class no longer looks like one prefab.
        static readonly Color[] SailHulls =
        {
            new Color(0.93f, 0.93f, 0.91f), new Color(0.93f, 0.93f, 0.91f), new Color(0.93f, 0.93f, 0.91f),
            new Color(0.08f, 0.13f, 0.28f), new Color(0.10f, 0.26f, 0.18f), new Color(0.50f, 0.10f, 0.09f),
        };
        /// <summary>
        /// Pick draws each entry with equal chance, so repeating a colour weights it. In SailHulls
        /// white fills three of six slots and comes up for half the sailboats; here it fills two of
        /// six and comes up for a third of the speedboats.
        /// </summary>
        static readonly Color[] SpeedHulls =
        {
            new Color(0.95f, 0.95f, 0.94f), new Color(0.95f, 0.95f, 0.94f), new Color(0.06f, 0.07f, 0.09f),
            new Color(0.70f, 0.08f, 0.07f), new Color(0.08f, 0.16f, 0.40f), new Color(0.90f, 0.75f, 0.10f),
        };
        /// <summary>
        /// Speedboat seat colour; one pick covers both the bench and the helm seat.
        /// </summary>
        static readonly Color[] Upholstery =
        {
            new Color(0.88f, 0.84f, 0.74f), new Color(0.20f, 0.30f, 0.55f),
            new Color(0.60f, 0.12f, 0.10f), new Color(0.92f, 0.92f, 0.90f),
        };
        /// <summary>
        /// Jet-ski body colour; the hull, hood and a darkened deck all derive from the one pick.
        /// </summary>
        static readonly Color[] JetSkiColours =
        {
            new Color(0.95f, 0.80f, 0.10f), new Color(0.85f, 0.10f, 0.08f), new Color(0.10f, 0.35f, 0.85f),
            new Color(0.95f, 0.95f, 0.95f), new Color(0.15f, 0.70f, 0.30f), new Color(0.08f, 0.08f, 0.09f),
        };
        /// <summary>
        /// Colour of the rider's torso box on the jet-ski.
        /// </summary>
        static readonly Color[] Vests =
        {
            new Color(1f, 0.45f, 0.05f), new Color(0.95f, 0.12f, 0.10f),
            new Color(0.98f, 0.85f, 0.10f), new Color(0.12f, 0.30f, 0.80f),
        };
        /// <summary>
        /// Fishing boat hull colour; the deck colour is fixed.
        /// </summary>
        static readonly Color[] FishingHulls =
        {
            new Color(0.08f, 0.14f, 0.32f), new Color(0.48f, 0.10f, 0.08f), new Color(0.10f, 0.28f, 0.18f),
            new Color(0.10f, 0.38f, 0.42f), new Color(0.07f, 0.07f, 0.08f), new Color(0.30f, 0.50f, 0.68f),
        };
        /// <summary>
        /// One pick colours the fishing boat's mast, both outriggers and all three gantry boxes
        /// together.
        /// </summary>
        static readonly Color[] GearColours =
        {
            new Color(0.9f, 0.5f, 0.08f), new Color(0.9f, 0.78f, 0.12f), new Color(0.8f, 0.8f, 0.8f),
        };
        /// <summary>
        /// One pick colours the ferry hull, the car deck band and both funnel bands.
        /// </summary>
        static readonly Color[] FerryHulls =
        {
            new Color(0.08f, 0.16f, 0.38f), new Color(0.10f, 0.30f, 0.20f), new Color(0.55f, 0.10f, 0.08f),
        };
        /// <summary>
        /// Cargo ship hull colour.
        /// </summary>
        static readonly Color[] HullColours =
        {
            new Color(0.10f, 0.14f, 0.26f), new Color(0.08f, 0.08f, 0.09f), new Color(0.38f, 0.10f, 0.08f),
            new Color(0.10f, 0.24f, 0.18f), new Color(0.16f, 0.20f, 0.30f),
        };
        /// <summary>
        /// Container colours, also used for the cargo ship's funnel band. BuildCargoShip keeps one
        /// vertex batch per entry here, and batch i is drawn in colour i.
        /// </summary>
        static readonly Color[] ContainerColours =
        {
            new Color(0.70f, 0.16f, 0.12f), new Color(0.14f, 0.32f, 0.62f), new Color(0.18f, 0.46f, 0.26f),
            new Color(0.86f, 0.52f, 0.12f), new Color(0.58f, 0.58f, 0.60f), new Color(0.84f, 0.76f, 0.22f),
            new Color(0.42f, 0.22f, 0.14f), new Color(0.88f, 0.88f, 0.86f),
        };
        /// <summary>
        /// Tug hull colour.
        /// </summary>
        static readonly Color[] TugHullColours =
        {
            new Color(0.55f, 0.10f, 0.08f), new Color(0.08f, 0.08f, 0.09f),
            new Color(0.10f, 0.18f, 0.36f), new Color(0.12f, 0.30f, 0.20f),
        };

        // Material cache keyed by colour, smoothness and metallic: boats of the
        // same look share their materials.
        static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        /// <summary>
        /// Hull and deck mesh pairs shared by Hull and SymmetricHull. The "sym " prefix on
        /// SymmetricHull keys keeps a double-ended hull from matching a single-ended one of equal
        /// dimensions.
        /// </summary>
        static readonly Dictionary<string, (Mesh hull, Mesh deck)> HullCache =
            new Dictionary<string, (Mesh hull, Mesh deck)>();

        /// <summary>
        /// Uniform pick: random.Next(n) returns 0 to n - 1, so every array slot is equally likely.
        /// </summary>
        static Color Pick(System.Random random, Color[] colours)
        {
            return colours[random.Next(colours.Length)];
        }

        /// <summary>
        /// The hull's own collider: one box on the root, derived from the hull's
        /// length, beam, freeboard and draft.
        /// </summary>
        static void HullCollider(GameObject root, float length, float beam, float freeboard, float draft)
        {
            // The box spans y from -draft up to freeboard and covers 95% of the length. Example:
            // sailboat of length 10 with freeboard 1.2 and draft 0.5 gives centre y 0.35, height
            // 1.7 and depth 9.5.
            var box = root.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, (freeboard - draft) * 0.5f, 0f);
            box.size = new Vector3(beam, freeboard + draft, length * 0.95f);
        }
        /// <summary>
        /// Two-sided triangle mesh cached by key: one mesh serves every boat of
        /// the same proportion.
        /// </summary>
        static Mesh TwoSided(string key, Vector3 a, Vector3 b, Vector3 c)
        {
            // The null test also catches a cached mesh that Unity has destroyed; such a mesh is
            // rebuilt and replaces the entry.
            if (SailCache.TryGetValue(key, out var existing) && existing != null) return existing;
            // The triangle is listed twice with opposite winding, once as a, b, c and once as a,
            // c, b. The sail therefore renders from both sides, and each copy gets its own normals
            // from RecalculateNormals.
            var mesh = MakeMesh("SeaTraffic " + key,
                new List<Vector3> { a, b, c, a, c, b },
                new List<int> { 0, 1, 2, 3, 4, 5 });
            // Keeps the shared mesh through Resources.UnloadUnusedAssets even when no boat uses it
            // at that moment.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            SailCache[key] = mesh;
            return mesh;
        }

        // ---------------- sailboat: hull, keel, coachroof, mast and a swinging rig
        public static GameObject BuildSailboat(Transform parent, System.Random random,
            out ShipShape shape, out List<LightPoint> lights)
        {
            // Three fixed lengths keep the number of distinct hull and sail meshes small, so the
            // caches serve most builds.
            float length = new[] { 8f, 10f, 12f }[random.Next(3)];
            // Beam is about a third of the length, rounded to 0.1 m so the F1 hull key stays
            // stable. Example: length 10 gives 3.3, freeboard 1.2, mast height 13 and mast foot
            // 1.5 m forward of centre.
            float beam = Mathf.Round(length * 0.33f * 10f) / 10f;
            float freeboard = 0.8f + 0.04f * length;
            var root = new GameObject("Sailboat");
            root.transform.SetParent(parent, false);
            var white = Lit(new Color(0.94f, 0.94f, 0.92f), 0.4f);
            var wood = Lit(new Color(0.55f, 0.40f, 0.26f), 0.2f);
            var dark = Lit(new Color(0.07f, 0.08f, 0.09f), 0.8f);
            var steel = Lit(new Color(0.75f, 0.77f, 0.80f), 0.6f, 0.6f);
            var sail = Lit(new Color(0.96f, 0.95f, 0.91f), 0.1f);

            // Draft 0.5 and bowStart 0.55: the hull narrows over the forward 45% of its length.
            var hullMeshes = Hull(length, beam, freeboard, 0.5f, 0.55f);
            Part(root.transform, "Hull", hullMeshes.hull,
                Lit(Pick(random, SailHulls), 0.5f), Vector3.zero, Vector3.one, collider: false);

            Part(root.transform, "Deck", hullMeshes.deck,
                wood, Vector3.zero, Vector3.one, collider: false);
            // The hull parts have collider false; this one box on the root stands in for the hull,
            // and the rig and cabin parts get no colliders.
            HullCollider(root, length, beam, freeboard, 0.5f);
            // The keel box spans y -2 to -0.5, and its bottom is the BottomY of -2 given in the
            // shape.
            Box(root.transform, "Keel", dark,
                new Vector3(0f, -1.25f, 0.02f * length), new Vector3(0.22f, 1.5f, 0.16f * length),
                collider: false);
            Box(root.transform, "Rudder", dark,
                new Vector3(0f, -0.9f, -0.42f * length), new Vector3(0.12f, 1.0f, 0.06f * length),
                collider: false);
            float mastForward = 0.10f * length + 0.5f, mastHeight = 1.3f * length;
            Box(root.transform, "Coachroof", white,
                new Vector3(0f, freeboard + 0.3f, 0f), new Vector3(beam * 0.56f, 0.6f, 0.32f * length), collider: false);
            // Slightly wider than the coachroof (0.565 vs 0.56 of the beam), so the dark band
            // shows through both sides instead of coinciding with them.
            Box(root.transform, "Cabin Windows", dark,
                new Vector3(0f, freeboard + 0.36f, 0f), new Vector3(beam * 0.565f, 0.18f, 0.32f * length * 0.7f), collider: false);
            Box(root.transform, "Mast", steel,
                new Vector3(0f, freeboard + mastHeight * 0.5f, mastForward),
                new Vector3(0.14f, mastHeight, 0.18f), collider: false);

            // The mainsail and boom hang on a pivot at the mast foot so the rig
            // can swing them.
            var main = new GameObject("Main");
            // The pivot sits at the mast foot on deck, so the boom and sail below are placed
            // relative to it and turn with it.
            main.transform.SetParent(root.transform, false);
            main.transform.localPosition = new Vector3(0f, freeboard, mastForward);
            // Example for length 10: 1.5 + 4 = 5.5 m, so the boom runs from the pivot to 5.5 m aft
            // of it.
            float foot = mastForward + 0.4f * length;   // boom length
            Box(main.transform, "Boom", steel, new Vector3(0f, 1f, -foot * 0.5f),
                new Vector3(0.1f, 0.12f, foot), collider: false);
            // Every vertex here follows from the length alone (mastHeight and foot derive from
            // it), so the length in the key is enough to share the mesh.
            var mainSail = TwoSided($"Mainsail {length:F0}",
                new Vector3(0f, 1.1f, -0.1f),                // tack
                new Vector3(0f, mastHeight * 0.96f, -0.1f),  // head
                new Vector3(0f, 1.1f, -foot + 0.1f));        // clew, out on the boom
            Part(main.transform, "Mainsail", mainSail, sail, Vector3.zero, Vector3.one, collider: false);

            // Jib, tacked at the bow.
            float tackZ = length * 0.5f - 0.2f, tackY = freeboard + Sheer(1f, length) + 0.2f;
            var jib = new GameObject("Jib");
            jib.transform.SetParent(root.transform, false);
            // The jib pivot sits at the tack: near the stem and above the sheered gunwale. Example
            // for length 10: z 4.8 and y 1.2 + 0.5 + 0.2 = 1.9.
            jib.transform.localPosition = new Vector3(0f, tackY, tackZ);
            // Vertices are relative to the tack. The head lands 0.15 m ahead of the mast at 82% of
            // its height, and the clew lies 8% past the mast's distance from the tack. Example for
            // length 10: the clew is 3.56 m aft of the tack, at z 1.24, behind the mast at 1.5.
            var jibSail = TwoSided($"Jib {length:F0}", Vector3.zero,
                new Vector3(0f, freeboard + mastHeight * 0.82f - tackY, mastForward - tackZ + 0.15f),
                new Vector3(0f, 0.5f, (mastForward - tackZ) * 1.08f));
            Part(jib.transform, "Jib Sail", jibSail, sail, Vector3.zero, Vector3.one, collider: false);

            // Runs after both pivots exist, because Init receives their transforms.
            root.AddComponent<SailRig>().Init(main.transform, jib.transform);

            // Sidelights sit 1 m aft of the bow at 42% of the beam out from the centreline.
            lights = new List<LightPoint>();
            Light(lights, LightKind.SidePort, -beam * 0.42f, freeboard + 0.35f, length * 0.5f - 1f);
            Light(lights, LightKind.SideStarboard, beam * 0.42f, freeboard + 0.35f, length * 0.5f - 1f);
            Light(lights, LightKind.Stern, 0f, freeboard + 0.5f, -length * 0.5f + 0.05f);
            // The anchor light goes 0.15 m above the mast top at freeboard + mastHeight.
            Light(lights, LightKind.Anchor, 0f, freeboard + mastHeight + 0.15f, mastForward);
            // BowZ adds the stem rake that HullMeshes gives the last station, min(0.06 * length,
            // 8), so the outline reaches the raked gunwale tip. TopY is the mast top.
            shape = new ShipShape { Length = length, Beam = beam,
                BowZ = length * 0.5f + Mathf.Min(0.06f * length, 8f), SternZ = -length * 0.5f,
                BottomY = -2f, TopY = freeboard + mastHeight };
            return root;
        }

        // ---------------- speedboat

        public static GameObject BuildSpeedboat(Transform parent, System.Random random,
            out ShipShape shape, out List<LightPoint> lights)
        {
            // Lengths 9 and 11 get the cuddy and the T-top arch; only 11 gets twin outboards.
            float length = new[] { 7f, 9f, 11f }[random.Next(3)];
            // Example: length 9 gives beam round(30.6) / 10 = 3.1 and freeboard 1.02.
            float beam = Mathf.Round(length * 0.34f * 10f) / 10f;
            float freeboard = 0.75f + 0.03f * length;
            var root = new GameObject("Speedboat");
            root.transform.SetParent(parent, false);
            var white = Lit(new Color(0.95f, 0.95f, 0.94f), 0.5f);
            var glass = Lit(new Color(0.10f, 0.14f, 0.18f), 0.95f);
            var dark = Lit(new Color(0.06f, 0.06f, 0.07f), 0.6f);
            var steel = Lit(new Color(0.78f, 0.80f, 0.82f), 0.7f, 0.7f);
            var seat = Lit(Pick(random, Upholstery), 0.2f);

            // The hull's draft is 0.45 and its bow narrows from halfway along the length.
            var hullMeshes = Hull(length, beam, freeboard, 0.45f, 0.5f);
            Part(root.transform, "Hull", hullMeshes.hull,
                Lit(Pick(random, SpeedHulls), 0.7f), Vector3.zero, Vector3.one, collider: false);
            Part(root.transform, "Deck", hullMeshes.deck,
                white, Vector3.zero, Vector3.one, collider: false);
            HullCollider(root, length, beam, freeboard, 0.45f);

            // Example for length 9: the console is centred at -0.45 and its front face is at
            // 0.045.
            float consoleZ = -0.05f * length;
            Box(root.transform, "Console", white,
                new Vector3(0f, freeboard + 0.45f, consoleZ),
                new Vector3(beam * 0.4f, 0.9f, 0.11f * length), collider: false);
            // Placed 0.1 m ahead of the console's front face at consoleZ + 0.055 * length and
            // tilted 35 degrees about the x axis; the rotation needs Part, since Box takes none.
            Part(root.transform, "Windscreen", Cube, glass,
                new Vector3(0f, freeboard + 1.05f, consoleZ + 0.055f * length + 0.1f),
                new Vector3(beam * 0.55f, 0.45f, 0.05f),
                Quaternion.Euler(-35f, 0f, 0f), collider: false);
            Box(root.transform, "Seats", seat,
                new Vector3(0f, freeboard + 0.22f, -0.24f * length),
                new Vector3(beam * 0.72f, 0.45f, 0.13f * length), collider: false);
            Box(root.transform, "Helm Seat", seat,
                new Vector3(0f, freeboard + 0.3f, consoleZ - 0.10f * length),
                new Vector3(beam * 0.45f, 0.6f, 0.6f), collider: false);
            // The cuddy windows are a hair wider than the cuddy (0.585 vs 0.58 of the beam), so
            // they show on both sides.
            if (length >= 9f) {
                Box(root.transform, "Cuddy", white,
                    new Vector3(0f, freeboard + 0.25f, 0.2f * length),
                    new Vector3(beam * 0.58f, 0.5f, 0.25f * length), collider: false);
                Box(root.transform, "Cuddy Windows", glass,
                    new Vector3(0f, freeboard + 0.3f, 0.2f * length),
                    new Vector3(beam * 0.585f, 0.15f, 0.15f * length), collider: false);
            }

            // T-top arch on the larger boats, a light pole on the small one.
            float archZ = length >= 9f ? -0.3f * length : -length * 0.5f + 0.4f;
            float topHeight;
            // Two posts at 40% of the beam either side, each 1.5 m tall, carry a top bar; the
            // all-round light goes 0.15 m above that bar.
            if (length >= 9f) {
                Box(root.transform, "Arch L", steel,
                    new Vector3(-beam * 0.4f, freeboard + 0.75f, archZ), new Vector3(0.08f, 1.5f, 0.08f), collider: false);
                Box(root.transform, "Arch R", steel,
                    new Vector3(beam * 0.4f, freeboard + 0.75f, archZ), new Vector3(0.08f, 1.5f, 0.08f), collider: false);
                Box(root.transform, "Arch Top", steel,
                    new Vector3(0f, freeboard + 1.5f, archZ), new Vector3(beam * 0.84f, 0.1f, 0.25f), collider: false);
                topHeight = freeboard + 1.65f;
            } else {
                // The small boat gets a single pole at the transom instead of the arch; archZ and
                // topHeight move to the pole so the all-round light sits at its tip.
                Box(root.transform, "Light Pole", steel,
                    new Vector3(0f, freeboard + 0.7f, -length * 0.5f + 0.4f),
                    new Vector3(0.05f, 1.4f, 0.05f), collider: false);
                archZ = -length * 0.5f + 0.4f;
                topHeight = freeboard + 1.45f;
            }

            // Outboards on the transom: twin motors on the largest boat.
            int motors = length >= 11f ? 2 : 1;
            // Each outboard hangs 0.25 m behind the transom. Its aft face at -length / 2 - 0.5 is
            // the SternZ given in the shape.
            for (int m = 0; m < motors; m++) {
                float x = motors == 1 ? 0f : (m == 0 ? -0.35f : 0.35f);
                Box(root.transform, "Outboard", dark,
                    new Vector3(x, 0.25f, -length * 0.5f - 0.25f), new Vector3(0.42f, 1.05f, 0.5f), collider: false);
            }

            // Lights are listed in the same local frame as the parts, so their positions follow
            // the arch or pole chosen above.
            lights = new List<LightPoint>();
            Light(lights, LightKind.AllRound, 0f, topHeight, archZ);
            Light(lights, LightKind.SidePort, -beam * 0.4f, freeboard + 0.25f, length * 0.5f - 0.8f);
            Light(lights, LightKind.SideStarboard, beam * 0.4f, freeboard + 0.25f, length * 0.5f - 0.8f);
            // SternZ reaches past the transom to cover the outboards.
            shape = new ShipShape { Length = length, Beam = beam, BowZ = length * 0.5f + Mathf.Min(0.06f * length, 8f), SternZ = -length * 0.5f - 0.5f,
                BottomY = -0.85f, TopY = topHeight + 0.1f };
            return root;
        }

        // ---------------- jet-ski

        public static GameObject BuildJetSki(Transform parent, System.Random random,
            out ShipShape shape, out List<LightPoint> lights)
        {
            var root = new GameObject("Jet Ski");
            root.transform.SetParent(parent, false);
            // One body colour feeds the hull, the hood and the darker deck material, so all three
            // always match.
            Color body = Pick(random, JetSkiColours);
            var hullMat = Lit(body, 0.8f);
            // Colour times 0.75 gives a darker shade of the body colour for the deck.
            var deckMat = Lit(body * 0.75f, 0.6f);
            var dark = Lit(new Color(0.06f, 0.06f, 0.07f), 0.4f);
            var vest = Lit(Pick(random, Vests), 0.3f);
            var skin = Lit(new Color(0.8f, 0.62f, 0.48f), 0.3f);

            // The jet-ski has a single size, so every jet-ski shares one cached hull mesh pair.
            var hullMeshes = Hull(3.0f, 1.2f, 0.45f, 0.3f, 0.45f);
            Part(root.transform, "Hull", hullMeshes.hull,
                hullMat, Vector3.zero, Vector3.one, collider: false);
            Part(root.transform, "Deck", hullMeshes.deck,
                deckMat, Vector3.zero, Vector3.one, collider: false);
            HullCollider(root, 3.0f, 1.2f, 0.45f, 0.3f);
            Box(root.transform, "Seat", dark, new Vector3(0f, 0.6f, -0.35f),
                new Vector3(0.42f, 0.24f, 1.1f), collider: false);
            Box(root.transform, "Hood", hullMat, new Vector3(0f, 0.65f, 0.55f),
                new Vector3(0.7f, 0.36f, 0.6f), collider: false);
            Box(root.transform, "Handlebar", dark, new Vector3(0f, 1.0f, 0.35f),
                new Vector3(0.75f, 0.06f, 0.06f), collider: false);
            // The rider's torso is a cube leaned 22 degrees about the x axis; the arms use the
            // same Part call with an 18 degree lean.
            Part(root.transform, "Rider", Cube, vest, new Vector3(0f, 1.13f, -0.2f),
                new Vector3(0.42f, 0.55f, 0.26f), Quaternion.Euler(22f, 0f, 0f), collider: false);
            Box(root.transform, "Head", skin, new Vector3(0f, 1.52f, -0.04f),
                new Vector3(0.2f, 0.24f, 0.22f), collider: false);
            Part(root.transform, "Arm L", Cube, skin, new Vector3(-0.24f, 1.17f, 0.10f),
                new Vector3(0.09f, 0.09f, 0.5f), Quaternion.Euler(18f, 0f, 0f), collider: false);
            Part(root.transform, "Arm R", Cube, skin, new Vector3(0.24f, 1.17f, 0.10f),
                new Vector3(0.09f, 0.09f, 0.5f), Quaternion.Euler(18f, 0f, 0f), collider: false);
            Box(root.transform, "Leg L", dark, new Vector3(-0.22f, 0.75f, -0.30f),
                new Vector3(0.14f, 0.14f, 0.55f), collider: false);
            Box(root.transform, "Leg R", dark, new Vector3(0.22f, 0.75f, -0.30f),
                new Vector3(0.14f, 0.14f, 0.55f), collider: false);

            // The all-round light is aft of the seat, and the sidelights are forward at the hood
            // sides.
            lights = new List<LightPoint>();
            Light(lights, LightKind.AllRound, 0f, 0.9f, -0.9f);
            Light(lights, LightKind.SidePort, -0.35f, 0.75f, 0.75f);
            Light(lights, LightKind.SideStarboard, 0.35f, 0.75f, 0.75f);
            // The numbers follow the fixed hull: half of 3 plus the 0.18 stem rake, a draft of
            // 0.3, and TopY just above the rider's head at 1.64.
            shape = new ShipShape { Length = 3f, Beam = 1.2f, BowZ = 1.5f + Mathf.Min(0.06f * 3f, 8f), SternZ = -1.5f,
                BottomY = -0.3f, TopY = 1.65f };
            return root;
        }

        // ---------------- fishing boat: hull + wheelhouse + mast, outriggers and gantry

        public static GameObject BuildFishingBoat(Transform parent, System.Random random,
            out ShipShape shape, out List<LightPoint> lights)
        {
            // Example for length 15: beam 5.4, freeboard 1.85, wheelhouse centred at z 2.25, 3.3
            // deep and 2.97 wide.
            float length = new[] { 12f, 15f, 18f }[random.Next(3)];
            float beam = Mathf.Round(length * 0.36f * 10f) / 10f;
            float freeboard = 1.4f + 0.03f * length;
            var root = new GameObject("Fishing Boat");
            root.transform.SetParent(parent, false);
            var white = Lit(new Color(0.92f, 0.92f, 0.9f), 0.3f);
            var dark = Lit(new Color(0.07f, 0.08f, 0.09f), 0.8f);
            var orange = Lit(Pick(random, GearColours), 0.3f);
            var green = Lit(new Color(0.12f, 0.30f, 0.20f), 0.1f);

            // The draft of 1.5 is also the BottomY given in the shape.
            var hullMeshes = Hull(length, beam, freeboard, 1.5f, 0.62f);
            Part(root.transform, "Hull", hullMeshes.hull,
                Lit(Pick(random, FishingHulls), 0.3f), Vector3.zero, Vector3.one, collider: false);
            Part(root.transform, "Deck", hullMeshes.deck,
                Lit(new Color(0.40f, 0.40f, 0.38f), 0.15f), Vector3.zero, Vector3.one, collider: false);
            HullCollider(root, length, beam, freeboard, 1.5f);
            // 0.06 wider than the beam so the strake stands proud of both hull sides.
            Box(root.transform, "Rubbing Strake", white,
                new Vector3(0f, freeboard - 0.3f, -0.05f * length), new Vector3(beam + 0.06f, 0.2f, 0.6f * length), collider: false);
            // The wheelhouse sits forward of midships at 15% of the length.
            float houseZ = 0.15f * length, houseDepth = 0.22f * length, houseWide = 0.55f * beam;
            // The positional true is the collider flag, so the wheelhouse gets its own box
            // collider besides the hull box.
            Box(root.transform, "Wheelhouse", white,
                new Vector3(0f, freeboard + 1.05f, houseZ), new Vector3(houseWide, 2.1f, houseDepth), true);
            // The side windows are 0.04 wider than the house so they show on both sides; the front
            // windows sit 0.02 ahead of the front face.
            Box(root.transform, "Wheelhouse Windows", dark,
                new Vector3(0f, freeboard + 1.5f, houseZ), new Vector3(houseWide + 0.04f, 0.55f, houseDepth * 0.85f), collider: false);
            Box(root.transform, "Front Windows", dark,
                new Vector3(0f, freeboard + 1.5f, houseZ + houseDepth * 0.5f + 0.02f),
                new Vector3(houseWide * 0.85f, 0.55f, 0.06f), collider: false);
            Box(root.transform, "Wheelhouse Roof", white,
                new Vector3(0f, freeboard + 2.16f, houseZ), new Vector3(houseWide * 1.1f, 0.12f, houseDepth * 1.08f), collider: false);

            // houseTop is the roof top, rounded to 2.2 (2.16 plus half of 0.12 is 2.22). The mast
            // stands on it and reaches houseTop + 3.2, the shape's TopY, with the obstruction light
            // 0.05 m below the tip.
            float houseTop = freeboard + 2.2f;
            // The mast stands just aft of the wheelhouse centre. Example for length 15: 2.25 - 0.3
            // = 1.95.
            float mastZ = houseZ - 0.02f * length;
            Box(root.transform, "Mast", orange,
                new Vector3(0f, houseTop + 1.6f, mastZ), new Vector3(0.16f, 3.2f, 0.16f), collider: false);
            // Outriggers angled 35 degrees out to each side.
            float outSpan = 0.45f * length;
            // s runs -1 then 1, once per side, mirroring the x offset, direction and rotation.
            for (int s = -1; s <= 1; s += 2) {
                // Base of the outrigger above deck, 30% of the beam out from the centreline.
                Vector3 outB = new Vector3(s * 0.30f * beam, freeboard + 2.3f, 0.05f * length);
                // 0.61086524 rad is the 35 degrees named above; this unit vector runs along the
                // boom from its base.
                Vector3 outDir = new Vector3(s * Mathf.Sin(0.61086524f), Mathf.Cos(0.61086524f), 0f);
                // Rotating the cube's y axis by -35 * s degrees about z gives outDir. With the
                // centre half a span along outDir, the boom's lower end sits at outB.
                Part(root.transform, "Outrigger", Cube, orange,
                    outB + outDir * outSpan * 0.5f, new Vector3(0.12f, outSpan, 0.12f),
                    Quaternion.Euler(0f, 0f, -35f * s), collider: false);
            }
            // The net drum sits on deck aft of midships, and the gantry at -0.42 of the length
            // stands near the stern.
            Box(root.transform, "Net Drum", green, new Vector3(0f, freeboard + 0.55f, -0.28f * length),
                new Vector3(0.5f * beam, 1.1f, 1.1f), collider: false);

            // Each leg spans freeboard to freeboard + 3, and the crossbar sits on top of them.
            float gantryZ = -0.42f * length;
            Box(root.transform, "Gantry L", orange, new Vector3(-0.38f * beam, freeboard + 1.5f, gantryZ),
                new Vector3(0.22f, 3f, 0.22f), collider: false);
            Box(root.transform, "Gantry R", orange, new Vector3(0.38f * beam, freeboard + 1.5f, gantryZ),
                new Vector3(0.22f, 3f, 0.22f), collider: false);
            Box(root.transform, "Gantry Top", orange, new Vector3(0f, freeboard + 3f, gantryZ),
                new Vector3(0.8f * beam, 0.22f, 0.22f), collider: false);

            // The obstruction light is 0.05 below the mast tip and the all-round light 0.75 below
            // that; the sidelights are 0.05 outboard of the wheelhouse sides.
            lights = new List<LightPoint>();
            Light(lights, LightKind.Obstruction, 0f, houseTop + 3.15f, mastZ);
            Light(lights, LightKind.AllRound, 0f, houseTop + 2.4f, mastZ);
            Light(lights, LightKind.SidePort, -houseWide * 0.5f - 0.05f, freeboard + 1.6f, houseZ);
            Light(lights, LightKind.SideStarboard, houseWide * 0.5f + 0.05f, freeboard + 1.6f, houseZ);
            Light(lights, LightKind.Stern, 0f, freeboard + 0.6f, -length * 0.5f + 0.1f);
            // Deck lights hang just under the gantry crossbar, whose underside is at freeboard +
            // 2.89.
            Light(lights, LightKind.Deck, -0.30f * beam, freeboard + 2.85f, gantryZ);
            Light(lights, LightKind.Deck, 0.30f * beam, freeboard + 2.85f, gantryZ);
            // 0.1 m ahead of the wheelhouse front face, so the lamps sit in front of the front
            // windows.
            float lampZ = houseZ + houseDepth * 0.5f + 0.10f;
            Light(lights, LightKind.Accommodation, -houseWide * 0.25f, freeboard + 1.5f, lampZ);
            Light(lights, LightKind.Accommodation, houseWide * 0.25f, freeboard + 1.5f, lampZ);
            // TopY is the mast tip at houseTop + 3.2.
            shape = new ShipShape { Length = length, Beam = beam,
                BowZ = length * 0.5f + Mathf.Min(0.06f * length, 8f), SternZ = -length * 0.5f,
                BottomY = -1.5f, TopY = houseTop + 3.2f };
            return root;
        }

        // ---------------- ferry: double-ended hull, car deck and passenger deck ----

        public static GameObject BuildFerry(Transform parent, System.Random random,
            out ShipShape shape, out List<LightPoint> lights)
        {
            // The ferry has one fixed size and its only random draw is the hull colour.
            var root = new GameObject("Ferry");
            root.transform.SetParent(parent, false);
            // 88m double-ended car ferry: coloured hull, white car deck and
            // passenger deck, a bridge, funnel, ramp and lifeboats at each end.
            Color hullColour = Pick(random, FerryHulls);
            // Vertical stack: hull to 5.5, car deck 5.5 to carTop 10.5, passenger deck 10.5 to
            // 13.5, bridges 13.5 to 15.9.
            var white = Lit(new Color(0.94f, 0.94f, 0.92f), 0.35f);
            var dark = Lit(new Color(0.08f, 0.10f, 0.13f), 0.9f);
            var black = Lit(new Color(0.15f, 0.15f, 0.16f), 0.3f);
            var orange = Lit(new Color(0.95f, 0.45f, 0.08f), 0.4f);
            // Lit caches by colour, so hullMat and the hull's own Lit call below return the same
            // material.
            var hullMat = Lit(hullColour, 0.35f);

            // Hull of 88 by 17, freeboard 5.5, draft 4; each end tapers over its last 18% of the
            // length.
            var hullMeshes = SymmetricHull(88f, 17f, 5.5f, 4f, 0.18f);
            Part(root.transform, "Hull", hullMeshes.hull,
                Lit(hullColour, 0.35f), Vector3.zero, Vector3.one, collider: false);
            Part(root.transform, "Deck", hullMeshes.deck,
                Lit(new Color(0.35f, 0.36f, 0.38f), 0.15f), Vector3.zero, Vector3.one, collider: false);
            HullCollider(root, 88f, 17f, 5.5f, 4f);
            float carTop = 10.5f;
            // The car deck box sits on the hull's flat gunwale at 5.5. Its collider, the passenger
            // deck's and the bridges' come on top of the hull box.
            Box(root.transform, "Car Deck", white,
                new Vector3(0f, 8f, 0f), new Vector3(15.98f, 5f, 88f * 0.78f), collider: true);
            // The band and the window boxes are a little wider than the box they decorate, so they
            // show on both sides.
            Box(root.transform, "Car Deck Band", hullMat,
                new Vector3(0f, 6.7f, 0f), new Vector3(16.065f, 0.8f, 88f * 0.7f), collider: false);
            // 49.28 m of passenger deck centred on midships.
            float midshipLength = 88f * 0.56f;

            Box(root.transform, "Passenger Deck", white,
                new Vector3(0f, carTop + 1.5f, 0f),
                new Vector3(14.62f, 3f, midshipLength), collider: true);
            // The side windows run 93% of the deck length; the End Windows box is narrower but
            // 0.05 longer at each end, so it shows only on the end faces.
            Box(root.transform, "Windows", dark,
                new Vector3(0f, carTop + 1.7f, 0f),
                new Vector3(14.705f, 1.1f, midshipLength * 0.93f), collider: false);
            // Windows across both ends of the passenger deck
            Box(root.transform, "End Windows", dark,
                new Vector3(0f, carTop + 1.7f, 0f),
                new Vector3(10.2f, 1.1f, midshipLength + 0.1f), collider: false);

            // A bridge at each end, with a funnel, a ramp and lifeboats.
            float bridgeEnd = midshipLength * 0.5f - 2.5f;
            // e runs -1 then 1, placing each end's parts at mirrored z.
            for (int e = -1; e <= 1; e += 2) {
                // At 18.2 m the bridge is wider than the 17 m hull, and that width is the Beam
                // given in the shape.
                Box(root.transform, "Bridge", white,
                    new Vector3(0f, carTop + 4.2f, e * bridgeEnd),
                    new Vector3(18.2f, 2.4f, 5f), collider: true);
                Box(root.transform, "Bridge Windows", dark,
                    new Vector3(0f, carTop + 4.4f, e * bridgeEnd), new Vector3(13.6f, 0.9f, 5.1f), collider: false);
                // The funnels stand at ±8.8 m and the lifeboats at ±13.2 m.
                float funnelZ = e * 0.10f * 88f;
                Box(root.transform, "Funnel", white, new Vector3(0f, carTop + 5f, funnelZ),
                    new Vector3(2.6f, 4f, 3.6f), collider: false);
                Box(root.transform, "Funnel Band", hullMat, new Vector3(0f, carTop + 6.2f, funnelZ),
                    new Vector3(2.65f, 1.2f, 3.65f), collider: false);
                // Car ramp at each end of the car deck.
                Box(root.transform, "Ramp", black, new Vector3(0f, 7.5f, e * 34.37f), new Vector3(8.5f, 4f, 0.2f), collider: false);
                // Lifeboats on both sides.
                for (int side = -1; side <= 1; side += 2) {
                    Box(root.transform, "Lifeboat", orange,
                        new Vector3(side * 8.46f, carTop + 1.9f, e * 0.15f * 88f), new Vector3(2.1f, 1.2f, 7f), collider: false);
                }
            }
            // The mast rises from the passenger deck top at 13.5 to 20.5, the TopY of the shape.
            float mastTop = carTop + 3f + 7f;
            Box(root.transform, "Mast", white, new Vector3(0f, carTop + 3f + 3.5f, 0f),
                new Vector3(0.35f, 7f, 0.35f), collider: false);

            lights = new List<LightPoint>();
            // The second masthead and both sidelights sit only on the +z bridge and the stern
            // light at -z, so the lights mark +z as the bow of this symmetric hull.
            Light(lights, LightKind.Masthead, 0f, mastTop + 0.3f, 0f);
            Light(lights, LightKind.Masthead, 0f, carTop + 5.6f, bridgeEnd);
            Light(lights, LightKind.SidePort, -9.15f, carTop + 4.6f, bridgeEnd);
            Light(lights, LightKind.SideStarboard, 9.15f, carTop + 4.6f, bridgeEnd);
            // -34.62 is 0.3 m beyond the -z end of the 68.64 m car deck.
            Light(lights, LightKind.Stern, 0f, carTop - 0.5f, -34.62f);
            Light(lights, LightKind.Anchor, 0f, carTop + 0.8f, 88f * 0.45f);
            Light(lights, LightKind.Anchor, 0f, carTop + 0.5f, -88f * 0.45f);
            // Cabin lights every 6m along both sides of the passenger deck.
            float from = -midshipLength * 0.44f, to = midshipLength * 0.44f;
            // Example: from -21.68 to 21.68 in 6 m steps gives z = -21.68, -15.68, ..., 20.32,
            // eight lights per side. The 0.01 allowance absorbs float error in the running sum so
            // a light meant to land on 'to' is not dropped.
            for (float f = from; f <= to + 0.01f; f += 6f) {
                Light(lights, LightKind.Accommodation, -7.46f, carTop + 1.7f, f);
                Light(lights, LightKind.Accommodation, 7.46f, carTop + 1.7f, f);
            }
            // End lights go 0.15 m beyond each end face of the passenger deck, and deck lights go
            // over the car deck ends.
            for (int e = -1; e <= 1; e += 2) {
                Light(lights, LightKind.Accommodation, -3f, carTop + 1.7f, e * (midshipLength * 0.5f + 0.15f));
                Light(lights, LightKind.Accommodation, 3f, carTop + 1.7f, e * (midshipLength * 0.5f + 0.15f));
                Light(lights, LightKind.Deck, -5.1f, carTop + 0.6f, e * 88f * 0.36f);
                Light(lights, LightKind.Deck, 5.1f, carTop + 0.6f, e * 88f * 0.36f);
            }

            // BowZ and SternZ are exactly half the length, because SymmetricHull adds no rake.
            shape = new ShipShape { Length = 88f, Beam = 18.2f, BowZ = 44f, SternZ = -44f,
                BottomY = -4f, TopY = mastTop };
            return root;
        }

        // Hull that tapers alike at both ends, for double-ended ships.
        // hull = closed shell, deck = the deck surface between the gunwales.
        static (Mesh hull, Mesh deck) SymmetricHull(float length, float beam, float freeboard, float draft, float ends)
        {
            // Each parameter is rounded in the key, so dimensions that print the same share one
            // mesh pair.
            string key = string.Format("sym {0:F0} {1:F1} {2:F1} {3:F1} {4:F2}", length, beam, freeboard, draft, ends);
            if (HullCache.TryGetValue(key, out var cached) && cached.hull != null && cached.deck != null) return cached;

            // 24 segments give 25 cross-sections from the -z end to the +z end.
            const int Stations = 24;
            var sections = new List<Vector3[]>();
            for (int i = 0; i <= Stations; i++) {
                float u = i / (float)Stations;
                float z = -length / 2f + u * length;
                // Distance from the nearer end as a fraction of the length, so both halves taper
                // alike.
                float fromEnd = Mathf.Min(u, 1f - u);
                float half = beam / 2f;
                // Example with ends 0.18: at the tip taper is 1 and the beam falls to its 30%
                // floor; at fromEnd 0.09 taper is 0.5 and half the beam is scaled by about 0.77.
                if (fromEnd < ends) {
                    float taper = (ends - fromEnd) / ends;
                    half *= Mathf.Max(0.3f, 1f - 0.7f * Mathf.Pow(taper, 1.6f));
                }
                // Within the outer 9% the keel rises, to 60% of the draft at the tip; elsewhere it
                // is at the full draft.
                float keel = -draft * (fromEnd < ends * 0.5f ? 0.6f + 0.4f * fromEnd / (ends * 0.5f) : 1f);
                // Six points per section, port to starboard: gunwale, waterline at 97% of the
                // half-beam, bilge at 70% at keel depth, then the mirror. The sheer stays flat at
                // the freeboard.
                sections.Add(new[] {
                    new Vector3(-half, freeboard, z), new Vector3(-half * 0.97f, 0f, z), new Vector3(-half * 0.7f, keel, z),
                    new Vector3(half * 0.7f, keel, z), new Vector3(half * 0.97f, 0f, z), new Vector3(half, freeboard, z),
                });
            }

            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Quads join points k and k+1 of neighbouring sections for k from 0 to 4. The
            // gunwale-to-gunwale gap stays open here and is covered by the deck mesh.
            for (int i = 0; i < Stations; i++) {
                var a = sections[i];
                var b = sections[i + 1];
                // A centreline point at mid-height between neighbouring sections, which AddQuad
                // uses to face every panel outward.
                var inside = new Vector3(0f, (freeboard - draft) * 0.5f, (a[0].z + b[0].z) * 0.5f);
                for (int k = 0; k < 5; k++)
                    AddQuad(verts, tris, a[k], a[k + 1], b[k + 1], b[k], inside);
            }
            // Close both ends.
            foreach (int end in new[] { 0, Stations }) {
                // Each end is closed by a fan of six triangles around a centre point, the last one
                // wrapping from the starboard gunwale back to the port gunwale.
                var section = sections[end];
                // The reference point lies 5 m inside the hull, so each end face points outward
                // along z.
                float inward = end == 0 ? 5f : -5f;
                // The fan centre sits on the centreline halfway between gunwale and bilge height.
                var centre = new Vector3(0f, (section[0].y + section[2].y) * 0.5f, section[0].z);
                var inside = new Vector3(0f, 0f, section[0].z + inward);
                for (int k = 0; k < 6; k++)
                    AddTriangle(verts, tris, centre, section[k], section[(k + 1) % 6], inside);
            }
            var hull = MakeMesh("SeaTraffic Ferry Hull", verts, tris);

            // The deck is a separate mesh so it can take its own material; its quads span the two
            // gunwales of neighbouring sections.
            var deckVerts = new List<Vector3>();
            var deckTris = new List<int>();
            for (int i = 0; i < Stations; i++) {
                var a = sections[i];
                var b = sections[i + 1];
                // With the reference point 10 m below, every deck quad faces upward.
                AddQuad(deckVerts, deckTris, a[0], a[5], b[5], b[0],
                    new Vector3(0f, freeboard - 10f, (a[0].z + b[0].z) * 0.5f));
            }
            var deck = MakeMesh("SeaTraffic Ferry Deck", deckVerts, deckTris);
            // Keeps both meshes through Resources.UnloadUnusedAssets while they sit in HullCache.
            hull.hideFlags = HideFlags.DontUnloadUnusedAsset;
            deck.hideFlags = HideFlags.DontUnloadUnusedAsset;
            HullCache[key] = (hull, deck);
            return (hull, deck);
        }

        static Shader FindShader(string name)
        {
            // Shader.Find returns null for a shader it cannot find, which leads to the search
            // below.
            var shader = Shader.Find(name);
            if (shader == null)
                shader = Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s != null && s.name == name);
            return shader;
        }

        /// <summary>
        /// Shared lit material for a colour: URP Lit, else URP Simple Lit, else Standard.
        /// </summary>
        public static Material Lit(Color color, float smoothness = 0.25f, float metallic = 0f)
        {
            // The key holds the formatted colour, smoothness and metallic, so colours that print
            // the same share one material.
            string key = string.Format("lit {0} {1} {2}", color, smoothness, metallic);
            if (Materials.TryGetValue(key, out var cached) && cached != null) return cached;
            // Only a URP shader is kept in _lit; the Standard fallback is looked up again for each
            // new material.
            if (_lit == null)
                _lit = FindShader("Universal Render Pipeline/Lit") ?? FindShader("Universal Render Pipeline/Simple Lit");
            var shader = _lit != null ? _lit : Shader.Find("Standard");
            // Building any ship fails here when none of the three shaders can be found.
            if (shader == null)
                throw new InvalidOperationException("no lit shader found for the built-in ship models");
            var material = new Material(shader);
            material.name = "SeaTraffic " + key;
            // Each property is set only when the shader declares it; any property a shader lacks
            // keeps its default.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.color = color;
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            // Lets renderers sharing a mesh and one of these materials be GPU instanced.
            material.enableInstancing = true;
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Materials[key] = material;
            return material;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            // The primitive is created only to borrow its built-in mesh. DestroyImmediate removes
            // the object and its collider, while the shared mesh remains.
            var go = GameObject.CreatePrimitive(type);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(go);
            return mesh;
        }

        public static Mesh Cube
        {
            get
            {
                // Unity's cube is 1 m on each side around the origin, so a part's scale equals its
                // size and its position equals its centre.
                if (_cube == null) _cube = PrimitiveMesh(PrimitiveType.Cube);
                return _cube;
            }
        }

        static GameObject Part(Transform parent, string name, Mesh mesh, Material material,
            Vector3 position, Vector3 scale, Quaternion? rotation = null, bool collider = true)
        {
            // Parenting with worldPositionStays false makes position, rotation and scale local to
            // the parent.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            // Scale applies along the part's own axes, so a rotated part keeps its given size
            // along the tilted directions.
            go.transform.localRotation = rotation ?? Quaternion.identity;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            // The collider is added after the mesh is assigned, so Unity sizes the BoxCollider to
            // that mesh.
            if (collider) go.AddComponent<BoxCollider>();
            return go;
        }

        static GameObject Box(Transform parent, string name, Material material,
            Vector3 centre, Vector3 size, bool collider = true)
        {
            // Axis-aligned cube part: the centre becomes localPosition and the size becomes
            // localScale.
            return Part(parent, name, Cube, material, centre, size, null, collider);
        }

        // Adds a triangle wound to face away from 'inside'.
        static void AddTriangle(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
        {
            // The normal follows the a, b, c order. When it points toward 'inside', b and c are
            // stored in swapped order so the face points away.
            Vector3 normal = Vector3.Cross(b - a, c - a);
            Vector3 centroid = (a + b + c) / 3f;
            // Each triangle gets three new vertices that no other triangle shares, so
            // RecalculateNormals gives flat, faceted shading.
            int start = v.Count;
            v.Add(a);
            if (Vector3.Dot(normal, centroid - inside) >= 0f) {
                v.Add(b);
                v.Add(c);
            } else {
                v.Add(c);
                v.Add(b);
            }
            t.Add(start);
            t.Add(start + 1);
            t.Add(start + 2);
        }

        /// <summary>
        /// Splits a, b, c, d into triangles a-b-c and a-c-d, each wound separately, so the corners
        /// only need to go round the quad in order.
        /// </summary>
        static void AddQuad(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside)
        {
            AddTriangle(v, t, a, b, c, inside);
            AddTriangle(v, t, a, c, d, inside);
        }

        // Box without a bottom face, for batched container stacks.
        static void AddBox(List<Vector3> v, List<int> t, Vector3 centre, Vector3 size)
        {
            // h holds the half-extents; P picks a corner by the sign of each axis.
            Vector3 h = size * 0.5f;
            Vector3 P(int sx, int sy, int sz) => centre + new Vector3(sx * h.x, sy * h.y, sz * h.z);
            // Five faces, +z, -z, +x, -x and top, each facing away from the box centre. The
            // underside is not built because containers rest on the deck or on each other.
            AddQuad(v, t, P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), centre);
            AddQuad(v, t, P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), centre);
            AddQuad(v, t, P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), centre);
            AddQuad(v, t, P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), centre);
            AddQuad(v, t, P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), centre);
        }

        static Mesh MakeMesh(string name, List<Vector3> v, List<int> t)
        {
            var mesh = new Mesh { name = name };
            // Meshes over 65000 vertices switch to 32-bit indices, since 16-bit indices reach only
            // 65535.
            if (v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            // Normals come from the winding that AddTriangle chose, and bounds are recomputed for
            // culling.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Single-ended hull: the beam narrows from 'bowStart' to a raked stem,
        // the sheer rises toward the bow and the stern is a closed transom.
        static void HullMeshes(float length, float beam, float freeboard, float draft, float bowStart,
            out Mesh hull, out Mesh deck)
        {
            // 28 segments give 29 cross-sections from the transom at u = 0 to the stem at u = 1.
            const int Stations = 28;
            var sections = new List<Vector3[]>();
            var gunwales = new List<(Vector3 port, Vector3 starboard)>();
            for (int i = 0; i <= Stations; i++) {
                float u = i / (float)Stations;
                float z = -length / 2f + u * length;
                float half = beam / 2f;
                // Ahead of bowStart the half-beam shrinks by 1 - t^1.7, down to a 2% floor at the
                // stem. Example with bowStart 0.55 at u 0.775: t is 0.5 and the beam is about 69%
                // of full.
                if (u > bowStart) {
                    float t = (u - bowStart) / (1f - bowStart);
                    half *= Mathf.Max(0.02f, 1f - Mathf.Pow(t, 1.7f));
                } else if (u < 0.06f) {
                    half *= 0.86f + 0.14f * u / 0.06f;
                }
                // The gunwale height rises with the sheer over the forward part of the hull.
                float top = freeboard + Sheer(u, length);
                float keel = -draft;
                // Over the last 10% the keel rises to a quarter of the draft at the stem.
                if (u > 0.9f)
                    keel *= 1f - 0.75f * (u - 0.9f) / 0.1f;
                // Only the final station gets rake: its gunwale points move forward by min(0.06 *
                // length, 8) while the waterline and keel points stay put, which leans the stem.
                // Example: length 10 gives 0.6, and length 200 reaches the 8 m cap.
                float rake = u >= 0.999f ? Mathf.Min(0.06f * length, 8f) : 0f;
                sections.Add(new[] {
                    new Vector3(-half, top, z + rake), new Vector3(-half * 0.97f, 0f, z), new Vector3(-half * 0.7f, keel, z),
                    new Vector3(half * 0.7f, keel, z), new Vector3(half * 0.97f, 0f, z), new Vector3(half, top, z + rake),
                });
                // The gunwale points, rake included, are kept for building the deck mesh below.
                gunwales.Add((new Vector3(-half, top, z + rake), new Vector3(half, top, z + rake)));
            }

            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < Stations; i++) {
                var a = sections[i];
                var b = sections[i + 1];
                var inside = new Vector3(0f, (freeboard - draft) * 0.5f, (a[0].z + b[0].z) * 0.5f);
                for (int k = 0; k < 5; k++)
                    AddQuad(verts, tris, a[k], a[k + 1], b[k + 1], b[k], inside);
            }
            // The transom at u = 0 is closed by a six-triangle fan. The reference point 5 m
            // forward makes it face aft.
            var transom = sections[0];
            var inward = new Vector3(0f, 0f, transom[0].z + 5f);
            var transomCentre = new Vector3(0f, (transom[0].y + transom[2].y) * 0.5f, transom[0].z);
            for (int k = 0; k < 6; k++)
                AddTriangle(verts, tris, transomCentre, transom[k], transom[(k + 1) % 6], inward);
            hull = MakeMesh("SeaTraffic Hull", verts, tris);

            var deckVerts = new List<Vector3>();
            var deckTris = new List<int>();
            // Deck quads join the port and starboard gunwales of neighbouring sections, so the
            // deck follows the sheer and the rake.
            for (int i = 0; i < Stations; i++) {
                var (port, starboard) = gunwales[i];
                var (nextPort, nextStarboard) = gunwales[i + 1];
                // Taking the reference point 10 m below the local gunwale makes each quad face
                // upward even where the sheer climbs.
                var below = new Vector3(0f, port.y - 10f, (port.z + nextPort.z) * 0.5f);
                AddQuad(deckVerts, deckTris, port, starboard, nextStarboard, nextPort, below);
            }
            deck = MakeMesh("SeaTraffic Deck", deckVerts, deckTris);
        }

        static (Mesh hull, Mesh deck) Hull(float length, float beam, float freeboard, float draft, float bowStart)
        {
            // The key rounds length to whole metres, beam, freeboard and draft to 0.1 and bowStart
            // to 0.01; builds whose values print alike share one mesh pair.
            string key = string.Format("{0:F0} {1:F1} {2:F1} {3:F1} {4:F2}", length, beam, freeboard, draft, bowStart);
            if (HullCache.TryGetValue(key, out var cached) && cached.hull != null && cached.deck != null) return cached;
            // Builds only on a cache miss or when a cached mesh has been destroyed.
            HullMeshes(length, beam, freeboard, draft, bowStart, out var hull, out var deck);
            hull.hideFlags = HideFlags.DontUnloadUnusedAsset;
            deck.hideFlags = HideFlags.DontUnloadUnusedAsset;
            HullCache[key] = (hull, deck);
            return (hull, deck);
        }

        static float Range(System.Random random, float min, float max)
        {
            // Uniform float from min up to, but not including, max.
            return min + (float)random.NextDouble() * (max - min);
        }

        // Rise of the sheerline over the forward 35% of the hull.
        static float Sheer(float u, float length)
        {
            // The rise is zero up to 65% of the length, then grows with the square of the distance
            // toward the bow, up to min(0.05 * length, 6) at the stem. Example: length 10 at u = 1
            // rises 0.5; length 200 rises the capped 6.
            if (u <= 0.65f) return 0f;
            return Mathf.Pow((u - 0.65f) / 0.35f, 2f) * Mathf.Min(0.05f * length, 6f);
        }

        // ---------------- cargo ship: hull, aft accommodation and container
        // stacks batched into one mesh per container colour.

        public static GameObject BuildCargoShip(Transform parent, System.Random random, float scale,
            out ShipShape shape)
        {
            // Lengths come out in 10 m steps from 150 to 230. The two end values are reached from
            // half-width intervals, so each is half as likely as the others.
            float length = Mathf.Round(Range(random, 150f, 230f) / 10f) * 10f;
            // Example: length 200 gives beam 29. The house is then centred at -68 and is 28 high,
            // with its front at -60.5 and a width of 20.88.
            float beam = Mathf.Round(length * 0.145f);
            // The scale has a 0.25 floor. It shrinks only the Model child, so all geometry below
            // is laid out at full size and only the shape is multiplied by it.
            scale = Mathf.Max(0.25f, scale);
            var root = new GameObject("Cargo Ship");
            root.transform.SetParent(parent, false);
            var model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            model.transform.localScale = Vector3.one * scale;

            // Freeboard 9 and draft 10; the deck line at 9 is the base height for the house,
            // funnel and containers.
            var hullMeshes = Hull(length, beam, 9f, 10f, 0.78f);
            var hullMat = Lit(Pick(random, HullColours), 0.35f);
            Part(model.transform, "Hull", hullMeshes.hull, hullMat, Vector3.zero, Vector3.one, collider: false);
            Part(model.transform, "Deck", hullMeshes.deck,
                Lit(new Color(0.30f, 0.16f, 0.12f), 0.15f), Vector3.zero, Vector3.one, collider: false);
            // The band spans -0.43 to 0.26 of the length, inside the aft 6% stern narrowing and
            // the bow taper that begins at 0.28 of the length.
            Box(model.transform, "Boot Top", Lit(new Color(0.55f, 0.12f, 0.10f), 0.2f),
                new Vector3(0f, -0.2f, -length * 0.085f), new Vector3(beam * 0.975f, 1.4f, length * 0.69f), collider: false);
            // The collider goes on Model rather than the root, so it scales with the geometry.
            HullCollider(model, length, beam, 9f, 10f);

            float stern = -length / 2f;
            var white = Lit(new Color(0.92f, 0.92f, 0.9f), 0.3f);
            var glass = Lit(new Color(0.08f, 0.10f, 0.12f), 0.9f);
            float houseZ = stern + 32f;
            float houseHeight = 20f + length * 0.04f;
            float houseFront = houseZ + 7.5f;
            float houseWide = beam * 0.72f;
            Box(model.transform, "Accommodation", white,
                new Vector3(0f, 9f + houseHeight / 2f, houseZ), new Vector3(houseWide, houseHeight, 15f), true);
            // Window rows sit every 2.9 m from 12.5 up to 1.5 m below the house top. Example:
            // height 28 gives rows at 12.5, 15.4 and so on up to 32.8, eight in all.
            for (float y = 12.5f; y < 9f + houseHeight - 1.5f; y += 2.9f) {
                Box(model.transform, "Windows", glass,
                    new Vector3(0f, y, houseFront + 0.05f), new Vector3(houseWide * 0.8f, 0.9f, 0.2f), collider: false);
            }
            // The bridge sits on the house roof, 1.5 m wider than the beam so its wings overhang,
            // and its front is flush with the house front.
            float bridgeY = 9f + houseHeight + 1.6f;
            Box(model.transform, "Bridge", white,
                new Vector3(0f, bridgeY, houseFront - 3.5f), new Vector3(beam + 1.5f, 3.2f, 7f), true);
            Box(model.transform, "Bridge Windows", glass,
                new Vector3(0f, bridgeY + 0.3f, houseFront + 0.05f), new Vector3(beam * 0.9f, 1.3f, 0.2f), collider: false);

            // The funnel is 8 deep and stands behind the house, with its front face 1 m inside the
            // house's back face at houseZ - 7.5.
            float funnelZ = houseZ - 7.5f - 4f + 1f;
            float funnelTop = 9f + houseHeight + 7f;
            // A random container colour for the funnel band, drawn before any container.
            Color band = Pick(random, ContainerColours);
            Box(model.transform, "Funnel", Lit(new Color(0.15f, 0.15f, 0.16f), 0.25f),
                new Vector3(0f, (9f + funnelTop) / 2f, funnelZ), new Vector3(6f, funnelTop - 9f, 8f), true);
            Box(model.transform, "Funnel Band", Lit(band, 0.25f),
                new Vector3(0f, funnelTop - 4f, funnelZ), new Vector3(6.1f, 3f, 8.1f), collider: false);
            Box(model.transform, "Mast", Lit(new Color(0.85f, 0.65f, 0.15f), 0.25f),
                new Vector3(0f, bridgeY + 1.6f + 4f, houseFront - 4f), new Vector3(0.5f, 8f, 0.5f), collider: false);
            Box(model.transform, "Radar", Lit(new Color(0.2f, 0.2f, 0.22f), 0.25f),
                new Vector3(0f, bridgeY + 1.6f + 6f, houseFront - 4f), new Vector3(4f, 0.4f, 0.6f), collider: false);

            // The forecastle's height follows the sheer at its own position. Example for length
            // 200: u is 0.93, the sheer is 3.84, and the box centre sits at 14.04.
            float foreZ = length / 2f - 14f;
            Box(model.transform, "Forecastle", white,
                new Vector3(0f, 9f + Sheer((foreZ + length / 2f) / length, length) + 1.2f, foreZ),
                new Vector3(beam * 0.3f, 3f, 6f), true);

            // Container bays between the accommodation and the forecastle,
            // narrowing where the bow does; 7% of the stacks stay empty.
            float holdStart = houseFront + 2f;
            // The hold ends 1 m aft of the forecastle's aft face at length / 2 - 17.
            float holdEnd = length / 2f - 18f;
            // Containers go in columns 2.52 m apart, at least two. Example for beam 29: floor(27.5
            // / 2.52) = 10.
            int columns = Mathf.Max(2, Mathf.FloorToInt((beam - 1.5f) / 2.52f));
            // One vertex and index list pair per container colour, so each colour becomes a single
            // mesh.
            var batches = ContainerColours.Select(_ => (new List<Vector3>(), new List<int>())).ToArray();
            // Starting at the deck height 9 leaves stackTop unchanged when no container is placed,
            // which the collider test below relies on.
            float stackTop = 9f;
            // Rows of 12.2 m containers at a 13.1 m pitch, each one fitting wholly between
            // holdStart and holdEnd. Example for length 200: ten rows from z -52.4 to 65.5.
            for (float z = holdStart + 6.1f; z + 6.1f <= holdEnd; z += 13.099999f) {
                float u = (z + length / 2f) / length;
                // Ahead of 72% of the length each 5% of length costs two columns, with at least
                // two kept. Example: u 0.8275 gives ceil(2.15) = 3, so 10 - 6 = 4 columns.
                int across = u > 0.72f ? Mathf.Max(2, columns - 2 * Mathf.CeilToInt((u - 0.72f) * 20f)) : columns;
                for (int column = 0; column < across; column++) {
                    // Columns are centred on the keel line. Example with 4 columns: x = -3.78,
                    // -1.26, 1.26 and 3.78.
                    float x = (column - (across - 1) / 2f) * 2.52f;
                    // 7% of stacks are empty and the rest are 2 to 5 high. Draws come in a fixed
                    // order (emptiness, height, then a colour for each container), so the same
                    // Random state gives the same load.
                    int tiers = random.NextDouble() < 0.07 ? 0 : 2 + random.Next(4);
                    for (int tier = 0; tier < tiers; tier++) {
                        var batch = batches[random.Next(batches.Length)];
                        // The first tier sits on the sheered deck with 0.1 m clearance. Tiers are
                        // 2.65 apart, leaving 0.05 between 2.6 m boxes.
                        float y = 9f + Sheer(u, length) + 0.1f + 1.3f + tier * 2.6499999f;
                        AddBox(batch.Item1, batch.Item2, new Vector3(x, y, z), new Vector3(2.44f, 2.6f, 12.2f));
                        stackTop = Mathf.Max(stackTop, y + 1.3f);
                    }
                }
            }

            var containers = new GameObject("Containers");
            containers.transform.SetParent(model.transform, false);
            // Each non-empty colour batch becomes one mesh with one renderer; empty batches are
            // skipped.
            for (int i = 0; i < batches.Length; i++) {
                if (batches[i].Item1.Count == 0) continue;
                var mesh = MakeMesh("SeaTraffic Containers", batches[i].Item1, batches[i].Item2);
                // These meshes are not cached; each is attached to its own part through OwnedMesh.
                Part(containers.transform, "Containers " + i, mesh, Lit(ContainerColours[i], 0.2f, 0.1f),
                    Vector3.zero, Vector3.one, collider: false).AddComponent<OwnedMesh>().Mesh = mesh;
            }
            // A single box over the whole hold is added only when at least one container raised
            // stackTop above the deck. Its width covers the widest rows.
            if (stackTop > 9.5f) {
                var box = containers.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, (9f + stackTop) / 2f, (holdStart + holdEnd) / 2f);
                box.size = new Vector3(columns * 2.52f, stackTop - 9f, holdEnd - holdStart);
            }

            // Every outline value is multiplied by the Model scale. The mast top sits at 9 +
            // houseHeight + 11.2, just under TopY.
            shape = new ShipShape { Length = length * scale, Beam = beam * scale,
                BowZ = (length / 2f + Mathf.Min(0.06f * length, 8f)) * scale, SternZ = stern * scale,
                BottomY = -10f * scale, TopY = (9f + houseHeight + 11.5f) * scale };
            return root;
        }

        // ---------------- patrol boat

        public static GameObject BuildPatrolBoat(Transform parent, System.Random random, out ShipShape shape)
        {
            // The patrol boat has one fixed size in one grey scheme; random is not drawn from.
            var root = new GameObject("Patrol Boat");
            root.transform.SetParent(parent, false);
            var grey = Lit(new Color(0.46f, 0.50f, 0.53f), 0.3f);
            var darkGrey = Lit(new Color(0.30f, 0.33f, 0.35f), 0.25f);
            var glass = Lit(new Color(0.07f, 0.08f, 0.09f), 0.8f);

            // Length 42, beam 7.6, freeboard 3.2, draft 2.2, with the bow narrowing from 62% of
            // the length.
            var hullMeshes = Hull(42f, 7.6f, 3.2f, 2.2f, 0.62f);
            Part(root.transform, "Hull", hullMeshes.hull, grey, Vector3.zero, Vector3.one, collider: false);
            Part(root.transform, "Deck", hullMeshes.deck, darkGrey, Vector3.zero, Vector3.one, collider: false);
            HullCollider(root, 42f, 7.6f, 3.2f, 2.2f);
            // The deckhouse stands on the deck at 3.2 and reaches 6.6; the bridge sits on it, set
            // forward.
            Box(root.transform, "Deckhouse", grey, new Vector3(0f, 4.9f, 1f), new Vector3(5.472f, 3.4f, 13f), true);
            Box(root.transform, "Bridge", grey, new Vector3(0f, 7.6000004f, 3.5f), new Vector3(4.56f, 2.2f, 5f), true);
            Box(root.transform, "Bridge Windows", glass,
                new Vector3(0f, 7.8999996f, 6.02f), new Vector3(3.8f, 0.9f, 0.1f), collider: false);
            Box(root.transform, "Mast", darkGrey, new Vector3(0f, 11.7f, 1.5f), new Vector3(0.35f, 7f, 0.35f), collider: false);
            Box(root.transform, "Radar", darkGrey, new Vector3(0f, 13.7f, 1.5f), new Vector3(2.6f, 0.3f, 0.5f), collider: false);
            Box(root.transform, "Gun Turret", grey, new Vector3(0f, 4.2f, 12.5f), new Vector3(2.4f, 1.6f, 2.8f), true);
            Box(root.transform, "Gun Barrel", darkGrey,
                new Vector3(0f, 4.45f, 15.4f), new Vector3(0.28f, 0.28f, 3.4f), collider: false);
            // Both launchers share a 12 degree tilt about the x axis.
            var launcherTilt = Quaternion.Euler(-12f, 0f, 0f);
            Part(root.transform, "Launcher L", Cube, darkGrey,
                new Vector3(-1.6f, 4.3f, -11f), new Vector3(1.1f, 1.1f, 6f), launcherTilt, true);
            Part(root.transform, "Launcher R", Cube, darkGrey,
                new Vector3(1.6f, 4.3f, -11f), new Vector3(1.1f, 1.1f, 6f), launcherTilt, true);

            // BowZ 23.5 is about half of 42 plus the rake min(0.06 * 42, 8) = 2.52.
            shape = new ShipShape { Length = 42f, Beam = 7.6f, BowZ = 23.5f, SternZ = -21f,
                BottomY = -2.2f, TopY = 14.2f };
            return root;
        }

        // ---------------- tug

        public static GameObject BuildTug(Transform parent, System.Random random, out ShipShape shape)
        {
            // The tug has one fixed size; its only random draw is the hull colour.
            var root = new GameObject("Tug");
            root.transform.SetParent(parent, false);
            var hullMat = Lit(Pick(random, TugHullColours), 0.3f);
            var white = Lit(new Color(0.92f, 0.92f, 0.9f), 0.3f);
            var dark = Lit(new Color(0.07f, 0.08f, 0.09f), 0.8f);
            var rubber = Lit(new Color(0.12f, 0.12f, 0.12f), 0.1f);
            var buff = Lit(new Color(0.8f, 0.62f, 0.25f), 0.25f);

            // Length 32, beam 10, freeboard 2.6, draft 3.5, with the bow narrowing from 60% of the
            // length.
            var hullMeshes = Hull(32f, 10f, 2.6f, 3.5f, 0.6f);
            Part(root.transform, "Hull", hullMeshes.hull, hullMat, Vector3.zero, Vector3.one, collider: false);
            Part(root.transform, "Deck", hullMeshes.deck,
                Lit(new Color(0.32f, 0.30f, 0.28f), 0.15f), Vector3.zero, Vector3.one, collider: false);
            // The fender band tops out at the 2.6 freeboard and is 0.5 wider than the beam, so it
            // stands proud of both sides.
            Box(root.transform, "Fender", rubber,
                new Vector3(0f, 2.1999998f, -1.5f), new Vector3(10.5f, 0.8f, 25.6f), collider: false);
            HullCollider(root, 32f, 10f, 2.6f, 3.5f);
            Box(root.transform, "Deckhouse", white, new Vector3(0f, 4.2f, 3f), new Vector3(6.2f, 3.2f, 11f), true);
            Box(root.transform, "Wheelhouse", white, new Vector3(0f, 7f, 5f), new Vector3(5.5f, 2.6f, 5f), true);
            // The windows sit 0.05 ahead of the wheelhouse front face at 7.5.
            Box(root.transform, "Wheelhouse Windows", dark,
                new Vector3(0f, 7.2f, 7.55f), new Vector3(5f, 1.1f, 0.1f), collider: false);
            Box(root.transform, "Stack L", buff, new Vector3(-1.3f, 7.2f, -1.5f), new Vector3(1.1f, 3.2f, 1.6f), collider: false);
            Box(root.transform, "Stack R", buff, new Vector3(1.3f, 7.2f, -1.5f), new Vector3(1.1f, 3.2f, 1.6f), collider: false);
            Box(root.transform, "Mast", dark, new Vector3(0f, 10.2f, 4.5f), new Vector3(0.3f, 3.6f, 0.3f), collider: false);
            // The towing bitt sits on the aft deck, 10 m behind midships.
            Box(root.transform, "Towing Bitt", dark,
                new Vector3(0f, 3.1999998f, -10f), new Vector3(1.4f, 1.2f, 1f), collider: false);

            // BowZ is about 16 + 1.92. TopY 12 is the top of the mast, 10.2 + 1.8.
            shape = new ShipShape { Length = 32f, Beam = 10f, BowZ = 17.9f, SternZ = -16f,
                BottomY = -3.5f, TopY = 12f };
            return root;
        }
    }
}
