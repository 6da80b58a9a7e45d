// 001 Walkable Craft: one test a job, then the rules they rest on. The stand-in craft is a 10 x 3 x 15 m box whose deck
// is 1.5 m above its origin; a craft spawned at speed 0 hovers.
using System;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Character;
using BepInEx.Bootstrap;
using Assets.Scripts.Character.State;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight.Cameras;
using Lightbug.CharacterControllerPro.Core;
using UnityEngine;
using Xunit;

namespace Tests.WalkableCraft
{
    public class WalkableCraftTests
    {
        /// <summary>
        /// The plugin's key in Chainloader.PluginInfos; Start looks up the part's assembly by it,
        /// and every config command names it so the setting reaches this plugin.
        /// </summary>
        const string Guid = "jalteria.sp2.walkablecraft";
        /// <summary>
        /// Config commands read "config &lt;guid&gt; &lt;section&gt; &lt;key&gt; &lt;value&gt;", so
        /// tests append section, key and value, e.g. Config + "Fixes CraftLeaveDelay 0.2".
        /// </summary>
        const string Config = "config " + Guid + " ";
        /// <summary>
        /// Sent before the scene loads, so the "[Frame]" lines the tests assert on are written from
        /// the first frame.
        /// </summary>
        const string Verbose = Config + "Debug VerboseLogging true";

        /// <summary>
        /// Found by name on every access rather than cached, so a character placed again by
        /// "onfoot" is picked up.
        /// </summary>
        static CharacterActor Actor => TestGame.Find<CharacterActor>("Character");
        static Rigidbody Body(string craft) => TestGame.Find<Rigidbody>(craft);
        /// <summary>
        /// The character's position in the craft's local space; if it stays the same across a run,
        /// the character moved with the craft.
        /// </summary>
        static Vector3 Local(string craft) => Body(craft).transform.InverseTransformPoint(Actor.Position);
        static Transform CameraTransform => CameraManagerScript.Instance.CameraTransform;
        /// <summary>
        /// Counting rather than just finding lets a test assert that a message was written exactly
        /// once, or that a hotkey added a set number of lines.
        /// </summary>
        static int Count(TestGame game, string text) => game.Log.Count(l => l.Contains(text));
        static void Logged(TestGame game, string text) => Assert.Contains(game.Log, l => l.Contains(text));

        // The part's assembly stays loaded from one test to the next, and with it the camera following's static state:
        // a test that switched following off after an error would leave it off for the rest.
        static TestGame Start()
        {
            var game = new TestGame();
            // The part's types are not referenced directly, so they are reached through the
            // assembly of the loaded plugin instance and changed by reflection.
            Assembly part = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            Type follow = part.GetType("WalkableCraft.CameraFollow");
            // Following is switched back on in case an earlier test's camera error turned it off.
            follow.GetProperty("Enabled", Static).SetValue(null, true);
            follow.GetField("_frame", Static).SetValue(null, -1);
            // Clearing _logged lets the next camera error be logged again, which the error test
            // counts as exactly one line.
            part.GetType("WalkableCraft.CameraPatchErrors").GetField("_logged", Static).SetValue(null, false);
            return game;
        }

        // On the deck of a ship moving north at 3 m/s and turning at 10 degrees a second.
        static TestGame OnShip(params string[] config)
        {
            var game = Start();
            // The test's config is applied before the scene loads, so the craft and character
            // start with it.
            game.Do(config);
            // The character spawns 2 m above the craft's origin, 0.5 m above the deck, and "run 1"
            // lets it land and enter the frame before the test begins.
            game.Do(Verbose, "scene flight", "craft Ship at 0 500 0 heading 0 speed 3 turn 10", "onfoot at 0 502 0", "run 1");
            return game;
        }

        // On the deck of a hovering craft.
        static TestGame OnDeck(params string[] config)
        {
            var game = Start();
            game.Do(config);
            game.Do(Verbose, "scene flight", "craft Deck at 100 500 0 speed 0", "onfoot at 100 502 0", "run 1");
            return game;
        }

        [Fact]
        public void Character_moves_with_a_moving_turning_craft_in_its_frame()
        {
            using var game = OnShip();
            // Taken after the first second, so the next 3 s show whether the character keeps its
            // place on the moving, turning deck.
            Vector3 local = Local("Ship");
            game.Do("run 3");
            Assert.InRange(Vector3.Distance(local, Local("Ship")), 0f, 0.05f);
            // Four seconds in all at 3 m/s is 12 m of path; the 40 degree turn makes the
            // straight-line distance a little shorter, within 10 to 14 m north.
            Assert.InRange(Actor.Position.z, 10f, 14f);
            Logged(game, "[Frame] Entered 'Ship' frame (standing on it). craftSpeed=3m/s");
            Assert.Contains(game.Log, l => l.Contains("[Frame] in 'Ship': local=") && l.Contains("ground=Ship camera=Full"));
            Assert.True(Actor.supportDynamicGround);
            // Only these bits of the mask are checked, so other layers may be set as well.
            Assert.Equal(0x6200000, Actor.dynamicGroundLayerMask & 0x6200000);
            // These are the values the frame sets on the actor; the next test checks that
            // switching the frame off brings back 30, -1 and 1.
            Assert.Equal(100000f, Actor.maxGroundVelocityChange);
            Assert.Equal(0f, Actor.inheritedGroundPlanarVelocityMultiplier);
        }

        [Fact]
        public void Switching_the_frame_off_releases_the_character_with_its_world_velocity_and_restores_the_settings()
        {
            using var game = OnShip();
            // In the air 2.5 m above the deck, still in the ship's frame.
            Vector3 above = Actor.Position + Vector3.up * 2.5f;
            // Invariant formatting keeps a dot as the decimal separator, so the command parses
            // under any culture.
            game.Do(FormattableString.Invariant($"onfoot at {above.x} {above.y} {above.z}"), "run 0.1");
            // The ship's velocity at the character's point, including the part that comes from its
            // turn, is what the released character should keep.
            Vector3 craftVelocity = Body("Ship").GetPointVelocity(Actor.Position);
            game.Do(Config + "Fixes CraftReferenceFrame false", "run 0.05");
            Logged(game, "[Frame] Left 'Ship' frame (disabled in config).");
            // Projecting onto the horizontal plane drops the falling speed gained in the air,
            // leaving only the speed inherited from the ship.
            Assert.InRange(Vector3.Distance(Vector3.ProjectOnPlane(Actor.Velocity, Vector3.up), craftVelocity), 0f, 0.2f);
            Assert.Equal(30f, Actor.maxGroundVelocityChange);
            Assert.Equal(-1, (int)Actor.dynamicGroundLayerMask);
            Assert.Equal(1f, Actor.inheritedGroundPlanarVelocityMultiplier);
            // Standing still in the world, the character is left behind by the turning ship.
            Vector3 local = Local("Ship");
            game.Do("run 2");
            // Over 2 s the ship moves 6 m and turns 20 degrees, so a character that stays still in
            // the world ends up more than 1 m from its old local position.
            Assert.True(Vector3.Distance(local, Local("Ship")) > 1f);
        }

        [Fact]
        public void Off_the_craft_the_frame_is_kept_within_the_radius_and_released_after_the_leave_delay()
        {
            using var game = OnDeck(Config + "Fixes CraftLeaveDelay 0.2");
            // 2.5 m above the deck, within CraftProximityRadius (3 m): no ground contact, still in the frame.
            game.Do("onfoot at 100 504 0", "run 1");
            Assert.DoesNotContain(game.Log, l => l.Contains("[Frame] Left"));
            // 18.5 m above: out of range, released once the delay has passed.
            game.Do("onfoot at 100 520 0", "run 0.1");
            Assert.DoesNotContain(game.Log, l => l.Contains("[Frame] Left"));
            // The extra 0.2 s makes 0.3 s out of range, past the delay, so the frame is released.
            game.Do("run 0.2");
            Logged(game, "[Frame] Left 'Deck' frame (left the craft).");
        }

        [Fact]
        public void Network_corrections_of_another_players_craft_are_followed_but_not_jumps()
        {
            using var game = Start();
            // "remote" spawns the craft as another player's, whose moves arrive as network
            // corrections.
            game.Do(Verbose, "scene flight", "craft Other remote at 200 500 0 speed 0", "onfoot at 200 502 0", "run 1");
            Logged(game, "[Frame] Entered 'Other' frame (another player's craft) (standing on it).");
            // A correction of 2 m east and 1 m north, sqrt(4 + 1) = 2.24 m; the character should
            // follow to the deck at (202, 501.5, 1).
            game.Do("craft Other remote at 202 500 1", "run 0.05");
            Assert.InRange(Vector3.Distance(Actor.Position, new Vector3(202f, 501.5f, 1f)), 0f, 0.02f);
            // From 202 to 400 is 198 m, treated as a jump, so the character stays near x = 202.
            game.Do("craft Other remote at 400 500 0", "run 0.05");
            Assert.InRange(Actor.Position.x, 201.9f, 202.1f);
            Logged(game, "[Frame] 'Other' jumped 198 m (a respawn or teleport); not following it.");
            game.Do("run 1");
            // Only the 2.24 m correction is counted, so average and maximum match; the 198 m jump
            // is left out.
            Logged(game, "Network corrections followed: 1 (avg 2.24 m, max 2.24 m).");
        }

        [Fact]
        public void Standing_up_from_a_seat_puts_the_character_in_the_crafts_frame()
        {
            using var game = Start();
            // "onfoot" with no position stands the character up from its seat on the bus, which
            // has been flying at 60 m/s east.
            game.Do(Verbose, "scene flight", "craft Bus at 0 800 0 heading 90 speed 60 turn 5", "run 1", "onfoot");
            Logged(game, "[Frame] Stood up in 'Bus'. craftSpeed=60m/s exitPos(local)=(0.0, 1.5, 4.0)");
            // Standing up gives the character no velocity of its own, even though the bus moves at
            // 60 m/s.
            Assert.Equal(Vector3.zero, Actor.Velocity);
            game.Do("run 3");
            // After 3 s at 60 m/s and a 15 degree turn, the character is still at the exit
            // position in the bus's local space.
            Assert.InRange(Vector3.Distance(Local("Bus"), new Vector3(0f, 1.5f, 4f)), 0f, 0.05f);
        }

        [Fact]
        public void Character_neither_pushes_nor_weighs_on_the_craft_and_the_settings_come_back_when_off()
        {
            using var game = OnDeck();
            game.Do("run 2");
            Assert.False(Actor.canPushDynamicRigidbodies);
            Assert.False(Actor.applyWeightToGround);
            // With weight off, the hovering craft barely moves under the character.
            Assert.InRange(Body("Deck").linearVelocity.magnitude, 0f, 0.01f);
            game.Do(Config + "Fixes DisableWeightAndPushing false", "run 2");
            Assert.True(Actor.canPushDynamicRigidbodies);
            Assert.True(Actor.applyWeightToGround);
            // With weight back on, the character presses the hovering craft down faster than 0.1
            // m/s.
            Assert.True(Body("Deck").linearVelocity.y < -0.1f);
        }

        [Fact]
        public void Craft_bodies_take_no_collision_damage_from_characters()
        {
            using var game = OnDeck();
            var body = TestGame.Find<BodyScript>("Deck");
            Assert.Equal(0, body.Collisions);
            // With damage ignored, the landing counted no collision; turned back on, the same 2.5
            // m drop counts one with more than 6 damage.
            game.Do(Config + "Fixes IgnoreCharacterCollisionDamage false", "onfoot at 100 504 0", "run 1");
            Assert.Equal(1, body.Collisions);
            Assert.True(body.CollisionDamage > 6f);
        }

        [Fact]
        public void Craft_contacts_never_knock_the_character_down()
        {
            using var game = OnDeck();
            var ragdoll = TestGame.Find<CharacterRagdoll>("Character");
            // A 2.5 m fall lands at 7 m/s, above the 6 m/s that knocks a character down.
            game.Do("onfoot at 100 504 0", "run 1");
            Assert.False(ragdoll.IsKnockedDown);
            game.Do(Config + "Fixes IgnoreCraftRagdollContacts false", "onfoot at 100 504 0", "run 1");
            Assert.True(ragdoll.IsKnockedDown);
        }

        [Fact]
        public void An_explosion_pushes_a_knocked_down_characters_limbs_as_hard_as_a_standing_character()
        {
            // Contacts are allowed to knock the character down, so its limbs are free ragdoll
            // bodies when the blast hits.
            using var game = OnDeck(Config + "Fixes IgnoreCraftRagdollContacts false");
            game.Do("onfoot at 100 504 0", "run 1", "explode at 102 502 0", "run 0.05");
            var ragdoll = TestGame.Find<CharacterRagdoll>("Character");
            Assert.True(ragdoll.IsKnockedDown);
            // 2.06 m from the blast: 2000 N s x (1 - 2.06 / 30) = 1863 N s, over the character's 80 kg: 23.3 m/s.
            Assert.All(ragdoll.Limbs, l => Assert.InRange(l.linearVelocity.magnitude, 22.5f, 24f));
            game.Do(Config + "Fixes CapRagdollBlast false", "explode at 102 502 0", "run 0.05");
            // Without the cap the same blast drives each limb past 200 m/s.
            Assert.All(ragdoll.Limbs, l => Assert.True(l.linearVelocity.magnitude > 200f));
        }

        [Fact]
        public void On_foot_camera_turns_with_the_craft_unless_off()
        {
            using var game = OnShip();
            float yaw = CameraTransform.eulerAngles.y;
            game.Do("run 2");
            // 10 degrees a second for 2 s is 20 degrees of yaw, asserted within 19 to 21.
            Assert.InRange(Mathf.DeltaAngle(yaw, CameraTransform.eulerAngles.y), 19f, 21f);
            // The short run lets the new setting take effect before the reference yaw is read.
            game.Do(Config + "Fixes CameraFollowsCraft Off", "run 0.1");
            yaw = CameraTransform.eulerAngles.y;
            game.Do("run 2");
            Assert.InRange(Mathf.DeltaAngle(yaw, CameraTransform.eulerAngles.y), -0.1f, 0.1f);
        }

        [Fact]
        public void Full_follows_the_crafts_roll_and_steers_by_a_level_copy_while_yaw_only_keeps_the_horizon()
        {
            using var game = OnShip();
            var steering = Actor.GetComponentInChildren<CharacterStateController>();
            // A roll rate of 0.3 rad/s about the ship's forward axis; after 1 s the deck is tilted
            // about 0.3 rad, and cos 0.3 is about 0.955, below 0.99.
            Body("Ship").angularVelocity = Body("Ship").transform.forward * 0.3f;
            game.Do("run 1");
            Assert.True(Vector3.Dot(CameraTransform.up, Vector3.up) < 0.99f);
            // In Full mode the character steers by this separate object instead of the rolled
            // camera.
            Assert.Equal("WalkableCraft_SteeringReference", steering.ExternalReference.name);
            game.Do(Config + "Fixes CameraFollowsCraft YawOnly", "run 2");
            // 0.9999 allows less than a degree of tilt, so the horizon stays level.
            Assert.True(Vector3.Dot(CameraTransform.up, Vector3.up) > 0.9999f);
            Assert.Equal(CameraTransform, steering.ExternalReference);
        }

        [Fact]
        public void A_camera_hook_error_switches_following_off_with_one_log_line()
        {
            using var game = OnShip();
            var orbit = (OrbitCameraController)CameraManagerScript.Instance.Controller;
            FieldInfo target = typeof(OrbitCameraController).GetField("_targetTransform", BindingFlags.Instance | BindingFlags.NonPublic);
            // The working delegate is kept so the camera target can be restored once the error has
            // been raised.
            var working = (Func<Transform>)target.GetValue(orbit);
            // Every camera update throws for the next 0.5 s; the test then counts the switch-off
            // message to prove it was written once, not once per throw.
            target.SetValue(orbit, (Func<Transform>)(() => throw new InvalidOperationException("camera target lost")));
            game.Do("run 0.5");
            target.SetValue(orbit, working);
            game.Do("run 0.1");
            float yaw = CameraTransform.eulerAngles.y;
            // The ship turns 10 degrees in this second, but the camera must not follow it, since
            // following stayed off after the error.
            game.Do("run 1");
            Assert.Equal(1, Count(game, "Camera following switched off after an error: System.InvalidOperationException: camera target lost"));
            Assert.InRange(Mathf.DeltaAngle(yaw, CameraTransform.eulerAngles.y), -0.1f, 0.1f);
        }

        [Fact]
        public void Reset_view_hotkey_faces_the_character_and_the_diagnostics_hotkey_writes_the_diag_lines()
        {
            using var game = OnShip(Config + "Fixes ResetViewHotkey R", Config + "Debug DiagnosticsHotkey F10");
            // After 2 s the first-person view has turned about 20 degrees with the ship; following
            // is then switched off so it cannot undo the reset.
            game.Do("camera firstperson", "run 2", Config + "Fixes CameraFollowsCraft Off");
            Assert.InRange(Mathf.DeltaAngle(0f, CameraTransform.eulerAngles.y), 15f, 25f);
            // The character faces north (heading 0).
            game.Do("key R", "run 0.5");
            Assert.InRange(Mathf.DeltaAngle(0f, CameraTransform.eulerAngles.y), -0.1f, 0.1f);
            int before = Count(game, "[Diag]");
            game.Do("key F10");
            // One press of F10 writes exactly four "[Diag]" lines.
            Assert.Equal(before + 4, Count(game, "[Diag]"));
            Logged(game, "[Diag] Standing on 'Ship', a craft simulated here (yours or AI; not remote), ground layer 21 (Aircraft)");
            Logged(game, "[Diag] Camera follows craft: Off; view=First Person (character) (on foot)");
        }
    }
}
