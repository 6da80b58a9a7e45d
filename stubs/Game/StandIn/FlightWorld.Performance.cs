// The stand-in game's settings and the surroundings of its flight scene (010 Performance): the render pipeline, the
// quality settings applied at start-up, and in flight the ground, sun, sky, post-processing, sea, trees, shadows,
// roads with traffic, rain and paint; other players joining and leaving the session. Host-facing.
using System;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Craft.Paint;
using Assets.Scripts.Environment;
using Assets.Scripts.Environment.Roads;
using Assets.Scripts.Environment.Vegetation;
using Assets.Scripts.Environment.Water;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Combat.Predictor;
using Assets.Scripts.Multiplayer;
using Assets.Scripts.Rendering;
using Assets.Scripts.Settings;
using Enviro;
using FishNet.Connection;
using HorizonBasedAmbientOcclusion.Universal;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WaveHarmonic.Crest;

namespace StandIn
{
    public static partial class FlightWorld
    {
        // The game's project set-up and saved settings, applied as the game starts.
        static void BootSettings()
        {
            TimeOfDay = 12f;
            Weather = "Clear";
            var renderer = ScriptableObject.CreateInstance<UniversalRendererData>();
            renderer.name = "Forward+ Renderer";
            var ao = ScriptableObject.CreateInstance<HBAORendererFeature>();
            ao.name = "HBAO";
            renderer.rendererFeatures.Add(ao);
            var asset = UniversalRenderPipelineAsset.Create(renderer);
            asset.name = "URP High";
            GraphicsSettings.defaultRenderPipeline = asset;
            CarSpawnerScript.MaxCars = 30;
            var settings = new GameSettings();
            Game.Instance.Settings = settings;
            settings.Quality.ApplyAll();
            PredictorSettings.ApplySettings(settings.Quality.Physics, true);
        }

        static void BuildSurroundings(FlightSceneScript scene, FlightScenePlayer player)
        {
            scene.AllPlayers.Add(player);
            new GameObject("GameWorld").AddComponent<GameWorld>();

            var ground = new GameObject("Terrain");
            ground.transform.position = new Vector3(-500f, 0f, -500f);
            ground.AddComponent<Terrain>().terrainData = new TerrainData();

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);

            var sky = new GameObject("Enviro");
            var enviro = sky.AddComponent<EnviroManager>();
            enviro.Quality.Settings.Qualities.AddRange(new[] { SkyQuality("Low", 32, 16, false), SkyQuality("Medium", 64, 32, true), SkyQuality("High", 128, 64, true) });
            enviro.Quality.Settings.defaultQuality = enviro.Quality.Settings.Qualities.Last();
            sky.AddComponent<VolumetricEnvironment>();

            var post = new GameObject("PostProcessing");
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<Beautify.Universal.Beautify>();
            profile.Add<HBAO>();
            post.AddComponent<Volume>().profile = profile;
            post.AddComponent<PostProcessingSettingsScript>();

            var sea = new GameObject("Water");
            sea.AddComponent<WaterRenderer>();
            sea.AddComponent<AnimatedWavesLodInput>().MaximumDisplacementVertical = 8f;
            sea.AddComponent<CrestWaterConfigurationScript>();

            new GameObject("Trees").AddComponent<GpuiTreeConfigurationScript>();
            new GameObject("Shadows").AddComponent<DynamicShadowCascadesScript>();
            new GameObject("Roads").AddComponent<RoadNetworkWaypoints>().Waypoints =
                Enumerable.Range(0, 40).Select(i => new Vector3(-2000f + i * 100f, 1f, 600f)).ToArray();
            new GameObject("Traffic").AddComponent<CarSpawnerScript>();
            new GameObject("Weather").AddComponent<ParticleHandler>();
            new GameObject("Paint").AddComponent<PaintTextureManager>();
        }

        // A sky preset: volumetric clouds with these ray-march steps, or flat clouds for a low one.
        static EnviroQuality SkyQuality(string name, int steps1, int steps2, bool volumetric)
        {
            var quality = ScriptableObject.CreateInstance<EnviroQuality>();
            quality.name = name;
            quality.volumetricCloudsOverride.stepsLayer1 = steps1;
            quality.volumetricCloudsOverride.stepsLayer2 = steps2;
            quality.volumetricCloudsOverride.volumetricClouds = volumetric;
            quality.volumetricCloudsOverride.dualLayer = volumetric;
            quality.flatCloudsOverride.flatClouds = !volumetric;
            return quality;
        }

        // Another player joins the session (a remote client of this host) with a craft of their own.
        public static FlightScenePlayer JoinPlayer(string name, Vector3? at)
        {
            FlightSceneScript scene = FlightSceneScript.Instance ?? throw new InvalidOperationException("no flight scene loaded");
            var session = Game.Instance.NetworkGameManager;
            var clients = session.NetworkManager.ServerManager.Clients;
            int id = clients.Keys.Max() + 1;
            clients[id] = new NetworkConnection(false);
            var player = new GameObject(name).AddComponent<FlightScenePlayer>();
            player.IsLocal = false;
            player.NetworkPlayer = player.gameObject.AddComponent<NetworkPlayerScript>();
            session.RemotePlayers.Add(player.NetworkPlayer);
            scene.AllPlayers.Add(player);
            var craft = SpawnCraft(name + " Craft");
            craft.RemoteAircraft = true;
            craft.transform.position = at ?? new Vector3(0f, 500f, 300f);
            var fuselage = new GameObject("Fuselage");
            fuselage.transform.SetParent(craft.transform, false);
            fuselage.AddComponent<MeshRenderer>();
            player.RaiseAircraftLoadedEvent(craft);
            return player;
        }

        // The named player leaves the session; their craft goes with them.
        public static void LeavePlayer(string name)
        {
            var session = Game.Instance.NetworkGameManager;
            FlightScenePlayer player = FlightSceneScript.Instance?.AllPlayers.FirstOrDefault(p => !p.IsLocal && p.name == name)
                ?? throw new ArgumentException("no player " + name);
            int index = session.RemotePlayers.IndexOf(player.NetworkPlayer);
            session.RemotePlayers.RemoveAt(index);
            int id = session.NetworkManager.ServerManager.Clients.Where(c => !c.Value.IsLocalClient).Select(c => c.Key).ElementAt(index);
            session.NetworkManager.ServerManager.Clients.Remove(id);
            FlightSceneScript.Instance.AllPlayers.Remove(player);
            if (player.Aircraft != null) UnityEngine.Object.Destroy(player.Aircraft.gameObject);
            UnityEngine.Object.Destroy(player.gameObject);
        }
    }
}
