/*
 * Computes the ship-local positions and kinds of a ship's lights. Build sorts a ship into a role
 * from its model, display name and length. It then probes the decks through a cache and places
 * navigation, superstructure and deck lights around a bridge house, which comes from the probe or
 * is estimated from hull proportions. ProbeOf keeps successful probes in a static cache shared by
 * every ship, so later hulls with the same model and rounded shape reuse one survey. ForGameShip
 * works on its own from a bounding box and sea level, with no probe or role.
 */
using System.Collections.Generic;
using UnityEngine;
using static SeaTraffic.ShipFactory;

namespace SeaTraffic
{
    internal static class ShipLightLayout
    {
        /// <summary>
        /// Keyed by model, probe grid size and hull shape, and shared across all ships and calls.
        /// </summary>
        private static readonly Dictionary<string, DeckProbe> ProbeCache =
            new Dictionary<string, DeckProbe>();
        private enum Role { Cargo, Carrier, Warship, Small, Generic }

        private struct LayoutState
        {
            public List<LightPoint> points;
        }

        /// <summary>
        /// Procedural or unnamed models are probed fresh on every call, while named models check
        /// the cache first. Shape values go into the key at two decimals, so hulls that differ by
        /// less than that share one entry. Only probes with Ok set are stored, so a failed probe is
        /// run again next time.
        /// </summary>
        private static DeckProbe ProbeOf(Ship ship, int along, int across)
        {
            string model = ship.Model;
            if (string.IsNullOrEmpty(model) || ShipFactory.IsProcedural(model))
                return ship.ProbeDecks(along, across);
            ShipShape sh = ship.Shape;
            string key = model + "|" + along + "|" + across + "|" +
                         sh.Length.ToString("F2") + "|" + sh.Beam.ToString("F2") + "|" +
                         sh.BowZ.ToString("F2") + "|" + sh.SternZ.ToString("F2") + "|" +
                         sh.BottomY.ToString("F2") + "|" + sh.TopY.ToString("F2");
            if (ProbeCache.TryGetValue(key, out DeckProbe cached)) return cached;
            DeckProbe probe = ship.ProbeDecks(along, across);
            if (probe.Ok) ProbeCache[key] = probe;
            return probe;
        }

        public static List<LightPoint> Build(Ship ship)
        {
            // A precomputed plan wins outright, and a copy is returned so callers cannot alter the
            // ship's own list.
            if (ship.LightPlan != null) return new List<LightPoint>(ship.LightPlan);
            var state = new LayoutState();   // all mutable state lives here (no allocation)
            ShipShape sh = ship.Shape;
            string model = ship.Model ?? "";
            string name = ship.DisplayName ?? "";
            Role role;
            // Order matters: a carrier match on the model beats every other test, and any hull
            // under 60 long is Small even if its model is Cargo. The warship test is a
            // case-sensitive match on the display name.
            if (model.IndexOf("Carrier", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                model.IndexOf("USSTiny", System.StringComparison.OrdinalIgnoreCase) >= 0)
                role = Role.Carrier;
            else if (sh.Length < 60f) role = Role.Small;
            else if (model.Equals("Cargo", System.StringComparison.OrdinalIgnoreCase)) role = Role.Cargo;
            else if (name.Contains("Destroyer") || name.Contains("Submarine") || name.Contains("Attack"))
                role = Role.Warship;
            else role = Role.Generic;

            bool flight = role == Role.Carrier;
            // Carriers get a wider grid, 13 across instead of 9, which feeds the flight-deck edge
            // lights below.
            DeckProbe probe = ProbeOf(ship, 18, flight ? 13 : 9);
            state.points = new List<LightPoint>();

            float L = sh.Length, B = sh.Beam, stern = sh.SternZ;
            // Without a probe, deck height falls back to the shape's deck but not below 1. A
            // probe's top is raised to at least one unit above the deck.
            float deckY = probe.Ok ? probe.DeckY : Mathf.Max(1f, sh.DeckY);
            float topY = probe.Ok ? Mathf.Max(probe.TopY, deckY + 1f) : sh.TopY;

            // Bridge reference: house center, bridge front, half-extent, house side.
            float hcx, hcz, hiZ, hwHalf, hXMin;
            float hDeck;
            // Probe house bounds are 2D, with x across the hull and y along it, so their y values
            // become z positions here.
            if (probe.Ok && probe.HouseFound)
            {
                hcx = (probe.HouseMin.x + probe.HouseMax.x) * 0.5f;
                hcz = (probe.HouseMin.y + probe.HouseMax.y) * 0.5f;
                hiZ = probe.HouseMax.y;
                hwHalf = Mathf.Max(1f, (probe.HouseMax.x - probe.HouseMin.x) * 0.5f);
                hXMin = probe.HouseMin.x;
                hDeck = probe.HouseTop;
            }
            else
            {
                // The estimated house is a narrow island offset toward +x at 0.3 of the beam on
                // carriers. Cargo houses sit aft at 12% of length and all others at 55%. For
                // example, a cargo ship with L=200 and stern=-100 gets hcz=-76 and bridge front
                // hiZ=-68.
                hcx = flight ? (B * 0.3f) : 0f;
                hcz = role == Role.Cargo ? stern + 0.12f * L : stern + 0.55f * L;
                hiZ = hcz + 0.04f * L;
                hwHalf = flight ? B * 0.08f : B * 0.35f;
                hXMin = hcx - hwHalf;
                hDeck = topY;
            }
            // Height of the house top above the deck, at least 1. It scales the heights of windows
            // and sidelights.
            float hPerch = Mathf.Max(1f, hDeck - deckY);

            // Navigation lights: mastheads from the top of the ship, side,
            // stern and anchor lights from the deck.
            if (L >= 50f)
            {
                // Hulls of 50 and over get the full set, so hulls between 50 and 60 long get full
                // navigation lights but Small-style superstructure lights.
                AddLight(LightKind.Masthead, hcx, topY + 0.6f, hcz, ref state);                // masthead over the house
                if (!flight)
                    AddLight(LightKind.Masthead, 0f, deckY + Mathf.Max(4f, 0.45f * (topY - deckY)), stern + 0.82f * L, ref state); // forward masthead
                // sidelights, no further forward than the bridge front
                float flankY = deckY + 0.7f * hPerch;
                // Keeps the sidelights half a unit aft of the bridge front and within 90% of the
                // length. In the example above, min(-68.5, 80) gives -68.5.
                float flankZ = Mathf.Min(hiZ - 0.5f, stern + 0.9f * L);
                AddLight(LightKind.SidePort, -B * 0.5f - 0.2f, flankY, flankZ, ref state);
                AddLight(LightKind.SideStarboard, B * 0.5f + 0.2f, flankY, flankZ, ref state);
                AddLight(LightKind.Stern, 0f, deckY + 1.5f, stern - 0.2f, ref state);
                // bow anchor light
                AddLight(LightKind.Anchor, 0f, deckY + Mathf.Min(8f, 0.3f * (topY - deckY) + 2f), stern + 0.95f * L, ref state);
                // stern anchor light
                AddLight(LightKind.Anchor, 0f, deckY + Mathf.Min(6f, 0.2f * (topY - deckY) + 1.5f), stern + 0.03f * L, ref state);
            }
            else
            {
                // small ships: single masthead
                AddLight(LightKind.Masthead, hcx, topY + 0.3f, hcz, ref state);
                // On small ships the sidelights sit at 60% of length, and the anchor light shares
                // the masthead's position.
                AddLight(LightKind.SidePort, -B * 0.5f - 0.1f, deckY + 0.8f, stern + 0.6f * L, ref state);
                AddLight(LightKind.SideStarboard, B * 0.5f + 0.1f, deckY + 0.8f, stern + 0.6f * L, ref state);
                AddLight(LightKind.Stern, 0f, deckY + 0.8f, stern - 0.1f, ref state);
                AddLight(LightKind.Anchor, hcx, topY + 0.3f, hcz, ref state);
            }

            // Superstructure lighting
            if (role == Role.Cargo || role == Role.Generic)
            {
                // Accommodation windows on the house front
                int accCols = (hwHalf * 2f > 12f) ? 3 : 2;
                // The grid widens to 3 columns for houses over 12 wide and to 3 rows for perches
                // over 12 high.
                int accRows = (hPerch > 12f) ? 3 : 2;
                for (int c = 0; c < accCols; c++)
                    for (int rr = 0; rr < accRows; rr++)
                    {
                        // Columns are centred on the house. With 2 columns and hwHalf 10 the
                        // spacing is 7, giving offsets of -3.5 and +3.5.
                        float x = hcx + (c - (accCols - 1) * 0.5f) * (hwHalf * 1.4f / accCols);
                        // Rows span 0.3 to 0.85 of the perch: 2 rows give 0.3 and 0.85, and 3 rows
                        // add 0.575.
                        float y = deckY + (0.3f + 0.55f * rr / Mathf.Max(1, accRows - 1)) * hPerch;
                        // Windows sit 0.4 ahead of the bridge front.
                        AddLight(LightKind.Accommodation, x, y, hiZ + 0.4f, ref state);
                    }
                // bridge wings
                for (int side = -1; side <= 1; side += 2)
                {
                    // Two lights on each side, just outboard of the house edge and level with the
                    // house centre along the hull.
                    AddLight(LightKind.Accommodation, hcx + side * (hwHalf + 0.4f), deckY + 0.45f * hPerch, hcz, ref state);
                    AddLight(LightKind.Accommodation, hcx + side * (hwHalf + 0.4f), deckY + 0.75f * hPerch, hcz, ref state);
                }
            }
            else if (role == Role.Carrier)
            {
                // island windows on the inboard side
                for (int rr = 0; rr < 3; rr++)
                {
                    // Three stations along the island, at its centre and one either side, spaced
                    // by 30% of the house length but at least 3.
                    float y = hcz + (rr - 1) * Mathf.Max(3f, (probe.HouseMax.y - probe.HouseMin.y) * 0.3f);
                    // Placed just past the island's low-x side, at two heights.
                    AddLight(LightKind.Accommodation, hXMin - 0.3f, deckY + 0.45f * hPerch, y, ref state);
                    AddLight(LightKind.Accommodation, hXMin - 0.3f, deckY + 0.7f * hPerch, y, ref state);
                }
                // Floods stand 6% of the length fore and aft of the island centre.
                AddLight(LightKind.Flood, hXMin - 0.5f, deckY + 0.3f * hPerch, hcz + 0.06f * L, ref state);
                AddLight(LightKind.Flood, hXMin - 0.5f, deckY + 0.3f * hPerch, hcz - 0.06f * L, ref state);
                // obstruction
                AddLight(LightKind.Obstruction, hcx, topY + 0.5f, hcz, ref state);
            }
            else
            {
                // Small/warship: two lights on the house front
                AddLight(LightKind.Accommodation, hcx - hwHalf * 0.4f, deckY + 0.5f * hPerch, hiZ + 0.3f, ref state);
                AddLight(LightKind.Accommodation, hcx + hwHalf * 0.4f, deckY + 0.5f * hPerch, hiZ + 0.3f, ref state);
            }

            // Flight deck edges.
            if (flight && probe.Ok)
            {
                // Each probed station along the flight deck gets a light just inside each edge.
                // Stations whose left edge is NaN are skipped.
                for (int i = 0; i < probe.EdgeZ.Length; i++)
                {
                    if (float.IsNaN(probe.EdgeLeft[i])) continue;
                    float z = probe.EdgeZ[i];
                    AddLight(LightKind.DeckEdge, probe.EdgeLeft[i] + 0.4f, deckY + 0.3f, z, ref state);
                    AddLight(LightKind.DeckEdge, probe.EdgeRight[i] - 0.4f, deckY + 0.3f, z, ref state);
                    // Centreline lights go only on even-numbered stations and only aft of
                    // midships.
                    if (i % 2 == 0 && z < stern + 0.5f * L)
                        AddLight(LightKind.DeckEdge, (probe.EdgeLeft[i] + probe.EdgeRight[i]) * 0.5f, deckY + 0.2f, z, ref state);
                }
            }
            else if (role == Role.Cargo || role == Role.Generic)
            {
                // Cargo and generic hulls get paired floods at 35, 55 and 75 percent of length.
                // Warships get none, and a carrier whose probe failed gets no deck lights at all.
                foreach (float fraction in new float[] { 0.35f, 0.55f, 0.75f })
                {
                    AddLight(LightKind.Deck, -B * 0.45f, deckY + 2f, stern + fraction * L, ref state);
                    AddLight(LightKind.Deck, B * 0.45f, deckY + 2f, stern + fraction * L, ref state);
                }
            }
            else if (role == Role.Small && ship.Docked)
            {
                // A small ship gets this single deck light only while docked.
                AddLight(LightKind.Deck, 0f, deckY + 1.5f, stern + 0.2f * L, ref state);
            }

            return state.points;
        }

        /// <summary>
        /// Appends one point of the given kind in ship-local coordinates.
        /// </summary>
        private static void AddLight(LightKind kind, float x, float y, float z, ref LayoutState state)
        {
            state.points.Add(new LightPoint { Local = new Vector3(x, y, z), Kind = kind });
        }

        // Game ships: fixed local-space layout from the hull bounds.
        // Heights relative to sea level: anchor lights fore and aft,
        // accommodation amidships, deck floods, and an obstruction light
        // on tall hulls.
        public static List<LightPoint> ForGameShip(Bounds local, float seaY)
        {
            var pts = new List<LightPoint>();
            // The long axis is whichever horizontal size is larger. Equal sizes count as running
            // along z.
            bool alongX = local.size.x > local.size.z;
            Vector3 Axis(float t, float y) => alongX
                ? new Vector3(local.center.x + t, y, local.center.z)
                : new Vector3(local.center.x, y, local.center.z + t);
            // Lights reach 45% of the length either side of the bounds centre.
            float len = (alongX ? local.size.x : local.size.z) * 0.45f;
            float topY = local.max.y;
            // Base height is 30% of the height above the sea, clamped to 2 through 25. For
            // example, a top at 40 over sea level 0 gives gy 12.
            float gy = seaY + Mathf.Clamp(0.3f * (topY - seaY), 2f, 25f);
            pts.Add(new LightPoint { Local = Axis(len, gy + 4f), Kind = LightKind.Anchor });   // foretop mast
            pts.Add(new LightPoint { Local = Axis(-len, gy + 3f), Kind = LightKind.Anchor });  // sternpost
            // Halfway between gy and the top, and at least 1 above gy. Continuing the example, 12
            // + 14 gives 26.
            float deckY = gy + 0.5f * Mathf.Max(2f, topY - gy);
            pts.Add(new LightPoint { Local = Axis(-len * 0.15f, deckY), Kind = LightKind.Accommodation });
            pts.Add(new LightPoint { Local = Axis(0f, deckY), Kind = LightKind.Accommodation });
            pts.Add(new LightPoint { Local = Axis(len * 0.15f, deckY), Kind = LightKind.Accommodation });
            pts.Add(new LightPoint { Local = Axis(-len * 0.5f, gy + 2f), Kind = LightKind.Deck });
            pts.Add(new LightPoint { Local = Axis(len * 0.5f, gy + 2f), Kind = LightKind.Deck });
            // Only hulls rising more than 25 above the sea get the obstruction light over the top.
            if (topY - seaY > 25f)
                pts.Add(new LightPoint { Local = Axis(0, topY + 0.5f), Kind = LightKind.Obstruction });
            return pts;
        }
    }
}
