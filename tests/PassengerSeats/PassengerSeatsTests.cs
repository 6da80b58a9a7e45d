// 005 Passenger Seats: one test a job, then the rules they rest on. Another player's Airliner hovers with its origin at
// (0, 500, 0): the deck is 1.5 m above it, passenger seats 2 and 3 stand on the deck 1.5 m left and right of the middle
// (the pilot seat is the cockpit's, 4 m ahead). It is the scene's second network object (id 1); the local player is 0,
// the first to join is 1.
using System;
using System.Linq;
using System.Reflection;
using Assets.Scripts;
using Assets.Scripts.Craft.Parts.Modifiers;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Input;
using BepInEx.Bootstrap;
using HarmonyLib;
using Lightbug.CharacterControllerPro.Core;
using UnityEngine;
using Xunit;

namespace Tests.PassengerSeats
{
    /// <summary>
    /// Tests for the passenger seat part: a player on foot sits in a free passenger seat of a
    /// craft, stands up again, and sees other players sitting. Each test goes through Start, which
    /// clears the part's static Disabled flag, because the part stays loaded between tests. Most
    /// tests then use OnDeck to put the local player on the deck of a remote Airliner. The G key
    /// sits or stands the local player. Other players' seating is played in by hand-built type 200
    /// messages made with Message, and what the part sends is read back with SentTo. Refusing
    /// installs a Harmony prefix, through the TestGame "before" callback, that makes one of the
    /// part's patch classes fail to apply.
    /// </summary>
    public class PassengerSeatsTests
    {
        const string Guid = "jalteria.sp2.passengerseats";
        /// <summary>
        /// The player stands at seat 2's x, on the deck (500 + 1.5), 1.2 m behind the middle. The
        /// sit test logs this spot as 0.9 m from seat 2.
        /// </summary>
        const string BesideSeat2 = "onfoot at -1.5 501.5 -1.2";

        static FlightScenePlayer Local => FlightSceneScript.Instance.LocalPlayer;
        static FlightScenePlayer Bob => FlightSceneScript.Instance.AllPlayers.First(p => p.Name == "Bob");
        /// <summary>
        /// Only seats on remote aircraft match, so the player's own Airliner in the Enter/Exit test
        /// is never picked here.
        /// </summary>
        static SeatScript Seat(int id) => TestGame.All<SeatScript>().First(s => s.PartScript.Part.Id == id && s.PartScript.Aircraft.RemoteAircraft);
        /// <summary>
        /// Turns the seat's SeatedPosition from the seat's local frame into world space.
        /// </summary>
        static Vector3 SeatedAt(int id) => Seat(id).transform.TransformPoint(Seat(id).Data.SeatedPosition);
        /// <summary>
        /// The proxy object is named "PassengerSeat_" plus the player id. It is null when that
        /// player holds no seat.
        /// </summary>
        static Transform Proxy(int playerId) => TestGame.Find<Transform>("PassengerSeat_" + playerId);
        /// <summary>
        /// Returns the payload of every delivered message of type 200 to that player, in the order
        /// delivered.
        /// </summary>
        static byte[][] SentTo(int playerId)
            => FlightSceneScript.Instance.FlightSceneNetwork.Delivered.Where(d => d.PlayerId == playerId && (byte)d.Type == 200).Select(d => d.Data).ToArray();
        static int Count(TestGame game, string text) => game.Log.Count(l => l.Contains(text));
        static void Logged(TestGame game, string text) => Assert.Contains(game.Log, l => l.Contains(text));
        /// <summary>
        /// Positions must match within 1 cm unless another tolerance is given.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float within = 0.01f) => Assert.InRange(Vector3.Distance(expected, actual), 0f, within);

        // A passenger message as another player's machine sends it (hex, little-endian).
        static string Message(byte op, int playerId, int craftId, int seatId, params float[] exit)
            => "rpc Bob 200 " + BitConverter.ToString(new[] { (byte)0x5A, op }
                .Concat(BitConverter.GetBytes(playerId)).Concat(BitConverter.GetBytes(craftId)).Concat(BitConverter.GetBytes(seatId))
                .Concat(exit.SelectMany(BitConverter.GetBytes)).ToArray()).Replace("-", "");

        // The part stays loaded from one test to the next; a test that switched it off would leave it off.
        static TestGame Start(Action<string> before = null)
        {
            // The "before" callback goes to the TestGame constructor, which is where Refusing
            // installs its patch.
            var game = new TestGame(before);
            Type passengers = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly.GetType("PassengerSeats.Passengers");
            // Disabled is a static property, so it has to be reset by reflection on the part's own
            // assembly.
            passengers.GetProperty("Disabled").SetValue(null, false);
            return game;
        }

        // On the deck of another player's hovering Airliner, beside seat 2.
        static TestGame OnDeck(Action<string> before = null)
        {
            var game = Start(before);
            // Verbose logging is set before the scene loads, and the Airliner is remote, so it
            // counts as another player's craft.
            game.Do("config " + Guid + " Debug VerboseLogging true", "scene flight", "craft Airliner remote at 0 500 0 speed 0", BesideSeat2, "run 1");
            return game;
        }

        // Bob has joined on foot beside seat 3.
        static void BobJoins(TestGame game) => game.Do("join Bob", "onfoot remote Bob at 1.5 501.5 -1", "run 0.5");

        [Fact]
        public void The_sit_key_seats_the_player_in_the_nearest_free_passenger_seat()
        {
            using var game = OnDeck();
            game.Do("key G");
            Logged(game, "Nearest free passenger seat: seat 2 of 'Airliner', 0.9 m away (another player's craft).");
            Logged(game, "Player 0 sat in seat 2 of craft 'Airliner'.");
            // Sitting reparents the player's graphics under the proxy PassengerSeat_0 and uses the
            // seated animation with Normal animator update.
            Assert.Equal(Proxy(0), Local.Graphics.parent);
            Near(SeatedAt(2), Local.Graphics.position);
            Assert.Equal(ResourceLoader.SeatedAnimation, Local.CharacterAnimator.runtimeAnimatorController.name);
            Assert.Equal(AnimatorUpdateMode.Normal, Local.CharacterAnimator.updateMode);
            Assert.Equal(Local.Graphics, Seat(2).GetComponent<Assets.Scripts.Craft.Parts.Modifiers.Character.IKSeatScript>().Posed);
            // The hidden character is frozen: its body is kinematic with no collisions, and its
            // actor and collider are off. Its camera vantage stays enabled, the craft controls go
            // on, and the camera views the Airliner.
            Rigidbody body = Local.CharacterActor.GetComponent<Rigidbody>();
            Assert.True(body.isKinematic);
            Assert.False(body.detectCollisions);
            Assert.False(Local.CharacterActor.enabled);
            Assert.False(Local.CharacterActor.GetComponent<Collider>().enabled);
            Assert.True(Local.CharacterActor.GetComponent<Assets.Scripts.Character.Camera.CharacterCameraVantage>().enabled);
            Assert.True(InputWrapper.CraftControls);
            Assert.Equal("Airliner", CameraManagerScript.Instance.ViewedCraft.name);
        }

        [Fact]
        public void Without_a_free_passenger_seat_in_range_the_player_is_told_what_is_near()
        {
            using var game = OnDeck();
            // At z -5 the nearest free seat is 4.9 m away, beyond the 2.5 m sit range. The pilot
            // seat is counted within 15 m but is never offered.
            game.Do("onfoot at 0 501.5 -5", "run 0.5", "key G");
            Logged(game, "No passenger seat within 2.5 m (Controls/SitRange). Within 15 m: 1 craft(s), 3 seat(s): 1 pilot/driver seat(s), " +
                         "0 switched off, 0 taken, 2 too far; the nearest free one is 4.9 m away, seat 2 of 'Airliner' (another player's craft).");
            // Seat 2 switched off, Bob in seat 3, the pilot seat never offered: nothing to sit in right beside them.
            Seat(2).enabled = false;
            BobJoins(game);
            // Seat 2 is switched off and Bob is seated in 3 by message. Standing between them at z
            // 1, the player gets the count of the seats switched off and taken.
            game.Do(Message(1, 1, 1, 3), "onfoot at 0 501.5 1", "run 0.5", "key G");
            Logged(game, "Within 15 m: 1 craft(s), 3 seat(s): 1 pilot/driver seat(s), 1 switched off, 1 taken, 0 too far.");
            game.Do("onfoot at 0 501.5 40", "run 0.5", "key G");
            Logged(game, "No passenger seat: no craft has a seat within 15 m of you (2 craft(s) in the scene).");
            // Every attempt failed, so no proxy was ever made.
            Assert.Null(Proxy(0));
        }

        [Fact]
        public void The_sit_key_again_stands_the_player_up_in_front_of_the_seat_in_the_crafts_frame()
        {
            using var game = OnDeck();
            // Verbose logging is turned on for the walkable craft part too, since the "[Frame]"
            // line asserted below is one of its lines.
            game.Do("config jalteria.sp2.walkablecraft Debug VerboseLogging true", "key G", "run 1", "key G");
            Logged(game, "Player 0 left passenger seat 2.");
            // 0.3 m above the seat and 0.8 m ahead of it.
            Near(new Vector3(-1.5f, 501.8f, 0.8f), Local.CharacterActor.Position);
            // The craft-local exit is the world point minus the Airliner origin (0, 500, 0).
            Logged(game, "[Frame] Stood up in 'Airliner' (another player's craft). craftSpeed=0m/s exitPos(local)=(-1.5, 1.8, 0.8)");
            Assert.Equal(Local.CharacterActor.transform, Local.Graphics.parent);
            Assert.Equal(ResourceLoader.StandingAnimation, Local.CharacterAnimator.runtimeAnimatorController.name);
            Assert.Null(Seat(2).GetComponent<Assets.Scripts.Craft.Parts.Modifiers.Character.IKSeatScript>().Posed);
            Assert.False(Local.CharacterActor.GetComponent<Rigidbody>().isKinematic);
            Assert.True(Local.CharacterActor.enabled);
            Assert.False(InputWrapper.CraftControls);
            Assert.Null(CameraManagerScript.Instance.ViewedCraft);
            game.Do("run 0.1");
            // The proxy is removed a frame after standing, not at once.
            Assert.Null(Proxy(0));
        }

        [Fact]
        public void Something_just_ahead_of_the_seat_brings_the_exit_point_back_to_0_35_m_short_of_it()
        {
            using var game = OnDeck();
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            // The wall is 0.1 m thick and centred at z 0.55, so its near face is at z 0.5. The
            // exit moves back to 0.5 − 0.35 = 0.15, which is checked between 0.14 and 0.16.
            wall.size = new Vector3(1f, 1f, 0.1f);
            // Its near face 0.5 m ahead of the seat, at the height the exit is looked for.
            wall.transform.position = new Vector3(-1.5f, 501.8f, 0.55f);
            game.Do("key G", "run 0.5", "key G");
            Assert.InRange(Local.CharacterActor.Position.z, 0.14f, 0.16f);
        }

        [Fact]
        public void The_seated_figure_and_the_hidden_character_follow_a_moving_seat()
        {
            using var game = OnDeck();
            game.Do("key G", "craft Airliner remote speed 5", "run 2");
            // At 5 m/s for 2 s the seat moves about 10 m along z, so the test checks 9 to 11.
            Assert.InRange(Seat(2).transform.position.z, 9f, 11f);
            Near(SeatedAt(2), Local.Graphics.position);
            // The character's transform and its Rigidbody position both follow the seat, not just
            // the visible figure.
            Near(SeatedAt(2), Local.CharacterActor.transform.position);
            Near(SeatedAt(2), Local.CharacterActor.GetComponent<Rigidbody>().position);
        }

        [Fact]
        public void Seat_and_unseat_messages_go_to_the_other_players_and_the_seat_is_sent_again_every_3_s()
        {
            using var game = OnDeck();
            BobJoins(game);
            game.Do(BesideSeat2, "run 0.5", "key G");
            byte[] seat = SentTo(1).Single();
            // Op 1 from player 0 for craft 1, seat 2, each as a little-endian int after the 0x5A
            // byte.
            Assert.Equal(new byte[] { 0x5A, 1, 0, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0 }, seat);
            game.Do("run 2.9");
            // The seat was taken 2.9 s ago, so it hasn't been sent again yet. 0.2 s later, past 3
            // s, the second copy goes out.
            Assert.Single(SentTo(1));
            game.Do("run 0.2");
            Assert.Equal(2, SentTo(1).Length);
            game.Do("key G");
            byte[] unseat = SentTo(1).Last();
            Assert.Equal(26, unseat.Length);
            Assert.Equal(new byte[] { 0x5A, 2, 0, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0 }, unseat.Take(14));
            // Floats at offsets 14, 18 and 22 give the exit in the seat's frame: 0.3 m up and 0.8
            // m ahead.
            Near(new Vector3(0f, 0.3f, 0.8f), new Vector3(BitConverter.ToSingle(unseat, 14), BitConverter.ToSingle(unseat, 18), BitConverter.ToSingle(unseat, 22)));
        }

        [Fact]
        public void Another_players_seat_and_unseat_messages_sit_their_figure_down_and_stand_it_up_at_the_exit_they_give()
        {
            using var game = OnDeck();
            BobJoins(game);
            game.Do(Message(1, 1, 1, 3), "run 0.5");
            Logged(game, "[Net] Player 1 seated in craft 1 seat 3.");
            Assert.Equal(Proxy(1), Bob.Graphics.parent);
            // While seated, Bob's avatar is hidden and his graphics hang under proxy
            // PassengerSeat_1.
            Assert.False(Bob.AvatarActive);
            Near(SeatedAt(3), Bob.Graphics.position);
            Near(SeatedAt(3), Bob.Avatar.transform.position);
            game.Do(Message(2, 1, 1, 3, 0f, 0.3f, 1f));
            Logged(game, "[Net] Player 1 left their seat.");
            Assert.True(Bob.AvatarActive);
            Assert.Equal(Bob.CharacterActor.transform, Bob.Graphics.parent);
            // The exit in the message is seat-local, so it is checked through
            // Seat(3).TransformPoint.
            Near(Seat(3).transform.TransformPoint(new Vector3(0f, 0.3f, 1f)), Bob.CharacterActor.transform.position);
            // The player's own messages come back over the loopback and are left alone.
            game.Do("key G");
            Assert.Contains(game.Log, l => l.Contains("Player 0 sat in seat 2"));
            Assert.DoesNotContain(game.Log, l => l.Contains("[Net] Player 0"));
        }

        [Fact]
        public void Seat_messages_that_cannot_be_true_are_ignored()
        {
            using var game = OnDeck();
            BobJoins(game);
            // These messages name craft 7, which doesn't exist, seat 9, which the Airliner lacks,
            // and seat 1, which the part won't give out. Each is refused with its own reason.
            game.Do(Message(1, 1, 7, 3), Message(1, 1, 1, 9), Message(1, 1, 1, 1));
            Logged(game, "[Net] Ignored seat message for player 1: craft 7 isn't loaded here.");
            Logged(game, "[Net] Ignored seat message for player 1: no seat 9 on 'Airliner'.");
            Logged(game, "[Net] Ignored seat message for player 1: seat 1 isn't a free passenger seat.");
            // The local player now holds seat 2, so Bob's claim to it is refused.
            game.Do("key G", Message(1, 1, 1, 2));
            Logged(game, "[Net] Ignored seat message for player 1: the seat is taken or they're in a craft.");
            game.Do("onfoot remote Bob at 1.5 501.5 60", "run 0.5", Message(1, 1, 1, 3));
            Logged(game, "[Net] Ignored seat message for player 1: 60 m from the seat.");
            // This payload is only 5 bytes, too short for a seat message.
            game.Do("rpc Bob 200 5A01010000");
            Logged(game, "Bad passenger message:");
            Assert.Null(Proxy(1));
        }

        [Fact]
        public void Another_players_seat_is_dropped_after_10_s_of_silence_or_3_s_of_reports_far_from_it()
        {
            using var game = OnDeck();
            BobJoins(game);
            // The refresh at 9.5 s restarts the 10 s count. At 19 s the seat still holds, and it
            // drops at 20 s, 10.5 s after the last report.
            game.Do(Message(1, 1, 1, 3), "run 9.5", Message(1, 1, 1, 3), "run 9.5");
            Assert.NotNull(Proxy(1));
            game.Do("run 1");
            Logged(game, "Passenger seat of player 1 no longer valid (playerGone=False, seatGone=False, timedOut=True, evicted=False).");
            Assert.Null(Proxy(1));

            // The seat message here seats Bob again after the timeout. Being back near the seat
            // for 0.2 s restarts the 3 s count, so 3 s away isn't yet enough and the eviction
            // comes 0.5 s later.
            game.Do(Message(1, 1, 1, 3), "onfoot remote Bob at 200 500 0", "run 2.5", "onfoot remote Bob at 1.5 501.5 -1", "run 0.2",
                "onfoot remote Bob at 200 500 0", "run 3");
            Assert.Equal(0, Count(game, "isn't at their passenger seat"));
            game.Do("run 0.5");
            Logged(game, "Player 1's character isn't at their passenger seat; showing them standing.");
            Logged(game, "evicted=True).");
            Assert.True(Bob.AvatarActive);
        }

        [Fact]
        public void Everyone_stands_up_when_the_flight_scene_unloads_and_the_cursor_is_let_go()
        {
            using var game = OnDeck();
            BobJoins(game);
            game.Do(Message(1, 1, 1, 3), "key G", "run 0.5");
            // While seated the cursor is locked. Unloading the scene stands both players up, frees
            // the cursor and destroys Bob's character.
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            GameObject bobCharacter = Bob.CharacterActor.gameObject;
            game.Do("scene menu");
            Logged(game, "Player 0 left passenger seat 2.");
            Logged(game, "Player 1 left passenger seat 3.");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Assert.True(bobCharacter == null);
        }

        [Fact]
        public void A_seat_switched_off_or_a_player_leaving_ends_the_seat()
        {
            using var game = OnDeck();
            BobJoins(game);
            game.Do(Message(1, 1, 1, 3), "key G", "run 0.5");
            Seat(2).enabled = false;
            game.Do("run 0.1");
            // Switching the seat off ends the local seat with seatGone set and sends Bob an op 2
            // unseat message.
            Logged(game, "Passenger seat of player 0 no longer valid (playerGone=False, seatGone=True, timedOut=False, evicted=False).");
            Assert.Equal(Local.CharacterActor.transform, Local.Graphics.parent);
            Assert.Equal(0x5A, SentTo(1).Last()[0]);
            Assert.Equal(2, SentTo(1).Last()[1]);
            Transform bobsGraphics = Bob.Graphics;
            // When Bob leaves, his seat ends, his proxy goes a frame later and his graphics are
            // destroyed.
            game.Do("leave Bob");
            Logged(game, "Player 1 left passenger seat 3.");
            game.Do("run 0.1");
            Assert.Null(Proxy(1));
            Assert.True(bobsGraphics == null);
        }

        [Fact]
        public void Enter_Exit_Craft_stands_a_passenger_up_without_also_getting_into_the_craft()
        {
            using var game = Start();
            // The player's own Airliner: its cockpit is within reach of seat 2.
            game.Do("config " + Guid + " Debug VerboseLogging true", "scene flight", "craft Airliner at 0 600 100 speed 0",
                "onfoot at -1.5 601.5 98.8", "run 0.5", "key G", "run 0.5", "key F", "run 0.1");
            Logged(game, "Player 0 left passenger seat 2.");
            Assert.Null(Local.Aircraft);
            game.Do("key F", "run 0.1");
            Assert.Equal("Airliner", Local.Aircraft.name);
        }

        [Fact]
        public void A_passenger_given_a_new_craft_to_fly_stands_up_first()
        {
            using var game = OnDeck();
            // Being given the Glider while seated stands the player up before they take the craft.
            game.Do("key G", "run 0.5", "craft Glider at 0 800 0 speed 0", "run 0.1");
            Logged(game, "Player 0 left passenger seat 2.");
            Assert.Equal("Glider", Local.Aircraft.name);
            Assert.Null(Proxy(0));
            Assert.Equal(Local.CharacterActor.transform, Local.Graphics.parent);
        }

        [Fact]
        public void Repeated_errors_switch_the_part_off_and_stand_the_passenger_up()
        {
            using var game = OnDeck();
            game.Do("key G", "run 0.5");
            // Without the game's root object every tick fails.
            UnityEngine.Object.Destroy(Game.Instance.gameObject);
            // Three failures are logged by 4.9 s and the seat is still held. By 5.1 s the part has
            // switched off and put the graphics back under the character.
            game.Do("run 4.9");
            Assert.Equal(3, Count(game, "[Error:Passenger Seats] Update failed:"));
            Assert.NotNull(Proxy(0));
            game.Do("run 0.2");
            Logged(game, "Passenger Seats switched itself off for this session after repeated errors.");
            Assert.Equal(Local.CharacterActor.transform, Local.Graphics.parent);
        }

        /// <summary>
        /// The full name of the patch class that RefusePatch makes fail. It is static because the
        /// prefix is a static Harmony method.
        /// </summary>
        static string _refused;

        static void RefusePatch(PatchClassProcessor __instance)
        {
            // Reads PatchClassProcessor's private containerType field and throws
            // MissingMethodException for the matching class, so only that class fails to patch.
            if (((Type)AccessTools.Field(typeof(PatchClassProcessor), "containerType").GetValue(__instance)).FullName == _refused)
                throw new MissingMethodException("no such game method");
        }

        // The game without the hook one of the part's patch classes needs.
        static TestGame Refusing(string patchClass)
            => OnDeck(_ =>
            {
                _refused = "PassengerSeats." + patchClass;
                // The prefix is installed on PatchClassProcessor.Patch under the Harmony id
                // "tests", through the "before" callback, before the scene is loaded.
                new Harmony("tests").Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                    prefix: new HarmonyMethod(typeof(PassengerSeatsTests), nameof(RefusePatch)));
            });

        [Fact]
        public void Without_a_core_hook_the_part_is_disabled()
        {
            using var game = Refusing("EnterAircraftPatch");
            // When EnterAircraftPatch fails, the whole part turns off, so G seats nobody.
            Logged(game, "Patch EnterAircraftPatch skipped (the game may have changed; that part stays off): MissingMethodException: no such game method");
            Logged(game, "Passenger Seats is disabled: a required game hook is missing (the game may have changed).");
            game.Do("key G");
            Assert.Null(Proxy(0));
        }

        [Fact]
        public void Without_the_remote_character_hook_other_players_stay_standing_but_sitting_still_works()
        {
            using var game = Refusing("RemoteCharacterDataPatch");
            // When RemoteCharacterDataPatch fails, Bob's seat message makes no proxy, but the
            // local player can still sit.
            Logged(game, "Other passengers will be shown standing (their character hook is missing); sitting still works.");
            BobJoins(game);
            game.Do(Message(1, 1, 1, 3), "key G");
            Assert.Null(Proxy(1));
            Assert.NotNull(Proxy(0));
        }
    }
}
