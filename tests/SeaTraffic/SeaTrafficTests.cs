// 011 Sea Traffic, part 1: one test a job (sea lanes, fleets, routes, combat, per-ship LOD, session, menu and settings),
// then the rules they rest on. The flight starts over the sea south-west of the stand-in's island of Daland.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Multiplayer;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace Tests.SeaTraffic
{
    /// <summary>
    /// Drives the Sea Traffic part only through TestGame commands, and reads its internal state by
    /// reflection: each part type is looked up by name in the plugin's own assembly, so these tests
    /// hold no compile-time reference to it.
    /// </summary>
    public class SeaTrafficTests
    {
        /// <summary>
        /// The plugin key is used twice: to find the plugin in Chainloader.PluginInfos, and as the
        /// config target in every command that Config builds.
        /// </summary>
        const string Guid = "jalteria.sp2.seatraffic";
        /// <summary>
        /// The start: x 9000, altitude 300, z -6000, facing east (heading 90) and at rest.
        /// Distances later in the file are measured from (9000, -6000) on the sea plane.
        /// </summary>
        const string Flight = "craft Plane at 9000 300 -6000 heading 90 speed 0";

        /// <summary>
        /// The section goes in quotes because section names such as "Small Boats" contain a space.
        /// Keys and values are passed through as written.
        /// </summary>
        static string Config(string section, string key, object value) => $"config {Guid} \"{section}\" {key} {value}";

        // A game with Sea Traffic alone, its detailed log on, small boats off and only the fleets asked for.
        static TestGame Start(int cargo = 0, int carriers = 0, int squadrons = 0, params string[] more)
        {
            // Only the SeaTraffic part is loaded, so no other part's state can change what these
            // tests see.
            var game = new TestGame(parts: new[] { "SeaTraffic" });
            // These settings are given before "scene flight", so the part has them when the flight
            // begins. SpawnRadiusKm 10 is the radius that the out-of-range step of the fleet test
            // works from: 1.6 × 10 km = 16 km.
            game.Do(Config("Performance", "DetailedLog", true), Config("Small Boats", "SmallBoats", false), Config("Harbours", "DockedShips", false),
                Config("Traffic", "CargoShips", cargo), Config("Traffic", "CarrierGroups", carriers),
                Config("Traffic", "AttackSquadrons", squadrons), Config("Traffic", "SpawnRadiusKm", 10));
            // The caller's commands run after the defaults, so they can override one of them. The
            // menu test does this to turn small boats back on.
            game.Do(more);
            // The part's statics outlive a game in this process (one assembly): its first frame in a new flight clears the
            // sea map; the ships of an earlier game, never destroyed, are dropped here.
            ((System.Collections.IList)Get(PartType("Ship"), "All")).Clear();
            // The short run gives the part its first frames in the flight before any test step.
            game.Do("scene flight", Flight, "run 0.1");
            return game;
        }

        // The part's own state, read as 009 and 014 read it: by name.
        static Type PartType(string name) => Chainloader.PluginInfos[Guid].Instance.GetType().Assembly.GetType("SeaTraffic." + name);

        /// <summary>
        /// Reads a property, or else a field, of any visibility. Pass a Type for a static member,
        /// or an object for an instance member. A missing name gives null, the same as a null
        /// value, so a misspelt member reads as null instead of throwing.
        /// </summary>
        static object Get(object owner, string member)
        {
            var type = owner as Type ?? owner.GetType();
            // A Type means a static member, and GetValue then needs a null target.
            var target = owner is Type ? null : owner;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            // The field is tried when no property has that name, or when the property's value is
            // null. The cast to object gives the ?? chain a single type.
            return (object)type.GetProperty(member, all)?.GetValue(target) ?? type.GetField(member, all)?.GetValue(target);
        }

        /// <summary>
        /// Only instance methods are found. GetMethod is given no parameter types, so the name must
        /// not be overloaded.
        /// </summary>
        static object Call(object owner, string method, params object[] args)
            => owner.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);

        /// <summary>
        /// The static port list of SeaMap, copied into an array in the order it enumerates.
        /// </summary>
        static object[] Ports() => ((System.Collections.IEnumerable)Get(PartType("SeaMap"), "Ports")).Cast<object>().ToArray();

        /// <summary>
        /// The status rows that the host reports for the plugin. Menu feedback, such as "A cargo
        /// ship is on its way near you.", arrives as a row name, and Spawn watches for it there.
        /// </summary>
        static (string Name, string Value)[] Rows() => Host.GameHost.Status(Chainloader.PluginInfos[Guid]).ToArray();

        /// <summary>
        /// Null until the first background build finishes. A rebuild puts a new object in its
        /// place, so the tests spot a rebuild by comparing references.
        /// </summary>
        static object Grid => Get(PartType("SeaMap"), "Grid");

        /// <summary>
        /// Counts log lines that contain the text, not how many times it appears.
        /// </summary>
        static int Count(TestGame game, string text) => game.Log.Count(l => l.Contains(text));

        /// <summary>
        /// The filter uses Unity's overloaded ==, so ships that were destroyed but are still in the
        /// list are left out.
        /// </summary>
        static Component[] Ships() => ((System.Collections.IEnumerable)Get(PartType("Ship"), "All")).Cast<Component>().Where(s => s != null).ToArray();

        static Component[] Ships(string name) => Ships().Where(s => (string)Get(s, "DisplayName") == name).ToArray();

        static object FleetOf(Component ship) => Get(ship, "Fleet");

        /// <summary>
        /// The position on the sea plane: x is world x and y is world z, as the origin-shift test
        /// confirms against the transform plus FloatingOriginOffset.
        /// </summary>
        static Vector2 Pos(Component ship) => (Vector2)Get(ship, "Pos");

        // Where a follower's formation slot is: Offset.x to the leader's starboard, Offset.y ahead.
        static Vector2 Slot(Component leader, Component ship)
        {
            // Heading is in degrees clockwise from north (+y), as the fwd vector on the next line
            // shows.
            float h = (float)Get(leader, "Heading") * Mathf.Deg2Rad;
            // Worked example: heading 90 gives fwd = (sin 90°, cos 90°) = (1, 0), which points
            // east.
            var fwd = new Vector2(Mathf.Sin(h), Mathf.Cos(h));
            var offset = (Vector2)Get(ship, "Offset");
            // (fwd.y, -fwd.x) is fwd turned 90° clockwise, which is starboard. For a leader at (0,
            // 0) heading east with Offset (100, 200), this gives (0, -100) + (200, 0) = (200,
            // -100): 100 m to the south and 200 m ahead.
            return Pos(leader) + new Vector2(fwd.y, -fwd.x) * offset.x + fwd * offset.y;
        }

        // A menu spawn waits for the ship models to load ("Loading ship models…"): clicked again until it goes.
        static bool Spawn(TestGame game, string action, string done) => Spawn(game, action, row => row == done);

        /// <summary>
        /// Each round clicks first, checks the rows straight away, and only then runs one more
        /// second. After 60 failed rounds, about a minute of game time, it returns false.
        /// </summary>
        static bool Spawn(TestGame game, string action, Func<string, bool> done)
        {
            for (int i = 0; i < 60; i++)
            {
                game.Do("click " + action);
                // The predicate is tested on row names, because the menu's messages are row names.
                if (Rows().Any(r => done(r.Name))) return true;
                game.Do("run 1");
            }
            return false;
        }

        static string[] Targets() => FlightSceneScript.Instance.TargetRegistry.Targets.Select(t => t.Name).ToArray();

        /// <summary>
        /// Prefab names of the explosions recorded by the flight's network script, in the order
        /// they were recorded.
        /// </summary>
        static string[] Explosions() => ((FlightSceneNetworkScript)FlightSceneScript.Instance.FlightSceneNetwork).Explosions.Select(e => e.ExplosionPrefabName).ToArray();

        // --- Sea lanes ---

        [Fact]
        public void Sea_lanes_are_built_in_the_background_rebuilt_near_the_edge_and_on_request()
        {
            using var game = Start();
            // The lanes are built in the background, so the grid is null for a while after the
            // flight starts.
            Assert.True(game.RunUntil(() => Grid != null, 30));
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Sea Traffic] Sea lanes built: ") && l.Contains("ms in the background. ")
                && l.Contains("Ports: New Yoke, Cochran, Bannock, Kunimitsu, Daland, Coughinton, Vetusta."));
            var first = Grid;
            var origin = (Vector2)Get(first, "Origin");
            // 16 km despawn range: the grid reaches 36 km around the player and is rebuilt within 26 km of its edge.
            Assert.Equal(9000f - 36000f, origin.x, 400f);
            // 181 cells × 400 m = 72.4 km across, which covers the 36 km reach on both sides of
            // the player.
            Assert.StartsWith("181×180 cells of 400 m, ", game.Status(Guid, "Sea lanes"));
            // Daland's anchorage: open water within reach of the port, clear of the shore.
            var daland = Ports().Single(p => (string)Get(p, "Name") == "Daland");
            // Anchorage is nullable, so a port can have none. Daland must have one.
            var anchorage = (Vector2?)Get(daland, "Anchorage");
            Assert.True(anchorage.HasValue);
            // ClearanceAt gives metres of open water around a point, and 0 inside land, as the
            // obstacle test shows.
            Assert.True((float)Call(Grid, "ClearanceAt", anchorage.Value) >= 1500f);
            game.Do("run 5");
            // Still the same object after 5 s: no rebuild happens while the player stays near the
            // centre.
            Assert.Same(first, Grid);

            // 12 km east: within 26 km of the east edge.
            game.Do("craft Plane at 21000 300 -6000 heading 90 speed 60");
            // The east edge lies at -27000 + 72400 = 45400, so x 21000 is 24.4 km from it. That is
            // inside 26 km, so a rebuild is due, centred on the new x: 21000 - 36000 = -15000.
            Assert.True(game.RunUntil(() => Grid != first, 10));
            Assert.Equal(21000f - 36000f, ((Vector2)Get(Grid, "Origin")).x, 1000f);

            var second = Grid;
            // The click shows its row at once. The new grid follows within 5 s.
            game.Do("click Rebuild Sea Lanes");
            Assert.Contains(Rows(), r => r.Name == "Rebuilding the sea lanes…");
            Assert.True(game.RunUntil(() => Grid != second, 5));
        }

        // --- Fleets ---

        [Fact]
        public void Fleets_are_kept_near_the_player_in_formation_cargo_ships_anchor_and_far_fleets_go()
        {
            // A faster cargo ship and a 30 s anchorage make the sail-anchor-sail cycle fit the
            // test's time limits.
            using var game = Start(cargo: 1, carriers: 1, squadrons: 1, Config("Ships", "CargoSpeed", 50), Config("Ships", "AnchorMinutes", 0.5));
            // Nine ships: one cargo ship, a carrier with three destroyers, and four attack boats.
            // The wait lasts until no fleet is still spawning.
            Assert.True(game.RunUntil(() => Ships().Length == 9 && Ships().All(s => !(bool)Get(FleetOf(s), "Spawning")), 120));
            Assert.Single(Ships("Cargo Ship"));
            Assert.Single(Ships("Aircraft Carrier"));
            Assert.Equal(3, Ships("Destroyer").Length);
            Assert.Equal(4, Ships("Attack Boat").Length);
            // The expected ending is built from the line's own text after its last "(", so only
            // the part before the parenthesis is checked.
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Sea Traffic] Spawned Carrier group ") && l.EndsWith(": Aircraft Carrier, Destroyer, Destroyer, Destroyer, patrolling (" + l.Split('(').Last()));
            // Every ship starts within the 16 km despawn range of the start point.
            Assert.All(Ships(), s => Assert.True((Pos(s) - new Vector2(9000, -6000)).magnitude < 16000f));

            // A minute on, escorts and boats keep their slots on their leader as the fleets patrol.
            game.Do("run 60");
            foreach (string leaderName in new[] { "Aircraft Carrier", "Attack Boat" })
            {
                var fleet = FleetOf(Ships(leaderName)[0]);
                var leader = (Component)Get(fleet, "Leader");
                // Requires the leader to be under way, so the slots are checked while the fleet is
                // moving.
                Assert.True((float)Get(leader, "Speed") > 10f);
                // Followers must be within 400 m, one grid cell, of the slot that Slot computes.
                foreach (var ship in ((System.Collections.IEnumerable)Get(fleet, "Ships")).Cast<Component>().Where(s => s != leader))
                    Assert.True((Pos(ship) - Slot(leader, ship)).magnitude < 400f, $"{ship.name} {(Pos(ship) - Slot(leader, ship)).magnitude:F0} m off its slot");
            }

            // A cargo ship sails to its port, anchors, then sails for another. One bound for a far port is removed out of
            // range on the way and another comes: the one that arrives is the one in the scene then.
            Assert.True(game.RunUntil(() => Count(game, " arrived at ") > 0, 2400));
            // Waits up to 2400 of run time for any arrival, because a far-bound ship may be
            // replaced on the way.
            var cargo = FleetOf(Ships("Cargo Ship")[0]);
            string arrived = game.Log.First(l => l.StartsWith($"[Info:Sea Traffic] {Get(cargo, "Label")} arrived at "));
            // The port name is the text after the last " at ", with its trailing full stop
            // removed.
            string port = arrived.Substring(arrived.LastIndexOf(" at ") + 4).TrimEnd('.');
            // 15 s is inside the 30 s anchorage, so the status row still reads "anchored off" that
            // port.
            game.Do("run 15");
            Assert.StartsWith("anchored off " + port + ", ", game.Status(Guid, (string)Get(cargo, "Label")));
            Assert.True(game.RunUntil(() => Get(cargo, "Destination") != null, 60));
            // Once the anchorage ends, the ship sails for a different port.
            Assert.NotEqual(port, (string)Get(Get(cargo, "Destination"), "Name"));

            // 40 km away every fleet is beyond 1.6 × the 10 km spawn radius: removed, and new ones come near.
            var old = Ships();
            // 49000 - 9000 = 40 km, beyond 1.6 × 10 km = 16 km. Four seconds is enough for the
            // removal pass.
            game.Do("craft Plane at 49000 300 -6000 heading 90 speed 0", "run 4");
            // At least one "out of range" line per fleet: cargo, carrier group and squadron.
            Assert.True(Count(game, ": out of range.") >= 3);
            // Passes because Unity's == reports destroyed ships as null.
            Assert.All(old, s => Assert.True(s == null));
        }

        // --- Routes ---

        static readonly System.Collections.Concurrent.ConcurrentBag<int> PlanningThreads = new System.Collections.Concurrent.ConcurrentBag<int>();

        /// <summary>
        /// Used as a Harmony prefix: it records the id of the thread behind every FindPath call.
        /// </summary>
        static void OnFindPath() => PlanningThreads.Add(Environment.CurrentManagedThreadId);

        [Fact]
        public void Routes_are_planned_off_the_main_thread_and_replanned_when_a_rebuilt_grid_blocks_them()
        {
            using var game = Start(cargo: 1);
            PlanningThreads.Clear();
            // The patch is applied after Start, so it only sees planning that happens once the
            // flight has begun.
            new HarmonyLib.Harmony("tests").Patch(PartType("NavGrid").GetMethod("FindPath"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(SeaTrafficTests).GetMethod(nameof(OnFindPath), BindingFlags.NonPublic | BindingFlags.Static)));
            Assert.True(game.RunUntil(() => Ships("Cargo Ship").Length == 1 && !(bool)Get(FleetOf(Ships("Cargo Ship")[0]), "Spawning"), 60));
            Assert.NotEmpty(PlanningThreads);
            // The test thread runs the game loop, so its id stands for the main thread. No
            // FindPath call may have run on it.
            Assert.DoesNotContain(Environment.CurrentManagedThreadId, PlanningThreads);
            var fleet = FleetOf(Ships("Cargo Ship")[0]);
            // Before any obstacle exists, the planned route is clear on the current grid.
            Assert.False((bool)Call(fleet, "RouteBlocked", Grid));

            // An islet put on the route up to 6 km ahead of the ship: the rebuilt grid blocks it, so the route is planned again.
            var ship = Ships("Cargo Ship")[0];
            // The live list object is kept, so that re-planning can be shown by a new reference.
            var route = ((System.Collections.Generic.List<Vector2>)Get(fleet, "Route"));
            var next = route[(int)Get(fleet, "Next")];
            // The islet goes toward the next waypoint, at half the distance to it but no more than
            // 6 km. A waypoint 10 km away puts it at 5 km; one 20 km away puts it at 6 km.
            var at = Pos(ship) + (next - Pos(ship)).normalized * Mathf.Min(6000f, (next - Pos(ship)).magnitude * 0.5f);
            // The obstacle entry is "x,z,radius". Invariant formatting keeps a comma from
            // appearing inside the numbers. The radius is 600 m.
            game.Do(Config("Navigation", "ExtraObstacles", FormattableString.Invariant($"{at.x:F0},{at.y:F0},600")), "click Rebuild Sea Lanes");
            // The rebuilt grid makes the route blocked, which is logged, and a new plan starts.
            Assert.True(game.RunUntil(() => Count(game, "route now passes too close to land; re-planning.") > 0, 5));
            Assert.True(game.RunUntil(() => !(bool)Get(fleet, "Planning"), 10));
            // Re-planning puts a new list in Route, not an edited copy of the old one.
            Assert.NotSame(route, Get(fleet, "Route"));
            Assert.False((bool)Call(fleet, "RouteBlocked", Grid));
        }

        // --- Combat ---

        [Fact]
        public void Ships_can_be_targeted_damaged_and_sunk()
        {
            // Targetable puts ships in the target registry. Toughness 0.25 lowers MaxHealth, so a
            // few hits sink the ship.
            using var game = Start(cargo: 1, more: new[] { Config("Combat", "Targetable", true), Config("Combat", "Toughness", 0.25) });
            Assert.True(game.RunUntil(() => Targets().Contains("Cargo Ship"), 60));
            var ship = Ships("Cargo Ship")[0];
            var maxHealth = (float)Get(ship, "MaxHealth");
            var target = FlightSceneScript.Instance.TargetRegistry.Targets.Single(t => t.Name == "Cargo Ship");

            // The expected hit count is MaxHealth / 100, rounded up. The explosion list below
            // shows three hits, which fits a MaxHealth from 201 to 300.
            Assert.Equal(Mathf.CeilToInt(maxHealth / 100f), StandIn.FlightWorld.Shoot("Cargo Ship", 1000));
            // One bullet-damage explosion per hit, then a single MissileExplosion when the ship
            // starts to sink.
            Assert.Equal(new[] { "ShipBulletDamageExplosion", "ShipBulletDamageExplosion", "ShipBulletDamageExplosion", "MissileExplosion" }, Explosions());
            Assert.Contains("[Info:Sea Traffic] Cargo Ship is sinking.", game.Log);
            Assert.True((bool)Get(ship, "Sinking"));
            // The height is taken while the ship is sinking, so the drop over the next 10 s can be
            // measured.
            float y = ship.transform.position.y;
            game.Do("run 10");
            Assert.True(target.IsDead);
            // A dead target is taken out of the registry, so it can no longer be locked.
            Assert.DoesNotContain(target, FlightSceneScript.Instance.TargetRegistry.Targets);
            Assert.True(ship.transform.position.y < y - 1f);
            // Only long after sinking is the ship object destroyed.
            Assert.True(game.RunUntil(() => ship == null, 240));
        }

        [Fact]
        public void Hostile_attack_boats_fire_missiles_at_the_player_until_hostility_ends()
        {
            // In range wherever the squadron is put ahead of the player.
            using var game = Start(more: new[] { Config("Combat", "HostileBoats", true), Config("Combat", "FireRange", 15000) });
            // The menu spawn only works once the sea lanes exist.
            Assert.True(game.RunUntil(() => Grid != null, 30));
            // The row text must match exactly as the part writes it, "A attack squadron" included.
            Assert.True(Spawn(game, "Spawn Attack Boats", "A attack squadron is on its way near you."));
            Assert.True(game.RunUntil(() => TestGame.All<Assets.Scripts.Flight.WorldObjects.Combat.AntiAircraftMissileScript>().Length > 0, 60));
            Assert.Contains("Attack Boat", Targets());
            var missile = TestGame.All<Assets.Scripts.Flight.WorldObjects.Combat.AntiAircraftMissileScript>()[0];
            // The missile tracks the same target object as the local player's aircraft.
            Assert.Same(FlightSceneScript.Instance.LocalPlayer.Aircraft.Target, missile.Tracked.Target);
            Assert.Equal(250f, missile.MaxSpeed);
            // The count taken just before hostility is switched off fixes the number in the
            // expected log line.
            int inFlight = TestGame.All<Assets.Scripts.Flight.WorldObjects.Combat.AntiAircraftMissileScript>().Length;

            game.Do(Config("Combat", "HostileBoats", false), "run 1");
            // The plural depends on the count: 1 gives "missile", 2 gives "missiles".
            Assert.Contains($"[Info:Sea Traffic] Removed {inFlight} attack boat missile{(inFlight == 1 ? "" : "s")} in flight (hostile fire stopped: not single player any more, or switched off).", game.Log);
            Assert.Empty(TestGame.All<Assets.Scripts.Flight.WorldObjects.Combat.AntiAircraftMissileScript>());
            Assert.DoesNotContain("Attack Boat", Targets());
            // Thirty more seconds with no new launch shows that firing has stopped, not merely
            // that one volley was removed.
            game.Do("run 30");
            Assert.Empty(TestGame.All<Assets.Scripts.Flight.WorldObjects.Combat.AntiAircraftMissileScript>());
        }

        // --- Per-ship detail ---

        [Fact]
        public void Ships_switch_drawing_shadows_and_colliders_by_distance_ride_the_waves_and_follow_origin_shifts()
        {
            // Scale 1 keeps the hull size fixed. Drawing stops beyond 3 km, shadows need 500 m or
            // less, and colliders need 1 km or less.
            using var game = Start(cargo: 1, more: new[] { Config("Ships", "CargoShipScale", 1), Config("Performance", "HideDistanceKm", 3),
                Config("Performance", "ShadowDistance", 500), Config("Performance", "CollisionDistance", 1000) });
            Assert.True(game.RunUntil(() => Ships("Cargo Ship").Length == 1, 60));
            var ship = Ships("Cargo Ship")[0];
            // Meshes under a water input component are left out of the checks, so only the hull's
            // own renderers are tested.
            var renderers = ship.GetComponentsInChildren<MeshRenderer>().Where(r => r.GetComponentInParent<WaveHarmonic.Crest.LodInput>() == null).ToArray();
            var colliders = ship.GetComponentsInChildren<Collider>();
            Assert.NotEmpty(colliders);
            game.Do("run 1");
            // More than 3 km from the camera, past the hide distance, both drawing and colliders
            // must be off.
            Assert.True(Vector3.Distance(Camera.main.transform.position, ship.transform.position) > 3000f);
            Assert.All(renderers, r => Assert.False(r.enabled));
            Assert.All(colliders, c => Assert.False(c.enabled));

            var p = Pos(ship);
            // The plane goes 300 m south of the ship (z - 300), inside both the 500 m shadow range
            // and the 1 km collision range.
            game.Do(FormattableString.Invariant($"craft Plane at {p.x:F0} 300 {p.y - 300:F0} heading 0 speed 0"), "run 1");
            Assert.All(renderers, r => Assert.True(r.enabled && r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.On));
            Assert.All(colliders, c => Assert.True(c.enabled));

            // A 2 m swell under a 150-230 m hull: it follows 40% of it.
            float y = ship.transform.position.y;
            // Lifting the water 2 m stands in for a swell of that height.
            WaveHarmonic.Crest.WaterRenderer.Instance.transform.position += Vector3.up * 2f;
            game.Do("run 10");
            // 40% of 2 m = 0.8 m, within 5 cm.
            Assert.Equal(y + 0.8f, ship.transform.position.y, 0.05f);

            // The origin moves 5 km east: the ship stays where it is in the world.
            Vector3 Absolute() => ship.transform.position + GameWorld.Instance.FloatingOriginOffset;
            Vector3 before = Absolute();
            // Right after the shift the world position is unchanged: the transform's x has moved
            // 5000 m west relative to Pos.
            game.Do("origin by 5000 0 0");
            Assert.Equal(before.x, Absolute().x, 0.1f);
            Assert.Equal(Pos(ship).x - 5000f, ship.transform.position.x, 0.1f);
            game.Do("run 2");
            // Two seconds later, Pos still matches the world position on both axes, so the ship's
            // own movement goes on in world terms.
            Assert.Equal(Pos(ship).x, Absolute().x, 0.1f);
            Assert.Equal(Pos(ship).y, Absolute().z, 0.1f);
        }

        // --- Session ---

        [Fact]
        public void Session_changes_are_logged_and_ships_are_scenery_in_multiplayer()
        {
            // Targetable makes the registry show whether the ships are solid.
            using var game = Start(cargo: 1, more: Config("Combat", "Targetable", true));
            Assert.True(game.RunUntil(() => Targets().Contains("Cargo Ship"), 60));
            // Logged exactly once at the start of single player.
            Assert.Single(game.Log, l => l.StartsWith("[Info:Sea Traffic] Session: single player (1 human player, "));
            Assert.Equal("single player (ships solid)", game.Status(Guid, "Session"));

            // A second player joining turns this game into a hosted multiplayer session.
            game.Do("join Bob", "run 1");
            Assert.Contains(game.Log, l => l.StartsWith("[Info:Sea Traffic] Session: the host in multiplayer (2 human players, "));
            Assert.StartsWith("host with 2 players, ", game.Status(Guid, "Session"));
            // In multiplayer the ships leave the registry and their colliders are turned off, so
            // they are scenery only.
            Assert.Empty(Targets());
            var ship = Ships("Cargo Ship")[0];
            Assert.All(ship.GetComponentsInChildren<Collider>(), c => Assert.False(c.enabled));

            game.Do("leave Bob", "run 1");
            // Leaving logs a second single-player line and puts the ship back in the registry.
            Assert.Equal(2, game.Log.Count(l => l.StartsWith("[Info:Sea Traffic] Session: single player (1 human player, ")));
            Assert.Contains("Cargo Ship", Targets());
        }

        // --- Mod menu and settings ---

        [Fact]
        public void The_menu_actions_spawn_and_despawn_and_the_status_rows_report_them()
        {
            using var game = Start(more: Config("Small Boats", "SmallBoats", true));
            // The menu's order is fixed.
            Assert.Equal(new[] { "Spawn Cargo Ship", "Spawn Carrier Group", "Spawn Attack Boats", "Spawn Small Boats", "Spawn Ferry",
                "Despawn All", "Rebuild Sea Lanes", "Rescan Harbours" },
                ((System.Collections.IEnumerable)Get(Chainloader.PluginInfos[Guid].Instance.GetType(), "BrasaTorActions")).Cast<object>().Select(r => (string)Get(r, "Item1")));
            // A click before the first grid exists gives only the not-ready row.
            game.Do("run 1", "click Spawn Cargo Ship");
            Assert.Contains(Rows(), r => r.Name == "Not ready yet: sea lanes are built a few seconds into a flight on the main map.");
            Assert.True(game.RunUntil(() => Grid != null, 30));

            Assert.True(Spawn(game, "Spawn Cargo Ship", "A cargo ship is on its way near you."));
            Assert.True(Spawn(game, "Spawn Carrier Group", "A carrier group is on its way near you."));
            Assert.True(Spawn(game, "Spawn Attack Boats", "A attack squadron is on its way near you."));
            // Only fleet ships are counted. Small boats and ferries have no fleet.
            Assert.True(game.RunUntil(() => Ships().Count(s => FleetOf(s) != null) == 9, 30));
            // The plural follows the count: "1 carrier group" here, "0 carrier groups" after
            // Despawn All.
            Assert.Equal("1 cargo, 1 carrier group, 1 squadron (9 ships)", game.Status(Guid, "Fleets"));
            // Menu fleets come 3-7 km ahead (east) of the player, or within 12 km.
            Assert.All(Ships().Where(s => FleetOf(s) != null), s => Assert.True((Pos(s) - new Vector2(9000, -6000)).magnitude < 13000f));

            // Small boats and a ferry come from 011's coast (Daland's harbours, a few km north).
            game.Do("craft Plane at 9500 300 -2500 heading 0 speed 0", "run 1");
            // The row carries a number of boats, so it is matched by its ending and by " small
            // boat".
            Assert.True(Spawn(game, "Spawn Small Boats", row => row.EndsWith(" near you.") && row.Contains(" small boat")));
            Assert.True(Spawn(game, "Spawn Ferry", row => row.StartsWith("A ferry is on its way between ")));
            game.Do("run 5");
            // The ferry is a ship that belongs to no fleet.
            Assert.Contains(Ships(), s => FleetOf(s) == null && (string)Get(s, "DisplayName") == "Ferry");
            var all = Ships();
            game.Do("click Despawn All", "run 1");
            // Despawn All destroys every ship, small boats and ferry included.
            Assert.All(all, s => Assert.True(s == null));
            Assert.Equal("0 cargo, 0 carrier groups, 0 squadrons (0 ships)", game.Status(Guid, "Fleets"));

            game.Do("click Rescan Harbours", "run 1");
            Assert.NotNull(game.Status(Guid, "Harbours"));
        }

        [Fact]
        public void The_old_speed_defaults_are_migrated_once_and_speeds_set_by_the_player_stay()
        {
            // The setup callback runs with the game root before the plugin loads, so the old
            // config file is in place when the plugin first reads it.
            string cfg = null;
            using var game = new TestGame(root =>
            {
                cfg = Path.Combine(root, "BepInEx", "config", Guid + ".cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(cfg));
                // A version-1 file that still holds the old default speeds.
                File.WriteAllText(cfg, "[Ships]\nCargoSpeed = 10\nCarrierSpeed = 20\nAttackBoatSpeed = 25\nSettingsVersion = 1\n");
            }, parts: new[] { "SeaTraffic" });
            var config = Chainloader.PluginInfos[Guid].Instance.Config;
            float Speed(string key) { config.TryGetEntry("Ships", key, out BepInEx.Configuration.ConfigEntry<float> e); return e.Value; }
            // Migration: cargo 10 becomes 25, attack boat 25 becomes 50, and the carrier keeps 20.
            Assert.Equal(25f, Speed("CargoSpeed"));
            Assert.Equal(20f, Speed("CarrierSpeed"));
            Assert.Equal(50f, Speed("AttackBoatSpeed"));
            string saved = File.ReadAllText(cfg);
            // The migrated values and version 2 are written back, so the migration is not
            // repeated.
            Assert.Contains("SettingsVersion = 2", saved);
            Assert.Contains("CargoSpeed = 25", saved);

            // Once migrated, a speed of 10 is the player's own.
            game.Do("restart");
            // With version 2 on disk, a cargo speed of 10 is kept as set. After a restart the
            // plugin's Config is fetched again.
            File.WriteAllText(cfg, saved.Replace("CargoSpeed = 25", "CargoSpeed = 10"));
            game.Do("restart");
            config = Chainloader.PluginInfos[Guid].Instance.Config;
            Assert.Equal(10f, Speed("CargoSpeed"));
        }

        // --- The rules the jobs rest on ---

        [Fact]
        public void A_sunk_carrier_hands_the_lead_to_an_escort_and_the_formation_closes_on_it()
        {
            using var game = Start(carriers: 1, more: Config("Combat", "Targetable", true));
            // Four ships: the carrier and three destroyers.
            Assert.True(game.RunUntil(() => Ships().Length == 4 && !(bool)Get(FleetOf(Ships()[0]), "Spawning"), 60));
            var fleet = FleetOf(Ships("Aircraft Carrier")[0]);
            // 100000 damage is meant to sink the carrier at once.
            game.Do("shoot 100000 Aircraft Carrier", "run 1");
            var leader = (Component)Get(fleet, "Leader");
            Assert.Equal("Destroyer", Get(leader, "DisplayName"));
            // The new leader's offset is zero, because every slot is now measured from it.
            Assert.Equal(Vector2.zero, (Vector2)Get(leader, "Offset"));
            Assert.StartsWith("3 ships, patrolling, ", game.Status(Guid, (string)Get(fleet, "Label")));
            game.Do("run 90");
            // The sinking carrier is skipped, as are slots that are gone.
            foreach (var ship in ((System.Collections.IEnumerable)Get(fleet, "Ships")).Cast<Component>().Where(s => s != null && s != leader && !(bool)Get(s, "Sinking")))
                Assert.True((Pos(ship) - Slot(leader, ship)).magnitude < 500f, $"{(Pos(ship) - Slot(leader, ship)).magnitude:F0} m off its slot");
        }

        [Fact]
        public void Extra_obstacles_are_read_leniently_and_kept_clear_of()
        {
            // Of the five entries, "bad", "1,2" and "x,1,2" cannot be read and are skipped. The
            // status still counts two obstacles, so the entry with a negative radius is one of
            // them.
            using var game = Start(more: Config("Navigation", "ExtraObstacles", "16000,-12000,2000|bad|1,2|x,1,2|20000,-6000,-5"));
            Assert.True(game.RunUntil(() => Grid != null, 30));
            Assert.Contains(", 2 obstacle(s), ", game.Status(Guid, "Sea lanes"));
            float Clearance(float x, float z) => (float)Call(Grid, "ClearanceAt", new Vector2(x, z));
            // The obstacle's centre is land.
            Assert.Equal(0f, Clearance(16000, -12000));
            // 2.5 km from the centre, 500 m outside its 2 km radius: some water, but less than 1
            // km.
            Assert.InRange(Clearance(16000, -9500), 1f, 1000f);
            // 5 km from the centre, 3 km from the obstacle's edge.
            Assert.True(Clearance(16000, -7000) > 2500f);
        }
    }
}
