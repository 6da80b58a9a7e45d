// The stand-in game's graphics (continued from FlightWorld.cs): the render pipeline the game sets at start (its quality
// values come from the game's settings, see FlightWorld.Performance.cs), and in the flight scene the world root, the
// main camera's URP settings (SMAA, an overlay camera, volumes updated when a script asks), the sky (Enviro's sun and
// moon with the one directional light Beautify flares, casting soft shadows), the post-processing volume with the
// game's settings script, the sea, and each craft's combined part mesh.
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Rendering;
using Beautify.Universal;
using Enviro;
using HorizonBasedAmbientOcclusion.Universal;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WaveHarmonic.Crest;

namespace StandIn
{
    public static partial class FlightWorld
    {
        static void BootGraphics()
        {
            var renderer = ScriptableObject.CreateInstance<UniversalRendererData>();
            renderer.name = "Forward+ Renderer";
            var ao = ScriptableObject.CreateInstance<HBAORendererFeature>();
            ao.name = "HBAO";
            renderer.rendererFeatures.Add(ao);
            var asset = UniversalRenderPipelineAsset.Create(renderer);
            asset.name = "URP High";
            GraphicsSettings.defaultRenderPipeline = asset;
        }

        static void BuildGraphics()
        {
            Camera main = CameraManagerScript.Instance.MainCamera;
            main.nearClipPlane = 0.1f;
            UniversalAdditionalCameraData data = main.GetUniversalAdditionalCameraData();
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.antialiasingQuality = AntialiasingQuality.Medium;
            data.renderPostProcessing = true;
            data.requiresVolumeFrameworkUpdate = false;
            var overlay = new GameObject("Overlay Camera");
            overlay.transform.SetParent(main.transform, false);
            var overlayCamera = overlay.AddComponent<Camera>();
            overlayCamera.GetUniversalAdditionalCameraData().renderType = CameraRenderType.Overlay;
            data.cameraStack.Add(overlayCamera);

            var light = new GameObject("Directional Light").AddComponent<Light>();
            light.type = LightType.Directional;
            light.shadows = LightShadows.Soft;
            EnviroManager.instance.DirectionalLight = light;
            new GameObject("Beautify Settings").AddComponent<BeautifySettings>().sun = light.transform;

            var post = new GameObject("PostProcessing");
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<Beautify.Universal.Beautify>();
            profile.Add<HBAO>();
            post.AddComponent<Volume>().profile = profile;
            post.AddComponent<PostProcessingSettingsScript>();

            new GameObject("Water").AddComponent<WaterRenderer>();
        }

        static void AddPartGroup(GameObject craft)
        {
            var group = new GameObject("PartGroup");
            group.transform.SetParent(craft.transform, false);
            group.AddComponent<PartGroupScript>();
        }
    }
}
