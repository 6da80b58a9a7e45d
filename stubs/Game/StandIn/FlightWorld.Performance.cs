// The stand-in game's settings and more of its flight scene's surroundings (010 Performance): the quality settings
// applied at start-up, and in flight the sky presets, the sea's waves and water set-up, trees, shadow cascades, rain
// and paint; another player's craft. Host-facing.
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Paint;
using Assets.Scripts.Environment;
using Assets.Scripts.Environment.Roads;
using Assets.Scripts.Environment.Vegetation;
using Assets.Scripts.Environment.Water;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Combat.Predictor;
using Assets.Scripts.Rendering;
using Enviro;
using UnityEngine;
using WaveHarmonic.Crest;

namespace StandIn
{
    public static partial class FlightWorld
    {
        // The game's saved quality settings, applied as the game starts.
        static void BootSettings()
        {
            CarSpawnerScript.MaxCars = 30;
            var settings = Game.Instance.Settings;
            settings.Quality.ApplyAll();
            PredictorSettings.ApplySettings(settings.Quality.Physics, true);
        }

        static void BuildSurroundings()
        {
            EnviroManager enviro = EnviroManager.instance;
            enviro.Quality.Settings.Qualities.AddRange(new[] { SkyQuality("Low", 32, 16, false), SkyQuality("Medium", 64, 32, true), SkyQuality("High", 128, 64, true) });
            enviro.Quality.Settings.defaultQuality = enviro.Quality.Settings.Qualities.Last();
            enviro.gameObject.AddComponent<VolumetricEnvironment>();

            GameObject sea = Object.FindFirstObjectByType<WaterRenderer>().gameObject;
            sea.AddComponent<AnimatedWavesLodInput>().MaximumDisplacementVertical = 8f;
            sea.AddComponent<CrestWaterConfigurationScript>();

            new GameObject("Trees").AddComponent<GpuiTreeConfigurationScript>();
            new GameObject("Shadows").AddComponent<DynamicShadowCascadesScript>();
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

        // A remote player's craft loads in at the given spot.
        public static AircraftScript GiveRemoteCraft(FlightScenePlayer player, Vector3 at)
        {
            var craft = SpawnCraft(player.Name + " Craft");
            craft.RemoteAircraft = true;
            craft.transform.position = at;
            var fuselage = new GameObject("Fuselage");
            fuselage.transform.SetParent(craft.transform, false);
            fuselage.AddComponent<MeshRenderer>();
            player.RaiseAircraftLoadedEvent(craft);
            return craft;
        }
    }
}
