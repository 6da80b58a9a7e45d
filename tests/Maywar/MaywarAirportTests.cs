// 012 Maywar, part 2: the Cochran copy on the airport plateau and the roads. The island sits at its default spot, so
// the group frame (SP1's island frame) is moved by (2864, 0, -7406); the copy is centred at (70375, 165, -32875) of it,
// turned 205 degrees. Cochran's runways lie in his airport frame as the stand-in game builds them (4L-22R along
// x = -38.9, 4R-22L along x = 99, 18-36 diagonal).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests.Maywar
{
    public class MaywarAirportTests
    {
        // The parts these tests install (with the ones they read).
        static readonly string[] Parts = { "Maywar", "ClassicIslands.Core" };

        // Over runway 21L's start point, 200 m up.
        const string OverAirport = "craft Jet at 73988 365 -38765 heading 205 speed 0";

        const string Guid = MaywarTests.Guid, Fast = MaywarTests.Fast;

        static Transform Clone() => MaywarTests.Clone();
        static Transform Copy() => Clone().Find("Maywar_CochranCopy");
        static T Named<T>(Transform root, string name) where T : Component
            => root.GetComponentsInChildren<T>(true).FirstOrDefault(c => c.name == name);

        // The island placed and every tile worked, roads built.
        static void Worked(TestGame game)
        {
            game.Do(Fast, "scene flight", OverAirport);
            MaywarTests.RunUntil(game, "Maywar Island: all loading work done.");
        }

        // The ground's world height under a world point, from the tile it lies on.
        static float Ground(Vector3 p)
        {
            var tile = TestGame.All<Terrain>().Single(t => t.terrainData.name.StartsWith("Maywar_Terrain") &&
                p.x >= t.transform.position.x && p.x < t.transform.position.x + t.terrainData.size.x &&
                p.z >= t.transform.position.z && p.z < t.transform.position.z + t.terrainData.size.z);
            return tile.transform.position.y + tile.SampleHeight(p);
        }

        // Maywar's road publisher, as other parts find it in the registry.
        static Type Provider()
        {
            var maywar = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;
            return ((List<Type>)AppDomain.CurrentDomain.GetData("Valdaren.RoadNetworks")).Single(t => t.Assembly == maywar);
        }

        static object Published(string member) => Provider().GetProperty(member, BindingFlags.Public | BindingFlags.Static).GetValue(null);

        [Fact]
        public void Cochran_copy_is_placed_on_the_plateau_stripped_flattened_and_renumbered()
        {
            using var game = new TestGame(parts: Parts);
            game.Do(Fast, "scene flight");
            var cochran = Resources.Load<GameObject>(StandIn.FlightWorld.CochranVisual).transform;
            int cochranLines = Named<MeshFilter>(cochran, "RunwayCochranLines").sharedMesh.triangles.Length;
            game.Do(OverAirport, "run 1");

            Transform copy = Copy();
            Assert.Equal(70375f, copy.localPosition.x);
            Assert.Equal(165f, copy.localPosition.y);
            Assert.Equal(-32875f, copy.localPosition.z);
            Assert.Equal(205f, copy.localEulerAngles.y, 3);
            // Networked, spawner and discoverable scripts gone; the networked prop with its object, the others' objects kept.
            Assert.Empty(copy.GetComponentsInChildren<MonoBehaviour>(true));
            Assert.Null(copy.Find("Cochran(Clone)/Fuel Truck"));
            Assert.NotNull(copy.Find("Cochran(Clone)/Aircraft Spawner"));
            Assert.Contains(game.Log, l => l.Contains("removed Cochran-only parts: DiscoverableAreaScript x1, NetworkedAreaItemScript (object) x1, " +
                                                      "NetworkedAreaScript x1, NetworkFlightObjectSpawnerClientScript x1, NetworkObject x2, RandomSpawnerScript x1"));
            // The skirt 0.6 m down is lifted to 2 cm under the pad; Cochran's own mesh keeps it.
            Assert.Equal(-0.02f, Named<MeshFilter>(copy, "RunwayCochran").sharedMesh.vertices.Min(v => v.y));
            Assert.Equal(-0.6f, Named<MeshFilter>(cochran, "RunwayCochran").sharedMesh.vertices.Min(v => v.y));
            // 4L, 22R, 4R, 22L, 18, 36 (140 glyph pixels of two triangles) became 21L, 3R, 21R, 3L, 34, 16 (134 pixels).
            Mesh lines = Named<MeshFilter>(copy, "RunwayCochranLines").sharedMesh;
            Assert.Equal(cochranLines - 6 * 2 * 3, lines.triangles.Length);
            Assert.Contains(game.Log, l => l.Contains("runway numbers repainted (21L, 3R, 21R, 3L, 34, 16;"));
        }

        [Fact]
        public void Ground_is_levelled_under_the_copy_and_kept_clear_of_trees()
        {
            using var game = new TestGame(parts: Parts);
            Worked(game);
            Transform copy = Copy();
            // Under runway 4L-22R's centre line: 0.3 m below the pavement; on the grass beside the runways: the pad.
            Assert.InRange(Ground(copy.TransformPoint(new Vector3(-38.9f, 0f, 600f))), 164.6f, 164.9f);
            Assert.InRange(Ground(copy.TransformPoint(new Vector3(-700f, 0f, 800f))), 164.95f, 165.05f);
            Assert.Equal(2, game.Log.Count(l => l.Contains("Maywar airport: levelled ") && l.Contains(" to the 165 m pad")));
            Assert.Single(Directory.GetFiles(Path.Combine(game.Host.GameRoot, "BepInEx", "cache", "ClassicIslands", "MaywarIsland"), "AirportGrid_*.bin"));
            // No tree stands on the copy: a ray down at each tree meets none of its colliders.
            foreach (Terrain tile in TestGame.All<Terrain>().Where(t => t.terrainData.name.StartsWith("Maywar_Terrain")))
                foreach (TreeInstance tree in tile.terrainData.treeInstances)
                {
                    Vector3 at = tile.transform.position + Vector3.Scale(tree.position, tile.terrainData.size);
                    if (Physics.Raycast(new Vector3(at.x, 400f, at.z), Vector3.down, out RaycastHit hit, 400f))
                        Assert.False(hit.collider.transform.IsChildOf(copy) && !hit.collider.isTrigger, "tree on " + hit.collider.name);
                }
            Assert.Contains(game.Log, l => l.Contains("kept ") && l.Contains("off runways and their surroundings: runway "));
        }

        [Fact]
        public void Airport_spawns_are_checked_on_their_runway_centre_lines_with_the_runway_ahead()
        {
            using var game = new TestGame(parts: Parts);
            game.Do(Fast, "scene flight", OverAirport, "run 6");
            string[] checks = game.Log.Where(l => l.Contains("Maywar airport: runway start points")).ToArray();
            Assert.Equal(2, checks.Length);
            Assert.Contains("(as placed): all on their runway centre lines with the runway ahead. 21L (hdg 205.0): pavement 'Runway 4L-22R' " +
                            "at +0.00 m, 0 m left of the pavement's middle (44 m wide), 2950 m paved ahead", checks[0]);
            Assert.Contains("(you within 4 km): all on their runway centre lines", checks[1]);
        }

        [Fact]
        public void Without_pavement_or_without_cochran_the_checks_warn_and_the_roads_ignore_the_airport()
        {
            using var game = new TestGame(parts: Parts);
            game.Do(Fast, "scene flight");
            foreach (Collider c in Resources.Load<GameObject>(StandIn.FlightWorld.CochranVisual).GetComponentsInChildren<Collider>(true))
                c.gameObject.layer = 0;
            game.Do(OverAirport, "run 1");
            Assert.Contains(game.Log, l => l.Contains("Maywar airport: no colliders on layer 20 (pavement) in the Cochran copy"));
            Assert.Contains(game.Log, l => l.Contains("WARNING: 6 of them not on a runway centre line with the runway ahead"));

            game.Do("scene flight");
            Resources.Provide(StandIn.FlightWorld.CochranVisual, () => null);
            int from = game.Log.Count;
            game.Do(OverAirport);
            MaywarTests.RunUntil(game, "Maywar Island: all loading work done.");
            Assert.Contains(game.Log, l => l.Contains("Couldn't load Cochran from SP2's resources; no airport on Maywar."));
            Assert.Null(Copy());
            Assert.Contains(game.Log.Skip(from), l => l.Contains("airport off or not placed: roads as planned"));
            // Without the copy there is no footprint, so nothing is levelled in this flight.
            Assert.DoesNotContain(game.Log.Skip(from), l => l.Contains("Maywar airport: levelled "));
        }

        [Fact]
        public void Roads_are_read_built_with_colliders_and_materials_and_laid_into_the_cleared_ground()
        {
            using var game = new TestGame(parts: Parts);
            Assert.Contains(game.Log, l => l.Contains("Maywar roads: 4 roads (25.4 km) in the road table."));
            Worked(game);
            Transform roads = Clone().Find("Maywar_Roads");
            Assert.Equal(71, roads.childCount);
            foreach (Transform piece in roads)
            {
                Assert.Equal(12, piece.gameObject.layer);
                Assert.Same(piece.GetComponent<MeshFilter>().sharedMesh, piece.GetComponent<MeshCollider>().sharedMesh);
                Assert.Equal(ShadowCastingMode.Off, piece.GetComponent<MeshRenderer>().shadowCastingMode);
                Assert.Equal(40f, piece.GetComponent<LODGroup>().size);
            }
            Assert.Equal("Primary Road", roads.GetComponentsInChildren<MeshRenderer>().First(r => r.name.StartsWith("R1 ")).sharedMaterial.name);
            Assert.Equal("City Street", roads.GetComponentsInChildren<MeshRenderer>().First(r => r.name.StartsWith("R2 ")).sharedMaterial.name);
            Assert.Equal("Secondary Road", roads.GetComponentsInChildren<MeshRenderer>().First(r => r.name.StartsWith("R4 ")).sharedMaterial.name);

            // On the Pyramid Road's table point (72550, -36500), over a hollow 4 m deeper than the table's ground: a ray down
            // meets the road, the ground filled to just under its deck.
            Vector3 above = Clone().TransformPoint(new Vector3(72550f, 400f, -36500f));
            Assert.True(Physics.Raycast(above, Vector3.down, out RaycastHit hit, 500f));
            Assert.StartsWith("R3 ", hit.collider.name);
            Assert.InRange(hit.point.y - Ground(hit.point), 0.05f, 0.3f);
            // No tree within the road strip (half width + 8.1 m): on the published lines, 11.6 m for a 7 m road.
            var points = ((Vector3[][])Published("Points")).Select(l => l.Select(p => Clone().TransformPoint(p)).ToArray()).ToArray();
            foreach (Terrain tile in TestGame.All<Terrain>().Where(t => t.terrainData.name.StartsWith("Maywar_Terrain")))
                foreach (TreeInstance tree in tile.terrainData.treeInstances)
                {
                    Vector3 at = tile.transform.position + Vector3.Scale(tree.position, tile.terrainData.size);
                    foreach (Vector3[] line in points)
                        for (int i = 0; i + 1 < line.Length; i++)
                            Assert.True(DistanceToSegment(at, line[i], line[i + 1]) > 11f, "tree on a road at " + at);
                }
            Assert.Contains(game.Log, l => l.Contains("Maywar roads: shaped ") && l.Contains(" trees on the roads."));
        }

        static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector2 p2 = new Vector2(p.x, p.z), a2 = new Vector2(a.x, a.z), ab = new Vector2(b.x, b.z) - a2;
            float t = Mathf.Clamp01(Vector2.Dot(p2 - a2, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return Vector2.Distance(p2, a2 + ab * t);
        }

        [Fact]
        public void Without_sp2s_road_materials_the_roads_take_the_grey_stand_in()
        {
            using var game = new TestGame(parts: Parts);
            game.Do(Fast, "scene flight");
            foreach (string path in new[] { "materials/roads/primary road", "materials/roads/secondary road", StandIn.FlightWorld.RoadJunction })
                Resources.Provide(path, () => null);
            game.Do(OverAirport);
            MaywarTests.RunUntil(game, "Maywar roads: built");
            Assert.Contains(game.Log, l => l.Contains("Materials: Primary Road: plain asphalt stand-in (SP2's 'Primary Road' not loaded), " +
                                                      "Secondary Road: plain asphalt stand-in"));
            Assert.All(Clone().Find("Maywar_Roads").GetComponentsInChildren<MeshRenderer>(),
                       r => Assert.Equal("Maywar Road (stand-in)", r.sharedMaterial.name));
        }

        [Fact]
        public void Roads_are_published_to_other_parts_and_withdrawn_on_a_new_scene()
        {
            using var game = new TestGame(parts: Parts);
            Worked(game);
            Assert.Equal(1, Published("Contract"));
            Assert.Same(Clone(), Published("Origin"));
            Assert.Equal(new[] { "R1", "R2", "R3", "R4" }, (string[])Published("Ids"));
            Assert.Equal(new[] { "Primary Road", "City Street", "Secondary Road", "Secondary Road" }, (string[])Published("Types"));
            Assert.Equal(new[] { 8f, 7f, 7f, 7f }, (float[])Published("Widths"));
            Assert.Equal(new[] { 2, 2, 2, 2 }, (int[])Published("Lanes"));
            Assert.Equal(new[] { 50f, 30f, 40f, 40f }, (float[])Published("SpeedsMph"));
            Assert.Equal(new[] { true, true, true, false }, (bool[])Published("Lit"));
            Assert.Equal(new Vector4(76000f, 0f, -33300f, 1700f), ((Vector4[])Published("Towns"))[0]);
            Assert.Equal(0.5f, (float)Published("TrafficScale"));
            // Each branch's first point (on its trunk part way) is one of its trunk's points too: R1 <- R2, R3; R3 <- R4.
            var points = (Vector3[][])Published("Points");
            foreach (var (trunk, branch) in new[] { (0, 1), (0, 2), (2, 3) })
                Assert.Contains(points[trunk], p => (p - points[branch][0]).sqrMagnitude < 1e-6f);
            int revision = (int)Published("Revision");

            // One frame: the new scene is seen and the roads withdrawn, before the island's cached tiles bring them back.
            game.Do("scene flight", "run 0.02");
            Assert.Null(Published("Origin"));
            Assert.Null(Published("Points"));
            Assert.True((int)Published("Revision") > revision);
        }
    }
}
