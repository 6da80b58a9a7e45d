// 013 Graphics Plus: one test a job, then the rules they rest on. The stand-in game: SMAA Medium on a flight camera
// with an overlay camera, a 4096 shadow map, LOD bias 2, its Beautify look (sharpen 0.3, sun flare 0.1, ACES) and
// HBAO at Medium, half resolution.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Assets.Scripts;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Rendering;
using BepInEx.Bootstrap;
using HorizonBasedAmbientOcclusion.Universal;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using BeautifyFx = Beautify.Universal.Beautify;

namespace Tests.GraphicsPlus
{
    // The part keeps its state in statics, and its assembly stays loaded from one game to the next: each test puts
    // them back as they were when the assembly first loaded, as a fresh start of the game would have them.
    static class PartStatics
    {
        /// <summary>
        /// Each static field of the GraphicsPlus assembly, with its value as read when that
        /// assembly loaded; it is filled once per process, because the assembly loads once.
        /// </summary>
        static readonly Dictionary<FieldInfo, object> Initial = new Dictionary<FieldInfo, object>();

        /// <summary>
        /// A module initializer runs before any code of this test assembly is used, so the handler
        /// is in place before a test game loads GraphicsPlus. If GraphicsPlus were loaded earlier,
        /// Initial would stay empty and Reset would change nothing.
        /// </summary>
        [ModuleInitializer]
        internal static void Watch()
        {
            AppDomain.CurrentDomain.AssemblyLoad += (_, e) =>
            {
                // The match is by the assembly's simple name, so any other assembly that loads is
                // ignored.
                if (e.LoadedAssembly.GetName().Name != "GraphicsPlus") return;
                // The snapshot is taken during the load, before any game has driven the plugin, so
                // it holds the values a fresh start begins with.
                foreach (FieldInfo f in Fields(e.LoadedAssembly)) Initial[f] = f.GetValue(null);
            };
        }

        /// <summary>
        /// Returns every non-const static field each type declares itself, public or not. Open
        /// generic types are skipped because their static fields can't be read without type
        /// arguments.
        /// </summary>
        static IEnumerable<FieldInfo> Fields(Assembly assembly)
            => assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsLiteral);

        /// <summary>
        /// Writable fields get their load-time value back. A readonly field can't be reassigned, so
        /// its object is emptied by calling a public parameterless Clear when its declared type has
        /// one; a readonly field whose type has no Clear is left as it is.
        /// </summary>
        public static void Reset()
        {
            foreach (var (field, value) in Initial)
            {
                if (!field.IsInitOnly) field.SetValue(null, value);
                else field.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(field.GetValue(null), null);
            }
        }
    }

    public class GraphicsPlusTests
    {
        const string Guid = "jalteria.sp2.graphicsplus";

        /// <summary>
        /// Reset runs in the before-start hook, ahead of any caller's files, so the statics are
        /// back at their load-time values before the game starts the plugin.
        /// </summary>
        static TestGame Start(Action<string> before = null) => new TestGame(root => { PartStatics.Reset(); before?.Invoke(root); });

        /// <summary>
        /// Reads the value as it is written in the .cfg file, so enums come back as names and
        /// floats as text such as 0.8.
        /// </summary>
        static string Setting(string section, string key) => Chainloader.PluginInfos[Guid].Instance.Config[section, key].GetSerializedValue();

        /// <summary>
        /// The section is quoted because several sections contain spaces or dashes, such as Motion
        /// Blur and Anti-aliasing.
        /// </summary>
        static string Set(string section, string key, string value) => $"config {Guid} \"{section}\" {key} {value}";

        static VolumeProfile Profile => TestGame.Find<Volume>("PostProcessing").profile;
        /// <summary>
        /// Beautify and HBAO are the components the game's PostProcessingSettingsScript holds;
        /// Single also checks that exactly one such script exists.
        /// </summary>
        static BeautifyFx Beautify => TestGame.All<PostProcessingSettingsScript>().Single().Beautify;
        static HBAO Hbao => TestGame.All<PostProcessingSettingsScript>().Single().AmbientOcclusion;
        static Camera Main => CameraManagerScript.Instance.MainCamera;
        static UniversalAdditionalCameraData MainData => Main.GetUniversalAdditionalCameraData();

        /// <summary>
        /// Returns null when the profile has no MotionBlur; the Defaults test expects that until
        /// motion blur is chosen.
        /// </summary>
        static MotionBlur Blur() { Profile.TryGet(out MotionBlur mb); return mb; }

        /// <summary>
        /// Finds the renderer whose grandparent is named after the craft; Single requires exactly
        /// one such renderer per craft in these scenes.
        /// </summary>
        static MeshRenderer Mesh(string craft) => TestGame.All<MeshRenderer>().Single(r => r.transform.parent?.parent?.name == craft);

        /// <summary>
        /// Reads a private array from URP's per-camera motion-vector data by field name and takes
        /// element 0, the first view's matrix. The names are URP internals, so these tests depend
        /// on that layout.
        /// </summary>
        static Matrix4x4 Matrix(string field)
        {
            object data = MainData.motionVectorsPersistentData;
            return ((Matrix4x4[])data.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(data))[0];
        }

        [Fact]
        public void Presets_write_their_values_and_a_feature_edit_switches_to_custom()
        {
            using var game = Start();
            // MoonFlares is set before any preset so the checks after Off can show that no preset
            // touches it.
            game.Do(Set("Image", "MoonFlares", "0.5"), Set("Preset", "Preset", "Crisp"));
            // Crisp writes its values into the other sections: TAA, sharpen 0.8, anisotropic on,
            // motion blur off.
            Assert.Equal("TAA", Setting("Anti-aliasing", "AntiAliasing"));
            Assert.Equal("0.8", Setting("Image", "Sharpen"));
            Assert.Equal("true", Setting("Detail", "Anisotropic"));
            Assert.Equal("Off", Setting("Motion Blur", "MotionBlur"));
            // Cinematic overwrites those values with its own.
            game.Do(Set("Preset", "Preset", "Cinematic"));
            Assert.Equal("ObjectsOnly", Setting("Motion Blur", "MotionBlur"));
            Assert.Equal("High", Setting("Detail", "AmbientOcclusion"));
            Assert.Equal("3", Setting("Detail", "LodBias"));
            // Editing a feature keeps the edit and makes the preset Custom; Moon Flares survives every preset.
            game.Do(Set("Image", "Vignette", "0.6"));
            Assert.Equal("Custom", Setting("Preset", "Preset"));
            Assert.Equal("0.6", Setting("Image", "Vignette"));
            Assert.Equal("ObjectsOnly", Setting("Motion Blur", "MotionBlur"));
            // Off zeroes Vignette and hands anti-aliasing back to the game, while MoonFlares keeps
            // 0.5.
            game.Do(Set("Preset", "Preset", "Off"));
            Assert.Equal("0", Setting("Image", "Vignette"));
            Assert.Equal("GameSetting", Setting("Anti-aliasing", "AntiAliasing"));
            Assert.Equal("0.5", Setting("Image", "MoonFlares"));
            Assert.Equal("Off", game.Status(Guid, "Preset"));
        }

        [Fact]
        public void Preset_is_applied_again_at_start_and_saved()
        {
            // Captured by the lambda so the test can read the file after the game has started.
            string cfg = null;
            using var game = Start(root =>
            {
                cfg = Path.Combine(root, "BepInEx", "config", Guid + ".cfg");
                // The file names Crisp but holds Sharpen 1.5. Applying the preset at start
                // replaces that with Crisp's 0.8 and writes it back to the file.
                File.WriteAllText(cfg, "[Preset]\nPreset = Crisp\n[Image]\nSharpen = 1.5\n");
            });
            Assert.Equal("0.8", Setting("Image", "Sharpen"));
            Assert.Contains("Sharpen = 0.8", File.ReadAllText(cfg));
            Assert.Contains(game.Log, l => l.Contains("Graphics Plus 0.1.9 loaded."));
        }

        [Fact]
        public void Beautify_look_is_pushed_after_the_game_applies_and_handed_back_before()
        {
            using var game = Start();
            // run 0.5 lets the game apply its look and the plugin push Cinematic over it.
            game.Do("scene flight", Set("Preset", "Preset", "Cinematic"), "run 0.5");
            BeautifyFx b = Beautify;
            // The values Cinematic pushes into Beautify, including depth of field switched on with
            // its override set and focus left to AutoFocus.
            Assert.Equal(0.5f, b.sharpenIntensity.value);
            Assert.Equal(6, b.bloomResolution.value);
            Assert.False(b.bloomQuickerBlur.value);
            Assert.Equal(4500f, b.colorTemp.value);
            Assert.Equal(0.1f, b.colorTempBlend.value, 3);
            Assert.True(b.depthOfField.value && b.depthOfField.overrideState);
            Assert.Equal(BeautifyFx.DoFFocusMode.AutoFocus, b.depthOfFieldFocusMode.value);
            // The camera's volume stack shows the look the same frame.
            Assert.Equal(0.5f, VolumeManager.instance.stack.GetComponent<BeautifyFx>().sharpenIntensity.value);

            // Off: the game's values and override flags come back, depth of field unset again.
            game.Do(Set("Preset", "Preset", "Off"), "run 0.1");
            // The game's own values come back: sharpen 0.3, quicker blur on, bloom resolution 4.
            // Depth of field is off and no longer overridden, and colorTemp is no longer
            // overridden.
            Assert.Equal(0.3f, b.sharpenIntensity.value);
            Assert.True(b.bloomQuickerBlur.value);
            Assert.Equal(4, b.bloomResolution.value);
            Assert.False(b.depthOfField.value || b.depthOfField.overrideState);
            Assert.False(b.colorTemp.overrideState);
            Assert.Equal(0.3f, VolumeManager.instance.stack.GetComponent<BeautifyFx>().sharpenIntensity.value);
        }

        [Fact]
        public void Beautify_switched_off_by_another_mod_is_switched_on_only_while_pushing()
        {
            using var game = Start();
            game.Do("scene flight", "run 0.1");
            // Another mod's switch-off is set directly on the component's disabled parameter.
            Beautify.disabled.Override(true);
            // Sharpen 1 gives the plugin something to push, so it switches Beautify on and logs
            // why it had been off.
            game.Do(Set("Image", "Sharpen", "1"), "run 0.1");
            Assert.False(Beautify.disabled.value);
            Assert.Equal("Active", game.Status(Guid, "Beautify"));
            Assert.Contains(game.Log, l => l.Contains("Beautify was disabled (the Performance mod's Post Effects = Off)"));
            // Back at Sharpen 0, Beautify is disabled again as the other mod left it, and the
            // status says so.
            game.Do(Set("Image", "Sharpen", "0"), "run 0.1");
            Assert.True(Beautify.disabled.value);
            Assert.Equal("Disabled by another mod or setting", game.Status(Guid, "Beautify"));
        }

        [Fact]
        public void Defaults_leave_the_game_look_alone()
        {
            // With every setting at its default, each value read below is the game's own.
            using var game = Start();
            game.Do("scene flight", "run 1");
            Assert.Equal(BeautifyFx.TonemapOperator.ACES, Beautify.tonemap.value);
            Assert.Equal(HBAO.Quality.Medium, Hbao.quality.value);
            Assert.Equal(HBAO.Resolution.Half, Hbao.resolution.value);
            Assert.Equal(0.3f, Beautify.sharpenIntensity.value);
            // The profile gets no MotionBlur component unless motion blur is chosen.
            Assert.False(Profile.TryGet(out MotionBlur _));
            Assert.Equal(AntialiasingMode.SubpixelMorphologicalAntiAliasing, MainData.antialiasing);
            Assert.Equal(AntialiasingQuality.Medium, MainData.antialiasingQuality);
            Assert.Equal(2f, QualitySettings.lodBias);
            Assert.Equal(4096, UniversalRenderPipeline.asset.mainLightShadowmapResolution);
            Assert.Equal(AnisotropicFiltering.Enable, QualitySettings.anisotropicFiltering);
        }

        [Fact]
        public void Tonemap_choice_maps_to_beautify_operators()
        {
            using var game = Start();
            // ACESFitted maps to the Beautify operator of the same name.
            game.Do("scene flight", Set("Image", "Tonemap", "ACESFitted"), "run 0.1");
            Assert.Equal(BeautifyFx.TonemapOperator.ACESFitted, Beautify.tonemap.value);
            // The AGX choice is sent to Beautify as HejlBurgessDawson.
            game.Do(Set("Image", "Tonemap", "AGX"), "run 0.1");
            Assert.Equal(BeautifyFx.TonemapOperator.HejlBurgessDawson, Beautify.tonemap.value);
        }

        [Fact]
        public void Hbao_quality_floor_raises_and_widens_the_blur_at_highest()
        {
            using var game = Start();
            // High raises the quality from the game's Medium and the resolution from Half to Full,
            // and leaves the blur type to the game.
            game.Do("scene flight", Set("Detail", "AmbientOcclusion", "High"), "run 0.1");
            Assert.Equal(HBAO.Quality.High, Hbao.quality.value);
            Assert.Equal(HBAO.Resolution.Full, Hbao.resolution.value);
            Assert.False(Hbao.blurType.overrideState);
            // Highest also sets the blur type to Wide.
            game.Do(Set("Detail", "AmbientOcclusion", "Highest"), "run 0.1");
            Assert.Equal(HBAO.Quality.Highest, Hbao.quality.value);
            Assert.Equal(HBAO.BlurType.Wide, Hbao.blurType.value);
        }

        [Fact]
        public void Motion_blur_is_added_driven_and_zeroed_across_a_teleport()
        {
            using var game = Start();
            // The jet flies at 200, so there is motion to blur; the mode is CameraOnly at
            // intensity 0.5.
            game.Do("scene flight", "craft Jet at 0 1000 0 speed 200", Set("Motion Blur", "MotionBlur", "CameraOnly"),
                    Set("Motion Blur", "Intensity", "0.5"), "run 0.5");
            MotionBlur mb = Blur();
            // The MotionBlur component added to the profile is active, with the chosen mode and
            // intensity at High quality.
            Assert.True(mb.active);
            Assert.Equal(MotionBlurMode.CameraOnly, mb.mode.value);
            Assert.Equal(MotionBlurQuality.High, mb.quality.value);
            Assert.Equal(0.5f, mb.intensity.value);
            // A jump of more than 500 m: no blur for the frame after, then back.
            game.Do("craft Jet at 5000 1000 0", "run 0.03");
            // Intensity is 0 right after the jump, and 0.05 s later it is back at 0.5.
            Assert.Equal(0f, mb.intensity.value);
            game.Do("run 0.05");
            Assert.Equal(0.5f, mb.intensity.value);
            // Off deactivates the component and leaves its intensity at 0.
            game.Do(Set("Motion Blur", "MotionBlur", "Off"), "run 0.1");
            Assert.False(mb.active);
            Assert.Equal(0f, mb.intensity.value);
            Assert.Equal("Off", game.Status(Guid, "Motion Blur"));
        }

        [Fact]
        public void Floating_origin_shift_zeroes_motion_blur_through_the_next_frame()
        {
            using var game = Start();
            game.Do("scene flight", Set("Motion Blur", "MotionBlur", "CameraAndObjects"), "run 0.1");
            // The world origin moves by 3000 m on x.
            game.Do("origin by 3000 0 0");
            Assert.Equal(0f, Blur().intensity.value);
            // Intensity stays at 0 through one F1 step and is back after the next; 0.35 is the
            // Intensity setting's value, since this test never set it.
            game.Do("key F1");
            Assert.Equal(0f, Blur().intensity.value);
            game.Do("key F1");
            Assert.Equal(0.35f, Blur().intensity.value);
        }

        [Fact]
        public void Camera_motion_is_taken_out_of_the_previous_frame_matrices()
        {
            using var game = Start();
            // Objects only: the camera's own motion is removed, the previous frame is this frame's pose.
            game.Do("scene flight", "craft Jet at 0 1000 0 speed 200", "camera chase", Set("Motion Blur", "MotionBlur", "ObjectsOnly"), "run 0.5");
            // With the previous view-projection equal to the current one, the camera's own motion
            // adds nothing to the motion vectors.
            Assert.Equal(Matrix("m_ViewProjection"), Matrix("m_PreviousViewProjection"));
            Assert.StartsWith("Objects only, camera movement removed", game.Status(Guid, "Motion Blur"));
            // Chase camera, craft turning: the camera's turn goes, its travel with the craft stays.
            game.Do(Set("Motion Blur", "MotionBlur", "CameraAndObjects"), "run 0.2", "craft Jet heading 20");
            // The view-projection before the step, which URP would use as the previous frame if
            // the plugin changed nothing.
            Matrix4x4 urpPrevious = Matrix("m_ViewProjection");
            Vector3 before = TestGame.Find<Assets.Scripts.Craft.AircraftScript>("Jet").transform.position;
            game.Do("key F1");
            // How far the jet moved during the one F1 step.
            Vector3 travel = TestGame.Find<Assets.Scripts.Craft.AircraftScript>("Jet").transform.position - before;
            // The expected previous frame: a camera with this frame's rotation, set back by the
            // craft's travel, using Unity's view convention (inverse camera transform with z
            // flipped). If the jet moved 4 m, the previous camera sits 4 m behind the current one
            // with the same rotation.
            Matrix4x4 rest = Matrix("m_PreviousProjection") * (Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
                * Matrix4x4.TRS(Main.transform.position - travel, Main.transform.rotation, Vector3.one).inverse);
            Matrix4x4 previous = Matrix("m_PreviousViewProjection");
            // Compared element by element within 0.05.
            for (int i = 0; i < 16; i++) Assert.Equal(rest[i], previous[i], 0.05f);
            // It differs from URP's own previous frame because the camera's turn has been taken
            // out.
            Assert.NotEqual(urpPrevious, previous);
            Assert.Equal("Camera and objects, camera turns removed", game.Status(Guid, "Motion Blur"));
            // Off: URP's own previous frame.
            game.Do(Set("Motion Blur", "MotionBlur", "Off"), "run 0.2", "craft Jet heading 40");
            urpPrevious = Matrix("m_ViewProjection");
            game.Do("key F1");
            // With motion blur off, the previous frame is URP's own again, and the current matrix
            // has moved on.
            Assert.Equal(urpPrevious, Matrix("m_PreviousViewProjection"));
            Assert.NotEqual(urpPrevious, Matrix("m_ViewProjection"));
        }

        [Fact]
        public void Crafts_get_object_motion_vectors_and_the_followed_craft_stays_sharp()
        {
            using var game = Start();
            game.Do("scene flight", "craft Jet at 0 1000 0 speed 200", "run 0.1");
            // Before motion blur is chosen, the jet's renderer keeps the game's Camera mode.
            Assert.Equal(MotionVectorGenerationMode.Camera, Mesh("Jet").motionVectorGenerationMode);
            game.Do(Set("Motion Blur", "MotionBlur", "ObjectsOnly"), "run 0.1");
            // With ObjectsOnly, the followed jet is forced to no motion so it stays sharp, while
            // another craft in the scene, Plane, gets Object motion vectors.
            Assert.Equal(MotionVectorGenerationMode.ForceNoMotion, Mesh("Jet").motionVectorGenerationMode);
            Assert.Equal(MotionVectorGenerationMode.Object, Mesh("Plane").motionVectorGenerationMode);
            // The status ends with the number of parts kept sharp.
            Assert.EndsWith("followed craft sharp (1 parts)", game.Status(Guid, "Motion Blur"));
            // The player moves to another craft: once the rescan sees it, the jet gets back the mode it had before it
            // was first forced (the game's, as the apply records it before switching crafts to Object).
            game.Do("craft Glider at 100 1000 0 speed 0", "run 1.1");
            Assert.Equal(MotionVectorGenerationMode.Camera, Mesh("Jet").motionVectorGenerationMode);
            Assert.Equal(MotionVectorGenerationMode.ForceNoMotion, Mesh("Glider").motionVectorGenerationMode);
            // A craft combined while object motion vectors are wanted gets them; off turns them all off.
            game.Do(Set("Motion Blur", "MotionBlur", "CameraAndObjects"), "craft Balloon at 200 1000 0 speed 0", "run 0.1");
            Assert.Equal(MotionVectorGenerationMode.Object, Mesh("Balloon").motionVectorGenerationMode);
            // Off puts every craft renderer on ForceNoMotion, the jet included, even though its
            // mode before was Camera.
            game.Do(Set("Motion Blur", "MotionBlur", "Off"), "run 0.1");
            Assert.All(TestGame.All<MeshRenderer>().Where(r => r.GetComponentInParent<Assets.Scripts.Craft.PartGroupScript>() != null), r => Assert.Equal(MotionVectorGenerationMode.ForceNoMotion, r.motionVectorGenerationMode));
        }

        [Fact]
        public void Sun_flare_follows_the_light_and_the_moon_gets_its_own_share()
        {
            using var game = Start();
            // Sun flare 0.6 by day gives the full strength.
            game.Do("scene flight", "craft Jet at 0 1000 0 speed 100", Set("Image", "SunFlares", "0.6"), "run 0.5");
            Assert.Equal(0.6f, Beautify.sunFlaresIntensity.value, 3);
            Assert.Equal("Sun", game.Status(Guid, "Flares"));
            // Dusk: the light at 0.052 of 0.1 gives about 54%.
            game.Do("time 17:50", "run 0.1");
            // At dusk the share of about 54% gives 0.6 × 0.54 ≈ 0.32, inside the 0.30 to 0.34
            // range.
            Assert.InRange(Beautify.sunFlaresIntensity.value, 0.30f, 0.34f);
            Assert.Equal("Sun, fading (54 %)", game.Status(Guid, "Flares"));
            // At night, with MoonFlares at 0, the flare is zero.
            game.Do("time 23:00", "run 0.1");
            Assert.Equal(0f, Beautify.sunFlaresIntensity.value);
            Assert.Equal("Moon: no flare", game.Status(Guid, "Flares"));
            // MoonFlares 1 gives the moon 15% of the sun strength: 0.6 × 0.15 = 0.09.
            game.Do(Set("Image", "MoonFlares", "1"), "run 0.1");
            Assert.Equal(0.6f * 0.15f, Beautify.sunFlaresIntensity.value, 3);
            // Under water by day the flare fades out within a quarter second.
            game.Do("time 12:00", "craft Jet at 0 -20 0 speed 0", "run 0.3");
            // By noon under water the flare is already zero after run 0.3.
            Assert.Equal(0f, Beautify.sunFlaresIntensity.value);
            Assert.Equal("Off: camera underwater", game.Status(Guid, "Flares"));
            // The game re-applying gets the unscaled strength back.
            game.Do("craft Jet at 0 1000 0", "run 0.5");
            Assert.Equal(0.6f, Beautify.sunFlaresIntensity.value, 3);
        }

        [Fact]
        public void Anti_aliasing_choice_on_the_main_camera_and_its_fallback()
        {
            using var game = Start();
            // SMAAHigh keeps the game's SMAA mode and raises its quality to High.
            game.Do("scene flight", Set("Anti-aliasing", "AntiAliasing", "SMAAHigh"), "run 0.1");
            Assert.Equal(AntialiasingQuality.High, MainData.antialiasingQuality);
            Assert.Equal("SMAA High", game.Status(Guid, "Anti-aliasing"));
            // The flight camera has an overlay: TAA falls back to the game's own setting.
            game.Do(Set("Anti-aliasing", "AntiAliasing", "TAA"), "run 0.1");
            // TAA on a camera with an overlay keeps the game's SMAA at Medium, and the status says
            // why.
            Assert.Equal(AntialiasingMode.SubpixelMorphologicalAntiAliasing, MainData.antialiasing);
            Assert.Equal(AntialiasingQuality.Medium, MainData.antialiasingQuality);
            Assert.Equal("SMAA Medium (TAA unavailable on this camera: it has an overlay camera)", game.Status(Guid, "Anti-aliasing"));
            // Without the overlay it runs, with its quality and sharpening, and MSAA goes off until TAA does.
            MainData.cameraStack.Clear();
            // MSAA is set to 4 so the test can see TAA switch it to 1 and GameSetting bring 4
            // back.
            UniversalRenderPipeline.asset.msaaSampleCount = 4;
            // Changing TaaSharpening makes the plugin apply again, and this time TAA runs at High
            // quality with 0.4 sharpening.
            game.Do(Set("Anti-aliasing", "TaaSharpening", "0.4"), "run 0.1");
            Assert.Equal(AntialiasingMode.TemporalAntiAliasing, MainData.antialiasing);
            Assert.Equal(0.4f, MainData.taaSettings.contrastAdaptiveSharpening);
            Assert.Equal(TemporalAAQuality.High, MainData.taaSettings.quality);
            Assert.Equal(1, UniversalRenderPipeline.asset.msaaSampleCount);
            Assert.Equal("TAA", game.Status(Guid, "Anti-aliasing"));
            // With post-processing off on the camera, TAA stays chosen but the status says it
            // isn't running.
            MainData.renderPostProcessing = false;
            Assert.Equal("TAA (NOT running: post-processing is off on this camera)", game.Status(Guid, "Anti-aliasing"));
            // GameSetting restores the game's SMAA and the 4 MSAA samples saved before TAA.
            game.Do(Set("Anti-aliasing", "AntiAliasing", "GameSetting"), "run 0.1");
            Assert.Equal(AntialiasingMode.SubpixelMorphologicalAntiAliasing, MainData.antialiasing);
            Assert.Equal(4, UniversalRenderPipeline.asset.msaaSampleCount);
        }

        [Fact]
        public void Anti_aliasing_is_applied_again_to_a_new_flight_camera_and_over_the_game()
        {
            using var game = Start();
            // Loading flight a second time creates a new flight camera, which also gets SMAA High.
            game.Do("scene flight", Set("Anti-aliasing", "AntiAliasing", "SMAAHigh"), "run 0.1", "scene flight", "run 0.1");
            Assert.Equal(AntialiasingQuality.High, MainData.antialiasingQuality);
            // The game writes its own setting: it becomes the game's, and the choice goes back on top.
            MainData.antialiasing = AntialiasingMode.FastApproximateAntialiasing;
            game.Do("run 0.1");
            // After a frame, the chosen SMAA is back on top of the game's FXAA.
            Assert.Equal(AntialiasingMode.SubpixelMorphologicalAntiAliasing, MainData.antialiasing);
            game.Do(Set("Anti-aliasing", "AntiAliasing", "GameSetting"), "run 0.1");
            // GameSetting now hands back FXAA, the value the game last wrote.
            Assert.Equal(AntialiasingMode.FastApproximateAntialiasing, MainData.antialiasing);
        }

        [Fact]
        public void Shadow_map_lod_bias_and_anisotropic_only_raise_the_game_values()
        {
            using var game = Start();
            // All three values are above the game's 4096, 2 and Enable, so each is raised to the
            // chosen value.
            game.Do("scene flight", Set("Detail", "ShadowResolution", "R8192"), Set("Detail", "LodBias", "3.5"), Set("Detail", "Anisotropic", "true"), "run 0.1");
            Assert.Equal(8192, UniversalRenderPipeline.asset.mainLightShadowmapResolution);
            Assert.Equal("8192 (game's 4096)", game.Status(Guid, "Shadow Map"));
            Assert.Equal(3.5f, QualitySettings.lodBias);
            Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
            // Values below the game's change nothing: 2048 stays at 4096 and LodBias 1 stays at 2.
            // Anisotropic false leaves the game's Enable, and the shadow status no longer names a
            // separate game value.
            game.Do(Set("Detail", "ShadowResolution", "R2048"), Set("Detail", "LodBias", "1"), Set("Detail", "Anisotropic", "false"), "run 0.1");
            Assert.Equal(4096, UniversalRenderPipeline.asset.mainLightShadowmapResolution);
            Assert.Equal("4096", game.Status(Guid, "Shadow Map"));
            Assert.Equal(2f, QualitySettings.lodBias);
            Assert.Equal("2", game.Status(Guid, "LOD Bias"));
            Assert.Equal(AnisotropicFiltering.Enable, QualitySettings.anisotropicFiltering);
        }

        [Fact]
        public void Shadow_floor_is_checked_again_on_a_scene_load()
        {
            using var game = Start();
            game.Do("scene flight", Set("Detail", "ShadowResolution", "R8192"), "run 0.1");
            // The game puts a smaller map of its own back; loading a scene raises it again.
            UniversalRenderPipelineSettings.MainLightShadowmapResolution = 2048;
            game.Do("scene flight");
            // The scene load raises the map to 8192 again, and the status names 2048 as the game's
            // value.
            Assert.Equal(8192, UniversalRenderPipeline.asset.mainLightShadowmapResolution);
            Assert.Equal("8192 (game's 2048)", game.Status(Guid, "Shadow Map"));
        }

        [Fact]
        public void Floors_hold_after_Performance_has_the_game_apply_its_settings_again()
        {
            // Both plugins load in one game, with the GraphicsPlus statics reset before it starts.
            using var game = new TestGame(_ => PartStatics.Reset(), null, "GraphicsPlus", "Performance");
            game.Do(Set("Detail", "ShadowResolution", "R8192"), Set("Detail", "LodBias", "4.5"), Set("Detail", "Anisotropic", "true"));
            // Performance has the game apply its shadow and general settings 4 s after the scene loads.
            game.Do("scene flight", "run 10");
            Assert.Equal("8192 (game's 4096)", game.Status(Guid, "Shadow Map"));
            Assert.Equal(4.5f, QualitySettings.lodBias);
            Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
        }

        [Fact]
        public void Floors_at_or_below_the_game_values_are_noted_at_load()
        {
            // The Custom preset keeps the file's values: ShadowResolution R4096 and LodBias 1.5,
            // both at or below the game's 4096 and 2.
            using var game = Start(root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", Guid + ".cfg"),
                "[Preset]\nPreset = Custom\n[Detail]\nShadowResolution = R4096\nLodBias = 1.5\n"));
            // Each such value is logged as now being a minimum, since it changes nothing.
            Assert.Contains(game.Log, l => l.Contains("ShadowResolution = R4096 is now a minimum"));
            Assert.Contains(game.Log, l => l.Contains("LodBias = 1.5 is now a minimum"));
        }

        [Fact]
        public void Cockpit_near_clip_adds_its_section_and_lowers_the_near_plane_in_cockpit_views()
        {
            using var game = Start();
            game.Do("scene flight", "craft Jet at 0 1000 0 speed 100", "run 0.1");
            // The config file already holds the Cockpit Camera section once flight is loaded with
            // a craft.
            string cfg = File.ReadAllText(Path.Combine(game.Host.GameRoot, "BepInEx", "config", Guid + ".cfg"));
            Assert.Contains("[Cockpit Camera]", cfg);
            game.Do(Set("Cockpit Camera", "LowerNearClip", "true"), "run 0.1");
            // In the chase view the near plane stays at 0.1 even with the setting on.
            Assert.Equal(0.1f, Main.nearClipPlane);
            game.Do("camera cockpit", "run 0.1");
            // The cockpit view lowers the near plane to 0.03 at FOV 60, and the log gives both
            // values.
            Assert.Equal(0.03f, Main.nearClipPlane, 4);
            Assert.Contains(game.Log, l => l.Contains("Cockpit near clip: 0.1 m -> 0.03 m at FOV 60"));
            // Scaled with the field of view: at 90 degrees the corner stays where 0.03 m puts it at 60.
            Main.fieldOfView = 90f;
            game.Do(Set("Cockpit Camera", "ScaleWithFov", "true"), "run 0.1");
            // At FOV 90 with ScaleWithFov on, the near plane comes to about 0.0204 m.
            Assert.Equal(0.0204f, Main.nearClipPlane, 3);
            game.Do("camera chase", "run 0.1");
            // Going back to the chase view restores 0.1.
            Assert.Equal(0.1f, Main.nearClipPlane);
        }
    }
}
