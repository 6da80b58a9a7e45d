/*
 * Lets players sit in free passenger seats of craft and keeps every client agreeing on who sits
 * where. The shared table ByPlayerId maps a network player id to a SeatedPassenger record. Tick
 * reads the sit key: it seats the local player through Apply and broadcasts a seat message,
 * resends that message every few seconds while seated, and stands the player up through
 * RequestUnseat. OnMessage decodes other players' messages and, after several checks, applies or
 * removes them. Apply records each change it makes on the record so that Remove or Undo can
 * reverse exactly those changes. Scene and player lifecycle hooks reset or tear down this shared
 * static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts;
using Assets.Scripts.Character.Camera;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Craft.Parts.Modifiers;
using Assets.Scripts.Craft.Parts.Modifiers.Character;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Input;
using Assets.Scripts.Multiplayer;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using Jundroo.Common.Resource;
using Lightbug.CharacterControllerPro.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using Channel = FishNet.Transporting.Channel;

namespace PassengerSeats
{
    /// <summary>
    /// Lets players sit in the free passenger seats of a craft they're standing on.
    ///
    /// Who sits where is sent to everyone as a small message over the flight scene's own message channel.
    /// Every client that gets it moves that player's figure into the seat; the seat animation is the game's own.
    ///
    /// Sitting down: stand next to a free passenger seat and press the sit key. Getting up: press it again,
    /// or use Enter/Exit Craft.
    /// </summary>
    internal static class Passengers
    {
        /// <summary>
        /// A 'FlightSceneClientRpcType' value the game never uses, so the game's own handlers never claim
        /// our messages.
        /// </summary>
        public const FlightSceneClientRpcType MessageType = (FlightSceneClientRpcType)0xC8;

        /// <summary>
        /// First byte of every message; TryReadPlayerId and OnMessage reject data whose first byte
        /// differs.
        /// </summary>
        private const byte Magic = 0x5A;
        /// <summary>
        /// Op codes go in the second byte. A seat message is 14 bytes: magic (1), op (1), player id
        /// (4), craft object id (4) and seat part id (4). An unseat message adds three floats for
        /// the exit point, 26 bytes in all.
        /// </summary>
        private const byte OpSeat = 1;
        private const byte OpUnseat = 2;

        /// <summary>Seat state is sent again this often so players who join later learn it too.</summary>
        private const float RebroadcastInterval = 3f;

        /// <summary>A seated player who stays silent this long counts as gone.</summary>
        private const float SeatTimeout = 10f;

        /// <summary>Beyond this, another player's character can't really be sitting in the seat.</summary>
        private const float MaxSeatDistance = 30f;

        /// <summary>How long another player's character may be missing from its seat before we stop
        /// trusting the message about where they are.</summary>
        private const float FarGrace = 3f;

        /// <summary>The flight scene's network script the messages go over.</summary>
        private static FlightSceneNetworkScript _network;

        /// <summary>
        /// Unscaled time when the local seat message is next resent. It is set when the player sits
        /// down and again at each resend.
        /// </summary>
        private static float _nextRebroadcast;

        /// <summary>True once the flight scene is unloading.</summary>
        private static bool _sceneEnding;

        /// <summary>
        /// Leaving a seat while the designer has the world view: unlocking the controls and handing the
        /// cameras back wait until the view is released again.
        /// </summary>
        private static bool _viewRestorePending;

        /// <summary>
        /// Cached reflection handle for FlightScenePlayer's "_emptyAvatar" field. The Resolved flag
        /// makes the lookup run only once, even when it finds nothing and the handle stays null.
        /// </summary>
        private static FieldInfo _emptyAvatarField;
        private static bool _emptyAvatarResolved;

        /// <summary>
        /// Cached handle for CameraManagerScript.ReinitializeCameras, looked up once. The Warned
        /// flag limits the "unavailable" warning to a single log line.
        /// </summary>
        private static MethodInfo _reinitializeCameras;
        private static bool _reinitializeResolved;
        private static bool _reinitializeWarned;

        /// <summary>Seats farther than this from the player aren't looked at.</summary>
        private const float NearbyRadius = 15f;

        /// <summary>Height of the character capsule.</summary>
        private const float CharacterHeight = 1.8f;

        /// <summary>Set on shutdown; messages are ignored from then on.</summary>
        public static bool Disabled { get; private set; }

        /// <summary>The sat passenger on this client (there's only ever one, it's in one craft at a time).</summary>
        public static SeatedPassenger LocalPassenger => ByPlayerId.Values.FirstOrDefault(p => p.IsLocal);

        /// <summary>Is this player sitting in a passenger seat?</summary>
        public static bool IsPassenger(int playerId) => ByPlayerId.ContainsKey(playerId);

        /// <summary>
        /// Returns null for a player who isn't seated, instead of throwing as the indexer would.
        /// </summary>
        public static SeatedPassenger Get(int playerId) => ByPlayerId.TryGetValue(playerId, out var passenger) ? passenger : null;

        /// <summary>
        /// Unscaled time keeps the resend interval, the timeout and the far grace running even when
        /// Time.timeScale changes.
        /// </summary>
        private static float Now => Time.unscaledTime;

        /// <summary>
        /// At most one entry per player id. Apply adds entries; Remove, Undo, cleanup and scene
        /// tear-down take them out. Remove and Undo only drop the entry if it is the same object
        /// they were given, so tearing down a replaced record never deletes its successor.
        /// </summary>
        public static readonly Dictionary<int, SeatedPassenger> ByPlayerId = new Dictionary<int, SeatedPassenger>();

        /// <summary>
        /// Remove sets this to Time.frameCount on the frame the local player stands up. It stays -1
        /// until that first happens.
        /// </summary>
        public static int LocalUnseatFrame = -1;

        /// <summary>
        /// Must run before Tick or OnMessage do anything in a new flight scene. It resets the state
        /// and hooks the unloading event, then subscribes to messages.
        /// </summary>
        public static void OnFlightSceneAwake(FlightSceneScript scene)
        {
            // Drops any records left over from a previous scene.
            ByPlayerId.Clear();
            _sceneEnding = false;
            _viewRestorePending = false;

            scene.FlightSceneUnloading += OnFlightSceneUnloading;

            _network = scene.FlightSceneNetwork;

            // Without a network script, nothing can be sent or received. Tick also returns early
            // while _network is null.
            if (_network == null)
            {
                Plugin.Log.LogWarning("No FlightSceneNetwork; passenger seats disabled for this scene.");
                return;
            }

            // Registers OnMessage for the unused message type, so only this class handles these
            // payloads.
            _network.SubscribeToClientRpc(MessageType, OnMessage, true);
            Plugin.Verbose("Subscribed to passenger messages.");
        }

        /// <summary>
        /// Stands every seated player up when the scene unloads, then forgets the network.
        /// </summary>
        private static void OnFlightSceneUnloading(object sender, EventArgs e)
        {
            // Set first so that Remove neither restores the view nor hands off to a walkable
            // craft, and so that Tick and OnMessage ignore further work.
            _sceneEnding = true;
            // Read before the loop, because the removals empty the table.
            var hadLocal = LocalPassenger != null;

            // Work on a copy, the tear-down may remove entries as it goes.
            foreach (var seated in ByPlayerId.Values.ToList())
            {
                // Passing hasExit false with a zero vector makes Remove compute a fresh exit point
                // from the seat when one exists. Step swallows failures, so one broken record
                // doesn't stop the others.
                Step("stand up for scene exit", () => Remove(seated, Vector3.zero, hasExit: false));
            }

            // Also clears any entry that Remove skipped because it had already been replaced.
            ByPlayerId.Clear();
            _network = null;

            // Remove leaves controls and cameras alone while the scene ends, because ViewLocked is
            // true then, so only the cursor is freed here.
            if (hadLocal)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Entering the designer: the local passenger stands up first.
        /// </summary>
        public static void OnEnteringDesigner()
        {
            var local = LocalPassenger;

            if (local != null)
            {
                // The message goes out before the local tear-down. If the designer is already
                // active, ViewLocked makes Remove defer the view restore until Tick sees the
                // designer released.
                RequestUnseat(local);
            }
        }

        /// <summary>
        /// True while switching which camera is shown shouldn't happen: the game is leaving, or the
        /// designer is taking the world view.
        /// </summary>
        private static bool ViewLocked()
        {
            // While the scene ends, no camera or control switch is done at all, not even a
            // deferred one.
            if (_sceneEnding)
            {
                return true;
            }

            // A missing scene instance also counts as locked.
            var scene = FlightSceneScript.Instance;
            return scene == null || (scene.Designer?.Active ?? false);
        }

        public static void Shutdown()
        {
            // Set first so that messages arriving during this tear-down are ignored by OnMessage.
            Disabled = true;

            foreach (var seated in ByPlayerId.Values.ToList())
            {
                try
                {
                    // The local seat is announced to others as it is removed. Remote players are
                    // only stood up on this client.
                    if (seated.IsLocal)
                    {
                        RequestUnseat(seated);
                    }
                    else
                    {
                        Remove(seated, Vector3.zero, hasExit: false);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Couldn't stand player {seated.PlayerId} up: {e.Message}");
                }
            }

            // Clears entries whose removal threw before they left the table.
            ByPlayerId.Clear();
        }

        /// <summary>
        /// Order of work in each call: guards, designer check, any pending view restore, cleanup of
        /// invalid seats, then either the seated or the standing branch.
        /// </summary>
        public static void Tick()
        {
            var scene = FlightSceneScript.Instance;
            var local = scene != null ? scene.LocalPlayer : null;

            // No local player, no network or a scene that is ending means there is nothing to do.
            if (local == null || _network == null || _sceneEnding)
            {
                return;
            }

            // Nothing happens while the designer has the world view; a pending view restore waits until
            // it's released.
            if (scene.Designer?.Active ?? false)
            {
                return;
            }

            // This runs only once the designer has let go of the view. If the player has since
            // entered a craft, the controls and cameras are left as they are.
            if (_viewRestorePending)
            {
                _viewRestorePending = false;

                if (local.Aircraft == null)
                {
                    Step("restore controls", InputWrapper.UseCharacterControls);
                    Step("restore camera", () => ReinitializeCameras(local, null));
                }
            }

            // Runs before LocalPassenger is read, so a local seat dropped here counts as standing
            // for the rest of this call.
            CleanUpBrokenSeats();

            var seated = LocalPassenger;

            var keyboard = Keyboard.current;
            var sitKey = Plugin.SitKey.Value;
            // True only when a keyboard exists, a sit key is configured, the key has a control,
            // and it went down this frame.
            var sitPressed = keyboard != null && sitKey != Key.None && keyboard[sitKey] != null && keyboard[sitKey].wasPressedThisFrame;
            // Keys are ignored while the UI blocks keyboard input or the game is paused.
            var keyboardOk = Game.Instance.UserInterface.AllowKeyboardInputs && !PauseManager.Paused;

            if (seated != null)
            {
                // While seated, either the sit key or the game's Enter/Exit Craft input stands the
                // player up.
                var exitPressed = sitPressed || SafeEnterExitPressed();

                if (keyboardOk && exitPressed)
                {
                    RequestUnseat(seated);
                }
                else if (Now >= _nextRebroadcast)
                {
                    // Example: sitting at t=10 sets the next resend to 13; a call at 13.02 resends
                    // and sets 16.02, and so on. A key press wins over a due resend in the same
                    // call.
                    _nextRebroadcast = Now + RebroadcastInterval;
                    Send(WriteSeat(seated.PlayerId, seated.Craft, seated.SeatPartId));
                }

                // A seated player never searches for a new seat in the same call.
                return;
            }

            // Only while standing somewhere, not while in a craft.
            if (keyboardOk && sitPressed && local.Aircraft == null && local.CharacterActor != null)
            {
                // The search also checks the configured sit range and logs why nothing was found.
                var (craft, seat) = FindNearestFreeSeat(local);

                if (seat == null)
                {
                    return;
                }

                // The part id, not the SeatScript, is what the message carries; receivers look it
                // up on the craft with the same object id.
                var seatPartId = seat.PartScript.Part.Id;

                // Apply returns false when the player can't be seated or an undo ran. Only a
                // success is announced and starts the resend timer.
                if (Apply(local, craft, seat, seatPartId))
                {
                    _nextRebroadcast = Now + RebroadcastInterval;
                    Send(WriteSeat(local.NetworkPlayer.PlayerId, craft, seatPartId));
                }
            }
        }

        /// <summary>
        /// Any exception, for example from a missing input instance or binding, counts as "not
        /// pressed".
        /// </summary>
        private static bool SafeEnterExitPressed()
        {
            try
            {
                return GameInputs.Instance.EnterExitCraft.GetButtonUpIfEnabled();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Scans every networked craft in the scene and keeps the closest free passenger seat
        /// within Plugin.SitRange. The counters only feed the log message shown when no seat
        /// qualifies.
        /// </summary>
        private static (NetworkAircraftScript craft, SeatScript seat) FindNearestFreeSeat(FlightScenePlayer player)
        {
            var actor = player.CharacterActor;
            var feet = actor.Position;
            var up = actor.Up;
            // There are two distances. Seats whose transform is more than NearbyRadius (15 m) from
            // the feet are skipped cheaply; the rest are measured with SeatDistance against the
            // configured range.
            var range = Plugin.SitRange.Value;

            NetworkAircraftScript bestCraft = null;
            SeatScript bestSeat = null;
            var bestDistance = float.MaxValue;

            var craftCount = 0;
            var nearbyCraftCount = 0;
            var seatCount = 0;
            var pilotSeats = 0;
            var switchedOff = 0;
            var taken = 0;
            var tooFar = 0;
            var nearestFreeDistance = float.MaxValue;
            string nearestFreeName = null;

            // A sort-free find over all loaded craft, local or other players'. Craft without an
            // AircraftScript are skipped.
            foreach (var craft in UnityEngine.Object.FindObjectsByType<NetworkAircraftScript>(FindObjectsSortMode.None))
            {
                var aircraft = craft != null ? craft.AircraftScript : null;

                if (aircraft == null)
                {
                    continue;
                }

                craftCount++;
                var hasNearbySeat = false;

                foreach (var seat in aircraft.GetComponentsInChildren<SeatScript>())
                {
                    if (seat == null || seat.PartScript == null || seat.PartScript.Part == null)
                    {
                        continue;
                    }

                    // Squared distances avoid a square root: 15 * 15 = 225, so a seat 16 m away
                    // (256) is skipped.
                    if ((seat.transform.position - feet).sqrMagnitude > NearbyRadius * NearbyRadius)
                    {
                        continue;
                    }

                    hasNearbySeat = true;
                    seatCount++;

                    // Each nearby seat lands in exactly one bucket, checked in this order:
                    // pilot/driver seat, switched off, taken by a seated record, or free.
                    if (seat.PartScript == aircraft.MainSeat)
                    {
                        pilotSeats++;
                    }
                    else if (!seat.isActiveAndEnabled)
                    {
                        switchedOff++;
                    }
                    else if (IsSeatTaken(craft, seat.PartScript.Part.Id, null))
                    {
                        // Passing null as the exception means any seated record, on any client's
                        // behalf, makes the seat taken.
                        taken++;
                    }
                    else
                    {
                        // Only free seats are measured with SeatDistance, which is more expensive.
                        var distance = SeatDistance(feet, up, seat);

                        // The nearest free seat is tracked even beyond the range, so the log can
                        // say how far away it is.
                        if (distance < nearestFreeDistance)
                        {
                            nearestFreeDistance = distance;
                            nearestFreeName = $"seat {seat.PartScript.Part.Id} of '{craft.name}'" +
                                (aircraft.RemoteAircraft ? " (another player's craft)" : "");
                        }

                        // Example: with a range of 2 m, a free seat 2.5 m away counts as too far
                        // but is still named as the nearest free one.
                        if (distance > range)
                        {
                            tooFar++;
                        }
                        else if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            bestCraft = craft;
                            bestSeat = seat;
                        }
                    }
                }

                if (hasNearbySeat)
                {
                    nearbyCraftCount++;
                }
            }

            // The winner must be free and within range; ties keep the seat found first.
            if (bestSeat != null)
            {
                Plugin.Verbose($"Nearest free passenger seat: seat {bestSeat.PartScript.Part.Id} of '{bestCraft.name}', {bestDistance:F1} m away" +
                    (bestSeat.PartScript.Aircraft.RemoteAircraft ? " (another player's craft)" : "") + ".");
                return (bestCraft, bestSeat);
            }

            // No seat within 15 m at all. Otherwise the breakdown shows which filter rejected
            // them.
            if (seatCount == 0)
            {
                Plugin.Log.LogInfo($"No passenger seat: no craft has a seat within {NearbyRadius:F0} m of you ({craftCount} craft(s) in the scene).");
            }
            else
            {
                var nearest = nearestFreeName != null ? $"; the nearest free one is {nearestFreeDistance:F1} m away, {nearestFreeName}" : "";
                Plugin.Log.LogInfo($"No passenger seat within {range:F1} m (Controls/SitRange). Within {NearbyRadius:F0} m: " +
                    $"{nearbyCraftCount} craft(s), {seatCount} seat(s): {pilotSeats} pilot/driver seat(s), " +
                    $"{switchedOff} switched off, {taken} taken, {tooFar} too far{nearest}.");
            }

            return (null, null);
        }

        /// <summary>Shortest distance from any point along the character's height to the seat's bounds.</summary>
        internal static float SeatDistance(Vector3 feet, Vector3 up, SeatScript seat)
        {
            // The distance is measured to a box around the seat part, not to the seat's pivot.
            var bounds = SeatBounds(seat);
            var best = float.MaxValue;

            // Five sample points along the up axis at 0, 0.45, 0.9, 1.35 and 1.8 m. SqrDistance is
            // zero for a point inside the box, so a seat at chest height counts as 0 m away.
            for (var i = 0; i <= 4; i++)
            {
                best = Mathf.Min(best, bounds.SqrDistance(feet + up * (CharacterHeight * i / 4f)));
            }

            // A single square root of the smallest squared distance.
            return Mathf.Sqrt(best);
        }

        private static Bounds SeatBounds(SeatScript seat)
        {
            // Uses the whole seat part's object when there is one, so all of the part's colliders
            // count.
            var root = seat.PartScript != null ? seat.PartScript.gameObject : seat.gameObject;
            var seatPosition = seat.transform.position;
            var found = false;
            // Starts as a zero-size box at the seat. The first hit replaces it, so the seat point
            // doesn't skew the box before the size check.
            var bounds = new Bounds(seatPosition, Vector3.zero);

            // Only enabled, non-trigger colliders; trigger volumes could be much larger than the
            // seat.
            foreach (var collider in root.GetComponentsInChildren<Collider>())
            {
                if (collider != null && collider.enabled && !collider.isTrigger)
                {
                    if (found)
                    {
                        bounds.Encapsulate(collider.bounds);
                    }
                    else
                    {
                        bounds = collider.bounds;
                        found = true;
                    }
                }
            }

            // Renderers are used only when no collider qualified.
            if (!found)
            {
                foreach (var renderer in root.GetComponentsInChildren<Renderer>())
                {
                    if (renderer != null && renderer.enabled)
                    {
                        if (found)
                        {
                            bounds.Encapsulate(renderer.bounds);
                        }
                        else
                        {
                            bounds = renderer.bounds;
                            found = true;
                        }
                    }
                }
            }

            // Implausibly large or far-off bounds: fall back to the seat's own position.
            if (!found || bounds.size.x > 6f || bounds.size.y > 6f || bounds.size.z > 6f || (bounds.center - seatPosition).sqrMagnitude > 36f)
            {
                // Example: a box 7 m wide, or one whose centre lies more than 6 m (the square root
                // of 36) from the seat, falls back to a point box at the seat position.
                return new Bounds(seatPosition, Vector3.zero);
            }

            // Guarantees the seat point itself lies inside the box.
            bounds.Encapsulate(seatPosition);
            return bounds;
        }

        private static bool IsPassengerSeat(AircraftScript aircraft, SeatScript seat)
        {
            // The check OnMessage uses: an active seat on a part that isn't the craft's main seat.
            // Whether the seat is taken is checked separately.
            return seat != null && seat.isActiveAndEnabled && seat.PartScript != null && seat.PartScript != aircraft.MainSeat;
        }

        private static bool IsSeatTaken(NetworkAircraftScript craft, int seatPartId, FlightScenePlayer except)
        {
            // The except argument lets a player's own existing record not count against them when
            // they change seats.
            return ByPlayerId.Values.Any(p => p.Craft == craft && p.SeatPartId == seatPartId && !ReferenceEquals(p.Player, except));
        }

        /// <summary>
        /// Standing up the local player. The exit point is computed once, sent with the unseat
        /// message, and used locally, so every client places the character at the same spot
        /// relative to the seat.
        /// </summary>
        private static void RequestUnseat(SeatedPassenger seated)
        {
            var seat = seated.Seat;
            var exitLocal = Vector3.zero;

            try
            {
                if (seat != null)
                {
                    // The exit point is in the seat's local space, so it stays valid while the
                    // craft moves and each receiver converts it with its own copy of the seat.
                    exitLocal = FindExitPointLocal(seat);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't find an exit point: " + e.Message);
                // Clearing the seat makes hasExit false, so Remove tries again to find an exit on
                // its own. The message then carries a zero vector.
                seat = null;
            }

            Send(WriteUnseat(seated.PlayerId, seated.Craft, seated.SeatPartId, exitLocal));
            Remove(seated, exitLocal, hasExit: seat != null);
        }

        /// <summary>
        /// Looks 0.8 m ahead of a point 0.3 m above the seat, along the seat's forward direction. A
        /// hit shortens the step to 0.35 m short of the obstacle, never below zero. Example: a wall
        /// 0.5 m ahead gives 0.15 m; one 0.2 m ahead gives 0.
        /// </summary>
        private static Vector3 FindExitPointLocal(SeatScript seat)
        {
            var seatTransform = seat.transform;
            var origin = seatTransform.position + seatTransform.up * 0.3f;
            var direction = seatTransform.forward;
            var distance = 0.8f;

            // Layer mask -1 tests all layers; trigger colliders are ignored.
            if (Physics.Raycast(origin, direction, out var hit, 0.8f, -1, QueryTriggerInteraction.Ignore))
            {
                distance = Mathf.Max(0f, hit.distance - 0.35f);
            }

            var exitWorld = origin + direction * distance;
            // Converted to seat-local space for RequestUnseat and the message.
            return seatTransform.InverseTransformPoint(exitWorld);
        }

        /// <summary>
        /// Seats one player on this client, whether local or remote. It returns true when the
        /// player is seated afterwards, and false when a precondition failed or an exception caused
        /// an undo.
        /// </summary>
        private static bool Apply(FlightScenePlayer player, NetworkAircraftScript craft, SeatScript seat, int seatPartId)
        {
            var playerId = player.NetworkPlayer.PlayerId;

            if (ByPlayerId.TryGetValue(playerId, out var existing))
            {
                // A repeat of the current seat only proves it is still wanted. It refreshes the
                // timeout and changes nothing else.
                if (existing.Craft == craft && existing.SeatPartId == seatPartId)
                {
                    existing.LastHeard = Now;
                    return true;
                }

                // Moving to another seat first tears down the old one completely.
                Remove(existing, Vector3.zero, hasExit: false);
            }

            // Checked after any old seat is removed. A player in a craft, or one missing its
            // graphics, animator or actor, can't be seated.
            if (player.Aircraft != null || player.Graphics == null || player.CharacterAnimator == null || player.CharacterActor == null)
            {
                return false;
            }

            var seated = new SeatedPassenger
            {
                Player = player,
                PlayerId = playerId,
                Craft = craft,
                Seat = seat,
                SeatPartId = seatPartId,
                LastHeard = Now
            };

            try
            {
                // The graphics are parented under this new object, which holds a SeatFollower
                // pointed at the seat. FollowSeat calls Sync on it again later.
                var proxy = new GameObject($"PassengerSeat_{playerId}");
                seated.Proxy = proxy.AddComponent<SeatFollower>();
                seated.Proxy.Seat = seat;
                seated.Proxy.Sync();

                var graphics = player.Graphics;
                var animator = player.CharacterAnimator;
                // The old animator controller and update mode are saved before any change, so that
                // RestoreGraphics can put them back.
                seated.PreviousAnimator = animator.runtimeAnimatorController;
                seated.PreviousUpdateMode = animator.updateMode;

                // Each flag is set right after its change. If a later step throws, Undo reverses
                // only what actually happened.
                graphics.SetParent(proxy.transform, false);
                seated.GraphicsMoved = true;
                graphics.localScale = Vector3.one;
                graphics.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

                // The step lerper is disabled and recorded only if it was enabled, so a lerper
                // that was already off stays off later.
                var stepLerper = graphics.GetComponent<CharacterStepLerper>();

                if (stepLerper != null && stepLerper.enabled)
                {
                    stepLerper.enabled = false;
                    seated.StepLerper = stepLerper;
                }

                // The flag comes before the changes: the saved values are valid by then, so
                // restoring them is always correct.
                seated.AnimatorChanged = true;
                animator.updateMode = AnimatorUpdateMode.Normal;

                // The seat's own animation controller is loaded by name. An empty name or a failed
                // load keeps the character's current controller.
                if (!string.IsNullOrWhiteSpace(seat.Data.Animation))
                {
                    var controller = ((IResourceLoaderBase)Game.Instance.ResourceLoader).Load<RuntimeAnimatorController>(seat.Data.Animation, true);

                    if (controller != null)
                    {
                        animator.runtimeAnimatorController = controller;
                    }
                }

                // When the seat part has an IK seat modifier, it poses the graphics and is
                // released by RestoreGraphics.
                var ikSeat = seat.PartScript.GetModifier<IKSeatScript>();

                if (ikSeat != null)
                {
                    ikSeat.StartPose(graphics);
                    seated.IKSeat = ikSeat;
                }

                // On the local client, the actor's components are switched off and the actor is
                // parked at the seat, then input and cameras move to the craft. For another player
                // only their avatar is turned off, because their character isn't driven here.
                if (seated.IsLocal)
                {
                    HideActor(seated, player.CharacterActor);
                    PlaceActorAtSeat(seated);
                    InputWrapper.UseCraftControls();
                    seated.ControlsSwitched = true;
                    ReinitializeCameras(player, seat.PartScript.Aircraft);
                }
                else
                {
                    player.AvatarActive = false;
                    seated.DeactivatedAvatar = true;
                }

                // The record enters the table only after every step succeeded, so the undo path
                // never has to remove a half-built entry that others might have seen.
                ByPlayerId[playerId] = seated;
                Plugin.Verbose($"Player {playerId} sat in seat {seatPartId} of craft '{craft.name}'.");
                return true;
            }
            catch (Exception e)
            {
                // GetBaseException gives the innermost message, which is more useful than a
                // wrapper's.
                Plugin.Log.LogWarning($"Couldn't seat player {playerId}, undoing: {e.GetBaseException().Message}");
                Undo(seated);
                return false;
            }
        }

        /// <summary>
        /// Reverses a seat that failed partway through. Unlike Remove, it doesn't teleport the
        /// character or give it an exit velocity.
        /// </summary>
        private static void Undo(SeatedPassenger seated)
        {
            var player = seated.Player;

            // Only removes the entry when it is this exact record.
            if (ByPlayerId.TryGetValue(seated.PlayerId, out var current) && ReferenceEquals(current, seated))
            {
                ByPlayerId.Remove(seated.PlayerId);
            }

            // Graphics come back before the actor is unhidden, matching the order Remove uses.
            RestoreGraphics(seated);
            Step("restore character", () => UnhideActor(seated));

            if (seated.DeactivatedAvatar && player != null && !player.IsUnloaded)
            {
                Step("show avatar", () => player.AvatarActive = true);
            }

            if (seated.ControlsSwitched)
            {
                Step("restore controls", InputWrapper.UseCharacterControls);
                Step("restore camera", () => ReinitializeCameras(player, null));
            }

            DestroyProxy(seated);
        }

        /// <summary>
        /// Stands a seated player up on this client. When hasExit is true, exitLocal, in seat-local
        /// space, says where; otherwise an exit point is computed from the seat. The outcome
        /// depends on whether the player still exists and whether they are now in a craft.
        /// </summary>
        private static void Remove(SeatedPassenger seated, Vector3 exitLocal, bool hasExit)
        {
            var player = seated.Player;

            if (ByPlayerId.TryGetValue(seated.PlayerId, out var current) && ReferenceEquals(current, seated))
            {
                ByPlayerId.Remove(seated.PlayerId);
            }

            // An unloaded or incomplete player gets no restore, only the proxy cleanup at the end.
            var playerPresent = player != null && !player.IsUnloaded && player.CharacterActor != null && player.Graphics != null;
            // A player who has entered a craft keeps their new position. Only graphics, components
            // and avatar are put back.
            var inAircraft = playerPresent && player.Aircraft != null;

            if (playerPresent && !inAircraft)
            {
                var actor = player.CharacterActor;
                // Defaults: the character stands where its actor already is.
                var exitWorld = actor.Position;
                var exitRotation = actor.Rotation;
                Rigidbody body = null;

                Step("find exit", () =>
                {
                    if (seated.Seat != null)
                    {
                        // The exit is converted back to world space with this client's copy of the
                        // seat.
                        exitWorld = seated.Seat.transform.TransformPoint(hasExit ? exitLocal : FindExitPointLocal(seated.Seat));
                        // The seat's forward direction is flattened onto the horizontal. The tiny
                        // forward offset keeps LookRotation's input non-zero when the seat faces
                        // straight up or down.
                        exitRotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(seated.Seat.transform.forward, Vector3.up).normalized + Vector3.forward * 0.0001f);
                        // The seat part's physics body, used for the exit velocity and the
                        // walkable craft hand-off. It is null when any link in the chain is
                        // missing.
                        body = seated.Seat.PartScript?.Body?.RigidBody?.PhysxRigidBody;
                        return;
                    }

                    // Without a seat, the proxy's last position is the best exit point left.
                    if (seated.Proxy != null)
                    {
                        exitWorld = seated.Proxy.transform.position;
                    }
                });

                // The actor is re-enabled before it is teleported, so the character controller is
                // running when it moves.
                RestoreGraphics(seated);
                Step("restore character", () => UnhideActor(seated));

                Step("stand up", () =>
                {
                    actor.InitializeAnimation();
                    player.AvatarActive = true;
                    // The actor is released from ground contact, teleported, its transform set as
                    // well, and its up axis reset to world up, whatever the seat's tilt was.
                    actor.ForceNotGrounded(0, false);
                    actor.Teleport(exitWorld, exitRotation);
                    actor.transform.position = exitWorld;
                    actor.Up = Vector3.up;
                });

                if (seated.IsLocal)
                {
                    // Recorded before the steps below, even if they fail.
                    LocalUnseatFrame = Time.frameCount;

                    Step("exit velocity", () =>
                    {
                        // Keeps the craft's motion at the exit point. For example, a craft moving
                        // at 20 m/s sends the player off at 20 m/s rather than from rest. Without
                        // a body the velocity is zero.
                        actor.Velocity = body != null ? body.GetPointVelocity(exitWorld) : Vector3.zero;
                    });

                    // With the designer holding the view, controls and cameras wait for Tick.
                    // While the scene ends, they are not restored at all.
                    if (!ViewLocked())
                    {
                        Step("restore controls", InputWrapper.UseCharacterControls);
                        Step("restore camera", () => ReinitializeCameras(player, null));
                    }
                    else if (!_sceneEnding)
                    {
                        _viewRestorePending = true;
                    }

                    if (body != null && !_sceneEnding)
                    {
                        // Only when the seat had a physics body and the scene continues.
                        Step("walkable craft hand-off", () => WalkableCraftBridge.OnExitedSeat(seated.Seat.PartScript.Aircraft, body));
                    }
                }
            }
            else if (playerPresent)
            {
                // The player is now in a craft: undo the seat's changes without touching position
                // or controls.
                RestoreGraphics(seated);
                Step("restore character", () => UnhideActor(seated));

                if (seated.DeactivatedAvatar)
                {
                    Step("show avatar", () => player.AvatarActive = true);
                }
            }

            // The proxy goes away in every branch, including for a missing player.
            DestroyProxy(seated);
            Plugin.Verbose($"Player {seated.PlayerId} left passenger seat {seated.SeatPartId}.");
        }

        /// <summary>
        /// Puts back what Apply changed on the graphics and animator. Each part is guarded by its
        /// flag or reference and then cleared, so a second call does nothing.
        /// </summary>
        private static void RestoreGraphics(SeatedPassenger seated)
        {
            var player = seated.Player;

            if (player == null || player.IsUnloaded)
            {
                return;
            }

            // The IK pose is released before the graphics are re-parented.
            if (seated.IKSeat != null)
            {
                Step("release IK pose", () => seated.IKSeat.ReleasePose());
                seated.IKSeat = null;
            }

            if (seated.GraphicsMoved && player.Graphics != null && player.CharacterActor != null)
            {
                Step("restore graphics", () =>
                {
                    var graphics = player.Graphics;
                    // The graphics go back under the actor with an identity local pose, as Apply
                    // left them under the proxy.
                    graphics.SetParent(player.CharacterActor.transform, false);
                    graphics.localScale = Vector3.one;
                    graphics.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                });
                seated.GraphicsMoved = false;
            }

            if (seated.StepLerper != null)
            {
                Step("restore step lerper", () => seated.StepLerper.enabled = true);
                seated.StepLerper = null;
            }

            if (seated.AnimatorChanged && player.CharacterAnimator != null)
            {
                Step("restore animator", () =>
                {
                    // With no saved controller, the current one is kept; only the update mode is
                    // restored.
                    if (seated.PreviousAnimator != null)
                    {
                        player.CharacterAnimator.runtimeAnimatorController = seated.PreviousAnimator;
                    }

                    player.CharacterAnimator.updateMode = seated.PreviousUpdateMode;
                });
                seated.AnimatorChanged = false;
            }
        }

        private static void DestroyProxy(SeatedPassenger seated)
        {
            // Unity's Destroy takes effect at the end of the frame. The reference is cleared now
            // either way.
            if (seated.Proxy != null)
            {
                Step("remove seat proxy", () => UnityEngine.Object.Destroy(seated.Proxy.gameObject));
            }

            seated.Proxy = null;
        }

        /// <summary>
        /// Runs one tear-down action and logs any failure instead of throwing, so later steps in
        /// Remove, Undo or scene exit still run.
        /// </summary>
        private static void Step(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Passenger seat: couldn't " + what + ": " + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Turns the local actor into an inert object while seated. It disables every enabled
        /// behaviour, collider and renderer in its hierarchy, inactive children included, and makes
        /// its body kinematic. Only what was enabled is recorded, so UnhideActor never enables
        /// something that was already off.
        /// </summary>
        private static void HideActor(SeatedPassenger seated, CharacterActor actor)
        {
            var actorObject = actor.gameObject;
            seated.Hidden = true;

            foreach (var behaviour in actorObject.GetComponentsInChildren<Behaviour>(true))
            {
                // Networking components and the camera vantage stay enabled.
                if (behaviour == null || !behaviour.enabled || behaviour is NetworkBehaviour || behaviour is NetworkObject || behaviour is CharacterCameraVantage)
                {
                    continue;
                }

                // Any FishNet component is skipped as well, whatever its type.
                if ((behaviour.GetType().Namespace ?? "").StartsWith("FishNet"))
                {
                    continue;
                }

                behaviour.enabled = false;
                seated.DisabledBehaviours.Add(behaviour);
            }

            foreach (var collider in actorObject.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null && collider.enabled)
                {
                    collider.enabled = false;
                    seated.DisabledColliders.Add(collider);
                }
            }

            foreach (var renderer in actorObject.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    seated.DisabledRenderers.Add(renderer);
                }
            }

            var body = actorObject.GetComponent<Rigidbody>();

            if (body != null)
            {
                // The original body settings are saved so UnhideActor can restore them exactly.
                seated.Body = body;
                seated.BodyWasKinematic = body.isKinematic;
                seated.BodyDetectedCollisions = body.detectCollisions;
                seated.BodyCollisionMode = body.collisionDetectionMode;

                // Velocities are only cleared on a body that is still dynamic.
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }

                body.collisionDetectionMode = CollisionDetectionMode.Discrete;
                body.isKinematic = true;
                body.detectCollisions = false;
            }
        }

        /// <summary>
        /// Reverses HideActor. The Hidden flag makes repeated calls do nothing.
        /// </summary>
        private static void UnhideActor(SeatedPassenger seated)
        {
            if (!seated.Hidden)
            {
                return;
            }

            seated.Hidden = false;

            // The body comes back first, then colliders, renderers and behaviours. Components
            // destroyed in the meantime compare equal to null and are skipped.
            var body = seated.Body;

            if (body != null)
            {
                body.isKinematic = seated.BodyWasKinematic;
                body.collisionDetectionMode = seated.BodyCollisionMode;
                body.detectCollisions = seated.BodyDetectedCollisions;
            }

            seated.Body = null;

            foreach (var collider in seated.DisabledColliders)
            {
                if (collider != null)
                {
                    collider.enabled = true;
                }
            }

            foreach (var renderer in seated.DisabledRenderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }

            foreach (var behaviour in seated.DisabledBehaviours)
            {
                if (behaviour != null)
                {
                    behaviour.enabled = true;
                }
            }

            // The lists are cleared so the record holds no references to the disabled components.
            seated.DisabledColliders.Clear();
            seated.DisabledRenderers.Clear();
            seated.DisabledBehaviours.Clear();
        }

        /// <summary>
        /// Parks the hidden local actor at the proxy, turning it only around the world up axis.
        /// When the proxy faces nearly straight up or down (squared length of the flattened forward
        /// direction at most 0.0001), the actor keeps its current rotation.
        /// </summary>
        private static void PlaceActorAtSeat(SeatedPassenger seated)
        {
            var actor = seated.Player?.CharacterActor;

            if (actor == null || seated.Proxy == null)
            {
                return;
            }

            var proxyTransform = seated.Proxy.transform;
            var actorTransform = actor.transform;
            var flatForward = Vector3.ProjectOnPlane(proxyTransform.forward, Vector3.up);
            var rotation = flatForward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flatForward, Vector3.up) : actorTransform.rotation;

            actorTransform.SetPositionAndRotation(proxyTransform.position, rotation);

            // The physics body is moved too, so it agrees with the transform.
            if (seated.Body != null)
            {
                seated.Body.position = proxyTransform.position;
                seated.Body.rotation = rotation;
            }
        }

        /// <summary>
        /// Calls the camera manager's private ReinitializeCameras through reflection. A null
        /// aircraft sets the cameras back to following the character. When the method or the
        /// manager is missing, the call only logs a single warning.
        /// </summary>
        private static void ReinitializeCameras(FlightScenePlayer player, AircraftScript aircraft)
        {
            if (!_reinitializeResolved)
            {
                _reinitializeResolved = true;
                _reinitializeCameras = AccessTools.Method(typeof(CameraManagerScript), "ReinitializeCameras",
                    new[] { typeof(FlightScenePlayer), typeof(AircraftScript) });
            }

            var cameraManager = CameraManagerScript.Instance;

            if (_reinitializeCameras == null || cameraManager == null)
            {
                if (!_reinitializeWarned)
                {
                    _reinitializeWarned = true;
                    Plugin.Log.LogWarning("Passenger seat camera switching unavailable (the game may have changed); the camera keeps following your character.");
                }

                return;
            }

            try
            {
                _reinitializeCameras.Invoke(cameraManager, new object[] { player, aircraft });
            }
            catch (TargetInvocationException e)
            {
                // Unwraps the reflection wrapper so Step logs the camera code's own message.
                throw e.InnerException ?? e;
            }
        }

        /// <summary>
        /// Drops records whose player, seat or craft is gone, whose remote owner fell silent, or
        /// whose character was reported far from the seat.
        /// </summary>
        private static void CleanUpBrokenSeats()
        {
            if (ByPlayerId.Count == 0)
            {
                return;
            }

            foreach (var seated in ByPlayerId.Values.ToList())
            {
                var playerGone = seated.Player == null || seated.Player.IsUnloaded;
                var seatGone = seated.Seat == null || !seated.Seat.isActiveAndEnabled || seated.Craft == null;
                // Only remote seats time out. Resends every 3 s refresh LastHeard, so 10 s of
                // silence means about three missed resends.
                var timedOut = !seated.IsLocal && Now - seated.LastHeard > SeatTimeout;

                if (!playerGone && !seatGone && !timedOut && !seated.Evicted)
                {
                    continue;
                }

                Plugin.Verbose($"Passenger seat of player {seated.PlayerId} no longer valid (playerGone={playerGone}, " +
                    $"seatGone={seatGone}, timedOut={timedOut}, evicted={seated.Evicted}).");

                // A vanished player has nothing left to restore, so only the entry and the proxy
                // go. An invalid local seat is announced to others; a remote one is removed here
                // only.
                if (playerGone)
                {
                    ByPlayerId.Remove(seated.PlayerId);
                    DestroyProxy(seated);
                }
                else if (seated.IsLocal)
                {
                    RequestUnseat(seated);
                }
                else
                {
                    Remove(seated, Vector3.zero, hasExit: false);
                }
            }
        }

        public static void OnPlayerUnloading(FlightScenePlayer player)
        {
            // Looks the record up by player object, not by id.
            var seated = ByPlayerId.Values.FirstOrDefault(p => ReferenceEquals(p.Player, player));

            if (seated != null)
            {
                Remove(seated, Vector3.zero, hasExit: false);
            }
        }

        public static void OnPlayerEnteringAircraft(FlightScenePlayer player)
        {
            var seated = ByPlayerId.Values.FirstOrDefault(p => ReferenceEquals(p.Player, player));

            if (seated == null)
            {
                return;
            }

            // Entering a craft as a local passenger is announced, so other clients stop showing
            // the player seated.
            if (seated.IsLocal)
            {
                RequestUnseat(seated);
                return;
            }

            Remove(seated, Vector3.zero, hasExit: false);
        }

        /// <summary>Keeps a seated player's character and avatar at their seat; false if they aren't seated.</summary>
        public static bool FollowSeat(FlightScenePlayer player)
        {
            // A cheap exit when nobody is seated.
            if (ByPlayerId.Count == 0)
            {
                return false;
            }

            var seated = ByPlayerId.Values.FirstOrDefault(p => ReferenceEquals(p.Player, player));

            // False when the player isn't seated or their proxy is already gone.
            if ((seated != null ? seated.Proxy : null) == null)
            {
                return false;
            }

            try
            {
                // Sync runs first so the positions below use the seat's current pose.
                seated.Proxy.Sync();
                var seatPosition = seated.Proxy.transform.position;

                // The hidden local actor is parked at the seat. For another player, their avatar
                // object is moved instead.
                if (seated.Hidden)
                {
                    PlaceActorAtSeat(seated);
                }
                else if (player.Avatar != null)
                {
                    player.Avatar.transform.position = seatPosition;
                }

                // Resolved once. If the field is missing, the handle stays null and this step is
                // skipped.
                if (!_emptyAvatarResolved)
                {
                    _emptyAvatarResolved = true;
                    _emptyAvatarField = AccessTools.Field(typeof(FlightScenePlayer), "_emptyAvatar");
                }

                var emptyAvatar = _emptyAvatarField?.GetValue(player) as GameObject;

                if (emptyAvatar != null)
                {
                    emptyAvatar.transform.position = seatPosition;
                }
            }
            catch (Exception e)
            {
                // A failure is logged but the call still returns true, because the player remains
                // seated.
                Plugin.Log.LogWarning("Passenger seat follow failed: " + e.Message);
            }

            return true;
        }

        /// <summary>
        /// Reads where another player's character says it is; if it stays away from their seat for longer
        /// than <see cref="FarGrace"/>, the seat is given up.
        /// </summary>
        public static void CheckReportedPosition(SeatedPassenger seated, NetworkCharacterScript character, ArraySegment<byte> data)
        {
            // Only remote seats are checked, and only with a seat, a character and actual data.
            if (seated.IsLocal || seated.Seat == null || character == null || data.Array == null)
            {
                return;
            }

            try
            {
                // Reads the character's position data with a pooled reader, field by field in this
                // order. The first float isn't used.
                var reader = ReaderPool.Retrieve(data, character.NetworkManager, Reader.DataSource.Unset);

                try
                {
                    reader.ReadSingle();
                    var origin = reader.ReadVector3();
                    var zoneObject = reader.ReadNetworkObject(out var zoneObjectId, null, false);
                    var localPosition = reader.ReadVector3();
                    Vector3 reported;

                    // A zone object id other than ushort.MaxValue means the position is relative
                    // to that zone's physics body. With an unresolved zone, nothing is judged.
                    if (zoneObjectId != ushort.MaxValue)
                    {
                        var zone = zoneObject != null ? zoneObject.GetComponentInChildren<RelativeVelocityZoneScript>() : null;

                        if (zone == null || zone.Rigidbody == null)
                        {
                            return;
                        }

                        reported = zone.Rigidbody.transform.TransformPoint(localPosition);
                    }
                    else
                    {
                        // Without a zone, the position is the origin plus the offset, moved into
                        // this client's floating-origin frame.
                        reported = localPosition + origin - GameWorld.Instance.FloatingOriginOffset;
                    }

                    // FarSince is -1 while near. The first far report stamps the time, and a far
                    // report more than 3 s later evicts. Example: far at t=20, still far at
                    // t=23.5, gives 3.5 > 3, so the seat is evicted and CleanUpBrokenSeats stands
                    // the player up.
                    if (Vector3.Distance(reported, seated.Seat.transform.position) <= MaxSeatDistance)
                    {
                        seated.FarSince = -1f;
                    }
                    else if (seated.FarSince < 0f)
                    {
                        seated.FarSince = Now;
                    }
                    else if (Now - seated.FarSince > FarGrace && !seated.Evicted)
                    {
                        seated.Evicted = true;
                        Plugin.Log.LogInfo($"Player {seated.PlayerId}'s character isn't at their passenger seat; showing them standing.");
                    }
                }
                finally
                {
                    // The reader always goes back to the pool, even after an early return.
                    reader.Store();
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Send(byte[] payload)
        {
            try
            {
                // Sent as an observers RPC on the reliable channel. With no network, nothing is
                // sent.
                _network?.SendObserversRpc(MessageType, new ArraySegment<byte>(payload), false, false, Channel.Reliable);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not send passenger message: " + e.Message);
            }
        }

        private static byte[] WriteSeat(int playerId, NetworkAircraftScript craft, int seatPartId)
        {
            // Seat messages have no exit point, so they stay 14 bytes.
            return Write(OpSeat, playerId, craft, seatPartId, null);
        }

        private static byte[] WriteUnseat(int playerId, NetworkAircraftScript craft, int seatPartId, Vector3 exitLocal)
        {
            return Write(OpUnseat, playerId, craft, seatPartId, exitLocal);
        }

        private static byte[] Write(byte op, int playerId, NetworkAircraftScript craft, int seatPartId, Vector3? exitLocal)
        {
            // BinaryWriter writes little-endian, in the order OnMessage reads.
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);

            writer.Write(Magic);
            writer.Write(op);
            writer.Write(playerId);
            // A missing craft is written as object id -1.
            writer.Write(craft != null ? craft.ObjectId : -1);
            writer.Write(seatPartId);

            // The exit point is appended only for unseat messages.
            if (exitLocal.HasValue)
            {
                writer.Write(exitLocal.Value.x);
                writer.Write(exitLocal.Value.y);
                writer.Write(exitLocal.Value.z);
            }

            writer.Flush();
            return stream.ToArray();
        }

        public static bool TryReadPlayerId(ArraySegment<byte> data, out int playerId)
        {
            // Reads only the player id, without parsing the rest. It needs at least 6 bytes:
            // magic, op, then a 4-byte id at offset 2.
            playerId = -1;

            if (data.Array == null || data.Count < 6 || data.Array[data.Offset] != Magic)
            {
                return false;
            }

            playerId = BitConverter.ToInt32(data.Array, data.Offset + 2);
            return true;
        }

        private static void OnMessage(ArraySegment<byte> data)
        {
            // Ignored after shutdown, while the scene ends, or when the core patch didn't apply.
            if (Disabled || !Plugin.CorePatched || _sceneEnding)
            {
                return;
            }

            try
            {
                // Reads only the received segment of the shared buffer.
                using var stream = new MemoryStream(data.Array, data.Offset, data.Count);
                using var read = new BinaryReader(stream);

                if (read.ReadByte() != Magic)
                {
                    return;
                }

                var op = read.ReadByte();
                // Fields are read in the order Write wrote them.
                var playerId = read.ReadInt32();
                var craftId = read.ReadInt32();
                var seatPartId = read.ReadInt32();

                // The player is looked up by the id carried in the message.
                var scene = FlightSceneScript.Instance;
                var player = scene != null ? scene.GetPlayer(playerId) : null;

                // Our own echo (we're the authority for our own seat), and players we don't know.
                if (player == null || player.IsPrimaryLocal)
                {
                    return;
                }

                if (op == OpSeat)
                {
                    // Remote seat messages are applied only when the remote packet patch is in
                    // place.
                    if (!Plugin.RemotePacketsPatched)
                    {
                        return;
                    }

                    // A repeat of a known state (and it should be, the seats are sent again every few
                    // seconds): it proves the seat still exists, it changes nothing.
                    if (ByPlayerId.TryGetValue(playerId, out var known) && known.Craft != null &&
                        known.Craft.ObjectId == craftId && known.SeatPartId == seatPartId)
                    {
                        // Resending the same seat only refreshes the timeout used by
                        // CleanUpBrokenSeats.
                        known.LastHeard = Now;
                        return;
                    }

                    var craft = FindCraft(craftId);
                    var craftScript = craft != null ? craft.AircraftScript : null;
                    // The seat is matched by part id among the seats of the craft with that object
                    // id.
                    var seat = craftScript != null
                        ? craftScript.GetComponentsInChildren<SeatScript>().FirstOrDefault(s => s.PartScript?.Part?.Id == seatPartId)
                        : null;

                    // Rejects a craft that isn't loaded, an unknown part, a pilot seat or a
                    // switched-off seat.
                    if (seat == null || !IsPassengerSeat(craftScript, seat))
                    {
                        Plugin.Verbose($"[Net] Ignored seat message for player {playerId}: " +
                            (craft == null ? $"craft {craftId} isn't loaded here" :
                                seat == null ? $"no seat {seatPartId} on '{craft.name}'" :
                                    $"seat {seatPartId} isn't a free passenger seat") + ".");
                        return;
                    }

                    // The player's own current record is excused, so a seat change isn't blocked
                    // by their old seat.
                    if (IsSeatTaken(craft, seatPartId, except: player) || player.Aircraft != null)
                    {
                        Plugin.Verbose($"[Net] Ignored seat message for player {playerId}: the seat is taken or they're in a craft.");
                        return;
                    }

                    // Someone too far away to be sitting in this seat is a lie or a leftover: don't put
                    // their figure here. (Weighed from their avatar when there is one.)
                    var figure = player.Avatar;
                    // Measured from the avatar if there is one, otherwise from the player's frame
                    // position. Example: 45 m away is over the 30 m limit, so the message is
                    // ignored.
                    var distance = SeatDistance(figure != null ? figure.transform.position : player.FramePosition, Vector3.up, seat);

                    if (distance > MaxSeatDistance)
                    {
                        Plugin.Verbose($"[Net] Ignored seat message for player {playerId}: {distance:F0} m from the seat.");
                        return;
                    }

                    Plugin.Verbose($"[Net] Player {playerId} seated in craft {craftId} seat {seatPartId}.");
                    // A failed Apply leaves no record. The next resend tries again.
                    Apply(player, craft, seat, seatPartId);
                }
                else if (op == OpUnseat && ByPlayerId.TryGetValue(playerId, out var seated))
                {
                    // The exit point follows the 14-byte header. Unseat messages for players not
                    // seated here are ignored.
                    var exitLocal = new Vector3(read.ReadSingle(), read.ReadSingle(), read.ReadSingle());
                    Plugin.Verbose($"[Net] Player {playerId} left their seat.");
                    // hasExit true places the character at the sender's exit point rather than
                    // computing a new one.
                    Remove(seated, exitLocal, hasExit: true);
                }
            }
            catch (Exception e)
            {
                // A message that is too short makes BinaryReader throw at the end of the stream,
                // and it lands here.
                Plugin.Log.LogWarning($"Bad passenger message: {e.Message}");
            }
        }

        private static NetworkAircraftScript FindCraft(int objectId)
        {
            // Returns the first loaded craft with that object id, or null.
            return UnityEngine.Object.FindObjectsByType<NetworkAircraftScript>(FindObjectsSortMode.None)
                .FirstOrDefault(c => c.ObjectId == objectId);
        }
    }
}
