// The stand-in game's start and the plain world of its scenes: the menu, and the flight scene (map DefaultMap by
// default) with the local player in a craft and the cameras. Host-facing: the host calls these as a player would act.
using System;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using UnityEngine;

namespace StandIn
{
    public static partial class FlightWorld
    {
        public const string MenuScene = "Menu", FlightScene = "Flight";

        public static string Map { get; private set; } = "DefaultMap";
        // Time of day in hours and the weather, as the host set them; the sky stand-in reads them.
        public static float TimeOfDay { get; private set; } = 12f;
        public static string Weather { get; private set; } = "Clear";

        // Starts the game: its root object and its scenes.
        public static void Boot()
        {
            Map = "DefaultMap"; TimeOfDay = 12f; Weather = "Clear";
            Engine.SceneBuilders[MenuScene] = () => { };
            Engine.SceneBuilders[FlightScene] = BuildFlight;
            BootGraphics();
            NameCraftLayers();
            new GameObject("Game").AddComponent<Game>();
            BootSettings();
        }

        public static void LoadFlight(string map)
        {
            Map = string.IsNullOrEmpty(map) ? "DefaultMap" : map;
            Engine.LoadScene(FlightScene);
        }

        static void BuildFlight()
        {
            MapContent.Build(Map);
            var scene = new GameObject("FlightScene").AddComponent<FlightSceneScript>();
            BuildFlightUi(scene);
            new GameObject("Cameras").AddComponent<CameraManagerScript>();
            BuildIslands();
            BuildSea();
            BuildIndustry();
            var player = new GameObject("LocalPlayer").AddComponent<FlightScenePlayer>();
            scene.LocalPlayer = player;
            BuildSkyUiAndNetwork(scene);
            BuildBirdsWorld();
            SeatPlayer("Plane", new Vector3(0f, 2f, 0f), 0f, 0f);
            BuildGraphics();
            BuildSurroundings();
            BuildAirTraffic();
        }

        static FlightScenePlayer Player
            => FlightSceneScript.Instance?.LocalPlayer ?? throw new InvalidOperationException("no flight scene loaded");

        // The player sits in the named craft, made when the player isn't already in it; a craft left behind flies on.
        public static AircraftScript SeatPlayer(string name, Vector3? at, float? heading, float? speed)
        {
            FlightScenePlayer player = Player;
            AircraftScript craft = player.Aircraft != null && player.Aircraft.name == name ? player.Aircraft : FlightSceneScript.Instance.SpawnAircraft(name);
            if (at.HasValue) craft.transform.position = at.Value;
            if (heading.HasValue) craft.transform.rotation = Quaternion.Euler(0f, heading.Value, 0f);
            var body = craft.GetComponent<Rigidbody>();
            float v = speed ?? body.linearVelocity.magnitude;
            body.linearVelocity = craft.transform.forward * v;
            player.Aircraft = craft;
            player.FollowCraft();
            return craft;
        }

        public static AircraftScript SpawnCraft(string name)
        {
            var go = new GameObject(name) { layer = AircraftLayer };
            var body = go.AddComponent<Rigidbody>();
            go.AddComponent<BodyScript>();
            body.useGravity = false;
            body.mass = 10000f;
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(10f, 3f, 15f);
            var cockpit = new GameObject("Cockpit");
            cockpit.transform.SetParent(go.transform, false);
            cockpit.transform.localPosition = new Vector3(0f, 1f, 4f);
            var craft = go.AddComponent<AircraftScript>();
            craft.MainCockpit = cockpit.AddComponent<PartScript>();
            craft.IsInitialized = true;
            AddPartGroup(go);
            FitOut(craft);
            return craft;
        }

        public static void PlayerOnFoot(Vector3? at)
        {
            FlightScenePlayer player = Player;
            // Without a spot, the player stands up from the seat; with one, the player is on foot there.
            if (player.Aircraft != null && !at.HasValue)
            {
                player.ExitAircraft();
                return;
            }
            player.Aircraft = null;
            player.PutCharacter(at ?? player.transform.position, Quaternion.identity, Vector3.zero);
        }

        public static void SelectCamera(string mode)
        {
            CameraManagerScript cameras = CameraManagerScript.Instance ?? throw new InvalidOperationException("no flight scene loaded");
            switch (mode.ToLowerInvariant())
            {
                case "cockpit": cameras.Select(new CockpitCameraController()); break;
                case "chase":
                case "orbit": cameras.Select(new OrbitCameraController()); break;
                case "flyby": cameras.Select(new FlyByCameraController()); break;
                case "firstperson":
                    cameras.Select(Player.Aircraft == null ? new FirstPersonCharacterCameraController() : (CameraController)new FirstPersonCameraController());
                    break;
                default: throw new ArgumentException("unknown camera " + mode);
            }
        }

        public static void SetTime(float hours) { TimeOfDay = hours; }
        public static void SetWeather(string weather) { Weather = weather; }
    }
}
