// 010 Performance: one test a job (presets, each cut, the free fixes, physics, the watchdog, the profiler, the status
// rows), then the rules they rest on. The stand-in game runs at shadow quality High (2000 m, 4 cascades, 4096), LOD bias
// 2, full textures, resolution scale 1, 30 cars, weather particle quality high (5000).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Paint;
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Design;
using Assets.Scripts.Environment.Roads;
using Assets.Scripts.Environment.Roads.Data;
using Assets.Scripts.Environment.Vegetation;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Combat.Predictor;
using Assets.Scripts.Rendering;
using Assets.Scripts.Settings;
using Enviro;
using GPUInstancerPro;
using HorizonBasedAmbientOcclusion.Universal;
using Jundroo.SocialPlatforms.Steam.Multiplayer;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WaveHarmonic.Crest;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests.Performance
{
    public class PerformanceTests
    {
        /// <summary>
        /// Plugin id of the part. It is used in three places: the config console command, the
        /// status-row lookups, and the name of the .cfg file on disk. All three must agree.
        /// </summary>
        const string Guid = "jalteria.sp2.performance";
        /// <summary>
        /// Exact section title in the config. Set wraps the section in quotes, so its spaces and
        /// parentheses reach the command intact.
        /// </summary>
        const string CustomSection = "Custom (used by the Custom preset)";

        // The part's assembly stays loaded for the whole test run, and so does its static state (what it captured from
        // the game, its log rate limits). Each game here starts with that state as a fresh load would have it.
        static TestGame Start() => new TestGame(_ => ResetPartState());

        /// <summary>
        /// Finds the loaded assembly named "Performance" and puts every static non-public field
        /// declared on its types back to its fresh-load value. Read-only fields are emptied in
        /// place. Writable fields take a value from the table below, then an empty array for array
        /// types, then the type's default (0, false or null).
        /// </summary>
        static void ResetPartState()
        {
            Assembly part = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Performance");
            // The assembly is missing before the first game of the run has loaded it, and then
            // there is nothing to reset.
            if (part == null) return;
            // Fresh-load values that differ from the type default. Keys are the declaring type's
            // short Name, a dot and the field name, so a nested type is matched by its own name
            // only, without its outer type.
            var initial = new System.Collections.Generic.Dictionary<string, object>
            {
                ["Fixes._originalMaxDelta"] = -1f, ["FrameProfiler._open"] = -1, ["ScriptTimers._main"] = -1,
                ["Tweaks._originalMipLimit"] = -1, ["Tweaks._paintMipLimit"] = -1, ["Tweaks._cloudShadowsOriginal"] = true,
                ["Tweaks._carsSet"] = -1, ["Tweaks._rainScale"] = 1f, ["Session._frame"] = -1, ["Session._others"] = true,
            };
            // Open generic types are skipped because their static fields can't be read without
            // type arguments. DeclaredOnly makes each field get handled once, on the type that
            // declares it, rather than again through derived types.
            foreach (Type type in part.GetTypes().Where(t => !t.ContainsGenericParameters))
                foreach (FieldInfo f in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // These fields keep their values: constants, which can't be written; the field
                    // named Prefixes; compiler-generated fields whose names start with "<>"; and
                    // any delegate-typed field.
                    if (f.IsLiteral || f.Name == "Prefixes" || f.Name.StartsWith("<>") || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // The current value is read first because read-only fields are reset through
                    // the object they already hold.
                    object value = f.GetValue(null);
                    // A static readonly field can't be reassigned after its type is initialized,
                    // so the collection it holds is cleared instead.
                    if (f.IsInitOnly)
                    {
                        // The one-argument Array.Clear sets every element to its default and keeps
                        // the length. Other objects are emptied through a public parameterless
                        // Clear, as List and Dictionary have. A null value, or an object without
                        // Clear, is left unchanged.
                        if (value is Array array) Array.Clear(array);
                        else value?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(value, null);
                    }
                    else if (initial.TryGetValue(type.Name + "." + f.Name, out object start)) f.SetValue(null, start);
                    else if (f.FieldType.IsArray) f.SetValue(null, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                    else f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                }
        }

        /// <summary>
        /// Builds the console line `config &lt;guid&gt; "&lt;section&gt;" &lt;key&gt;
        /// &lt;value&gt;`. The invariant culture keeps 0.1 as "0.1" under any locale and writes
        /// booleans as True/False. Only the section is quoted, so keys and values must not contain
        /// spaces.
        /// </summary>
        static void Set(TestGame game, string section, string key, object value)
            => game.Do("config " + Guid + " \"" + section + "\" " + key + " " + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));

        // A preset, applied 0.4 s after the change (the first apply waits 1 s after the game starts).
        static void Preset(TestGame game, string preset) { Set(game, "Preset", "Preset", preset); game.Do("run 1.5"); }

        /// <summary>
        /// The preset is set before the flight scene loads, so the first delayed apply already uses
        /// it. The 5 s run goes well past that delay. A null preset leaves the config default in
        /// place.
        /// </summary>
        static TestGame Flight(string preset = null)
        {
            TestGame game = Start();
            if (preset != null) Set(game, "Preset", "Preset", preset);
            // Do runs its commands in order, so the scene is loaded before time advances.
            game.Do("scene flight", "run 5");
            return game;
        }

        /// <summary>
        /// The active URP asset; shadow, render-scale and upscaling results are read from it.
        /// </summary>
        static UniversalRenderPipelineAsset Urp => UniversalRenderPipeline.asset;
        /// <summary>
        /// The game's own quality settings. Tests write these to play the game changing its values
        /// while the part is active.
        /// </summary>
        static GameQualitySettings Quality => Game.Instance.Settings.Quality;
        /// <summary>
        /// Reads a non-public instance or static field by name from the runtime type. GetField
        /// returns null for an unknown name, so a typo surfaces as a NullReferenceException here.
        /// </summary>
        static T Private<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
        /// <summary>
        /// True when any log line contains the text. Tests that care how often a line appears use
        /// Assert.Single instead.
        /// </summary>
        static bool Logged(TestGame game, string text) => game.Log.Any(l => l.Contains(text));

        [Fact]
        public void Presets_copy_into_custom_and_reapply()
        {
            using var game = Flight("Balanced");
            // Balanced caps the game's 2000 m shadow distance at 1000 m.
            Assert.Equal(1000f, Urp.shadowDistance);
            game.Do("click \"Copy Preset to Custom\"", "run 1");
            Assert.True(Logged(game, "Copied the Balanced preset into the Custom section."));
            Assert.Equal("Custom", game.Status(Guid, "Preset"));
            // The file on disk is read to show the copy was saved to the config, not only changed
            // in memory.
            string cfg = File.ReadAllText(Path.Combine(game.Host.GameRoot, "BepInEx", "config", Guid + ".cfg"));
            Assert.Contains("Preset = Custom", cfg);
            Assert.Contains("ShadowDistance = 1000", cfg);
            Assert.Contains("Water = Light", cfg);
            // The Custom section now drives the cuts.
            Set(game, CustomSection, "ShadowDistance", 250);
            // Waits past the 0.4 s delay after a config change, so the new Custom value has been
            // applied.
            game.Do("run 1");
            Assert.Equal(250f, Urp.shadowDistance);
            // Re-apply Now catches up with a value the game changed behind the mod's back.
            Urp.shadowDistance = 3000f;
            game.Do("click \"Re-apply Now\"", "run 0.1");
            Assert.Equal(250f, Urp.shadowDistance);
        }

        [Fact]
        public void Shadow_caps_and_tree_shadows_lower_and_come_back()
        {
            using var game = Flight("Low");
            // Low: 400 m distance, 2 cascades and a 2048 shadow map, cut from the game's 2000 m, 4
            // and 4096.
            Assert.Equal((400f, 2, 2048), (Urp.shadowDistance, Urp.shadowCascadeCount, Urp.mainLightShadowmapResolution));
            // The tree system's active profile is private, so it is read by field name.
            var profile = Private<GPUIProfile>(TestGame.Find<GpuiTreeConfigurationScript>("Trees"), "_activeProfile");
            Assert.True(profile.isShadowDistanceCulling);
            Assert.Equal(250f, profile.customShadowDistance);
            // The profile's parameter buffer has to carry the same culling flag and distance, not
            // just the profile fields.
            Assert.Equal((true, 250f), profile.ParameterBuffer);
            Preset(game, "Off");
            // Off gives back the game's High values exactly, and the tree profile returns to no
            // culling at 1500 m.
            Assert.Equal((2000f, 4, 4096), (Urp.shadowDistance, Urp.shadowCascadeCount, Urp.mainLightShadowmapResolution));
            Assert.False(profile.isShadowDistanceCulling);
            Assert.Equal(1500f, profile.customShadowDistance);
        }

        [Fact]
        public void Shadow_caps_keep_lower_game_values_and_leave_shadows_off_alone()
        {
            using var game = Flight("Balanced");
            // Balanced caps at 1000 m and 4096: the game's Low (500 m, one cascade, 1024) stays as it is.
            Quality.Shadow.ShadowQuality.Value = ShadowQualitySettings.ShadowQualityLevel.Low;
            game.Do("click \"Re-apply Now\"", "run 0.1");
            // Caps only lower values: min(1000, 500) = 500 m, and min(4096, 1024) = 1024. The
            // single cascade stays too.
            Assert.Equal((500f, 1, 1024), (Urp.shadowDistance, Urp.shadowCascadeCount, Urp.mainLightShadowmapResolution));
            Quality.Shadow.ShadowQuality.Value = ShadowQualitySettings.ShadowQualityLevel.Off;
            Preset(game, "Potato");
            // Potato still drops the map resolution to 256. The game's distance of 0 is kept, so
            // shadows stay off rather than being switched back on at the cap.
            Assert.Equal(256, Urp.mainLightShadowmapResolution);
            Assert.Equal(0f, Urp.shadowDistance);
        }

        [Fact]
        public void Textures_lod_and_anisotropic_lower_with_avatars_and_paint_exempt()
        {
            using var game = Start();
            // The preset is chosen before the flight scene here, so the cuts are already in place
            // when the scene loads.
            Preset(game, "Potato");
            game.Do("scene flight", "run 1");
            // Potato skips two mip levels, lowers the LOD bias from the game's 2 to 0.7, and turns
            // anisotropic filtering off.
            Assert.Equal((2, 0.7f, AnisotropicFiltering.Disable),
                (QualitySettings.globalTextureMipmapLimit, QualitySettings.lodBias, QualitySettings.anisotropicFiltering));
            // Paint arrays are made under the game's own mip limit and ignore the lowered one; so do friends' avatars.
            var paint = TestGame.Find<PaintTextureManager>("Paint");
            // Each paint array ignores the global mip limit and was created while the limit was
            // still the game's 0.
            Assert.All(paint.Arrays, a => Assert.True(a.ignoreMipmapLimit && a.CreatedUnderMipLimit == 0));
            // The exemption is per texture: the global limit is still the lowered 2.
            Assert.Equal(2, QualitySettings.globalTextureMipmapLimit);
            var steam = new SteamPlatformMultiplayer();
            // Both avatar sizes must come back exempt from the mip limit.
            Assert.True(steam.GetMediumFriendAvatar(1).ignoreMipmapLimit && steam.GetSmallFriendAvatar(1).ignoreMipmapLimit);
            // Neither exempted step may show up in the log.
            Assert.DoesNotContain(game.Log, l => l.Contains("General.Avatars") || l.Contains("General.Paint"));
            Preset(game, "Off");
            // Off restores mip limit 0, LOD bias 2 and anisotropic filtering.
            Assert.Equal((0, 2f, AnisotropicFiltering.Enable),
                (QualitySettings.globalTextureMipmapLimit, QualitySettings.lodBias, QualitySettings.anisotropicFiltering));
        }

        [Fact]
        public void Texture_and_lod_cuts_never_raise_the_games_own_lower_values()
        {
            using var game = Start();
            // Game values set before the preset: mip limit 2 and LOD bias 0.5, both already at
            // least as cheap as Low's cuts.
            Quality.General.TextureQuality.Value = 2;
            Quality.General.LodBias.Value = 0.5f;
            Preset(game, "Low");
            game.Do("run 1");
            // The cut is a floor on the mip limit and a ceiling on the bias, so both of the game's
            // values stand.
            Assert.Equal((2, 0.5f), (QualitySettings.globalTextureMipmapLimit, QualitySettings.lodBias));
            // A texture quality the player picks later is the game's own value too.
            Quality.General.TextureQuality.Value = 3;
            // The game's own apply path runs without a part re-apply, and a mip limit of 3 passes
            // through unchanged.
            Quality.General.ApplyUnityQualitySettings();
            Assert.Equal(3, QualitySettings.globalTextureMipmapLimit);
        }

        [Fact]
        public void Render_scale_cap_and_fsr_give_back_the_players_scale()
        {
            using var game = Flight("Low");
            // Low caps the scale at 0.85 and switches upscaling to FSR.
            Assert.Equal((0.85f, UpscalingFilterSelection.FSR), (Urp.renderScale, Urp.upscalingFilter));
            // Below the cap the player's own scale stands, still upscaled with FSR.
            Quality.Display.ResolutionScale.Value = 0.6f;
            // There is no run between the write and the assert, so the cap is enforced as soon as
            // the game's setting changes.
            Assert.Equal((0.6f, UpscalingFilterSelection.FSR), (Urp.renderScale, Urp.upscalingFilter));
            Quality.Display.ResolutionScale.Value = 1f;
            // Raising the player's scale to 1 brings the 0.85 cap back.
            Assert.Equal(0.85f, Urp.renderScale);
            // FSR only while the image is scaled.
            Set(game, CustomSection, "RenderScaleCap", 1);
            Preset(game, "Custom");
            // A cap of 1 leaves the image unscaled, so the filter returns to Auto.
            Assert.Equal((1f, UpscalingFilterSelection.Auto), (Urp.renderScale, Urp.upscalingFilter));
            Preset(game, "Off");
            Assert.Equal((1f, UpscalingFilterSelection.Auto), (Urp.renderScale, Urp.upscalingFilter));
        }

        [Fact]
        public void Clouds_and_fog_use_a_reduced_copy_and_give_the_game_preset_back()
        {
            using var game = Flight("Balanced");
            EnviroManager enviro = EnviroManager.instance;
            // The game's own High quality asset, kept so the test can check later that it was
            // given back.
            EnviroQuality high = enviro.Quality.Settings.Qualities.Single(q => q.name == "High");
            EnviroQuality sky = enviro.Quality.Settings.defaultQuality;
            // While Balanced is active the sky uses a separate copy, not the game's asset.
            Assert.NotSame(high, sky);
            // The copy keeps the name "High". It halves cloud steps (64 against 128, and 32), sets
            // LOD distance 0.15, drops the aurora and keeps volumetric fog.
            Assert.Equal(("High", 64, 32, 0.15f, false, true), (sky.name, sky.volumetricCloudsOverride.stepsLayer1,
                sky.volumetricCloudsOverride.stepsLayer2, sky.volumetricCloudsOverride.lodDistance, sky.auroraOverride.aurora, sky.fogOverride.volumetrics));
            Assert.Equal((128, true), (high.volumetricCloudsOverride.stepsLayer1, high.auroraOverride.aurora));
            // Balanced also turns cloud shadows off.
            Assert.False(enviro.VolumetricClouds.settingsGlobal.cloudShadows);
            // Flat clouds come from the game's Low preset; cheap fog drops the volumetric fog.
            Preset(game, "Potato");
            // The default is read again because Potato installs a different quality object.
            sky = enviro.Quality.Settings.defaultQuality;
            Assert.Equal((false, true, false), (sky.volumetricCloudsOverride.volumetricClouds, sky.flatCloudsOverride.flatClouds, sky.fogOverride.volumetrics));
            Preset(game, "Off");
            // Off hands back the original asset itself, not an equal copy.
            Assert.Same(high, enviro.Quality.Settings.defaultQuality);
            Assert.True(enviro.VolumetricClouds.settingsGlobal.cloudShadows);
            // Only one quality named "High" remains loaded, so the reduced copies do not linger
            // after Off.
            Assert.Single(Resources.FindObjectsOfTypeAll<EnviroQuality>(), q => q.name == "High");
        }

        [Fact]
        public void Post_effects_and_cheap_ao_are_undone_before_the_game_applies()
        {
            using var game = Flight("Low");
            var post = TestGame.Find<PostProcessingSettingsScript>("PostProcessing");
            var b = post.Beautify;
            var ao = post.AmbientOcclusion;
            // Low's Beautify cuts: turbo mode and quick bloom blur on, sun flares and lens dirt at
            // 0, depth of field off.
            Assert.Equal((true, true, 0f, 0f, false), (b.turboMode.value, b.bloomQuickerBlur.value, b.sunFlaresIntensity.value, b.lensDirtIntensity.value, b.depthOfField.value));
            // Low's cheap AO: half resolution, low quality, normals reconstructed from 2 samples,
            // narrow blur.
            Assert.Equal((HBAO.Resolution.Half, HBAO.Quality.Low, HBAO.PerPixelNormals.Reconstruct2Samples, HBAO.BlurType.Narrow),
                (ao.resolution.value, ao.quality.value, ao.perPixelNormals.value, ao.blurType.value));
            Set(game, CustomSection, "PostEffects", "Off");
            Preset(game, "Custom");
            // PostEffects Off disables Beautify as a whole. Turbo mode goes back to false because
            // Low's cuts are undone first.
            Assert.True(b.disabled.value);
            Assert.False(b.turboMode.value);
            Preset(game, "Off");
            // Off brings back the game's values, for example sun flares 0.1 and medium AO quality
            // and blur.
            Assert.Equal((false, 0.1f, false, HBAO.Quality.Medium, HBAO.BlurType.Medium),
                (b.disabled.value, b.sunFlaresIntensity.value, b.depthOfField.value, ao.quality.value, ao.blurType.value));
            // Defaults are logged exactly once, even though three presets were applied.
            Assert.Single(game.Log, l => l.Contains("Post defaults: Beautify turbo=False"));
        }

        [Fact]
        public void Water_levels_each_cut_more_and_the_defaults_come_back()
        {
            using var game = Flight("Balanced");
            var water = TestGame.Find<WaterRenderer>("Water");
            (int, int, bool, int, int) Now() => (water.LodResolution, water.LodLevels, water.ShadowLod.Enabled,
                water.DynamicWavesLod.SimulationFrequency, water.FoamLod.SimulationFrequency);
            // Balanced (water Light) keeps 384 and 8 levels. It turns water shadows off and halves
            // the simulation rates from the game's 60/30 Hz to 30/15 Hz.
            Assert.Equal((384, 8, false, 30, 15), Now());
            Preset(game, "Low");
            // Low also drops the resolution to 256.
            Assert.Equal((256, 8, false, 30, 15), Now());
            Preset(game, "Potato");
            // Potato also cuts to 6 LOD levels, with waves at 20 Hz and foam at 10 Hz.
            Assert.Equal((256, 6, false, 20, 10), Now());
            Preset(game, "Off");
            // Off restores every value, including water shadows.
            Assert.Equal((384, 8, true, 60, 30), Now());
            Assert.Single(game.Log, l => l.Contains("Water defaults: resolution 384, LOD levels 8, shadows True, dynamic waves 60 Hz, foam 30 Hz"));
        }

        [Fact]
        public void Light_bomb_predictor_lengthens_the_step_unless_the_predictor_is_off()
        {
            using var game = Start();
            Preset(game, "Low");
            // Low lengthens the predictor step to 0.4 s and cuts simulated time to 40 s. Approx
            // absorbs float rounding.
            Assert.Equal((0.4f, 40f), (PredictorSettings.DeltaTime, PredictorSettings.MaxSimTime), new Approx());
            Preset(game, "Off");
            // Off gives back the game's 0.02 s step and 120 s.
            Assert.Equal((0.02f, 120f), (PredictorSettings.DeltaTime, PredictorSettings.MaxSimTime), new Approx());
            Quality.Physics.PredictorQuality.Value = PhysicsQualitySettings.PredictorQualityLevel.Disabled;
            Preset(game, "Low");
            // With the game's predictor disabled, Low leaves the 120 s limit alone.
            Assert.Equal(120f, PredictorSettings.MaxSimTime);
        }

        [Fact]
        public void Road_traffic_cap_only_while_the_host_plays_alone()
        {
            using var game = Flight("Low");
            // Low caps the game's 30 cars at 12, and exactly 12 car renderers exist.
            Assert.Equal(12, CarSpawnerScript.MaxCars);
            Assert.Equal(12, TestGame.All<MeshRenderer>().Count(r => r.name == "Car"));
            // The 3 s run gives the part time to notice the other player.
            game.Do("join Ana at 100 500 0", "run 3");
            Assert.Equal(30, CarSpawnerScript.MaxCars);
            Assert.True(Logged(game, "Other players are connected: road traffic cap off (Max Cars back to 30)."));
            // The World row names the lifted cap together with Low's other world cuts.
            Assert.Equal("cars cap off (other players connected), rain 50 %, light predictor", game.Status(Guid, "World"));
            game.Do("leave Ana", "run 3");
            // When the host is alone again the 12-car cap returns.
            Assert.Equal(12, CarSpawnerScript.MaxCars);
        }

        [Fact]
        public void Road_traffic_cap_follows_a_new_game_value_and_ignores_npcs()
        {
            using var game = Flight("Low");
            // The game lowers its own value below the cap while Low is active.
            CarSpawnerScript.MaxCars = 8;
            game.Do("run 3");
            // The part adopts 8 as the game's value instead of capping back to 12.
            Assert.Equal(8, CarSpawnerScript.MaxCars);
            // An NPC in the session is nobody watching.
            var bot = new GameObject("Bot").AddComponent<Assets.Scripts.Multiplayer.NetworkPlayerScript>();
            // IsNPC set before Join, so the player joins already marked as an NPC.
            bot.IsNPC = true;
            Game.Instance.NetworkGameManager.Join(bot);
            game.Do("run 3");
            Assert.Equal(8, CarSpawnerScript.MaxCars);
            Preset(game, "Off");
            game.Do("run 2");
            // Off leaves the game's latest value, 8, not the 30 the game started with.
            Assert.Equal(8, CarSpawnerScript.MaxCars);
        }

        [Fact]
        public void Terrain_error_is_raised_and_the_exact_original_comes_back()
        {
            using var game = Flight("Low");
            var terrain = TestGame.Find<Terrain>("Daland");
            // Low raises the terrain's pixel error to 30.
            Assert.Equal(30f, terrain.heightmapPixelError);
            Preset(game, "Potato");
            game.Do("run 2");
            // Potato raises it to 60.
            Assert.Equal(60f, terrain.heightmapPixelError);
            Preset(game, "Off");
            game.Do("run 2");
            // Off puts back the game's exact 5.
            Assert.Equal(5f, terrain.heightmapPixelError);
        }

        [Fact]
        public void Terrain_error_set_by_someone_else_is_left_alone()
        {
            using var game = Flight("Low");
            var terrain = TestGame.Find<Terrain>("Daland");
            // A value the part never wrote. Off must not overwrite it with the original 5.
            terrain.heightmapPixelError = 80f;
            Preset(game, "Off");
            game.Do("run 2");
            Assert.Equal(80f, terrain.heightmapPixelError);
        }

        [Fact]
        public void Rain_and_snow_amount_scales_from_the_game_base()
        {
            using var game = Flight("Low");
            // The 2.5 s run lets the rain start and the scaling apply.
            game.Do("weather rain", "run 2.5");
            var rain = TestGame.Find<ParticleHandler>("Weather");
            // Low halves the game's base of 5000 to 2500, and the particle system's maximum
            // matches.
            Assert.Equal(2500, rain.Amount);
            Assert.Equal(2500, rain.GetComponent<ParticleSystem>().main.maxParticles);
            Preset(game, "Potato");
            game.Do("run 2");
            // Potato: a quarter of 5000, 1250.
            Assert.Equal(1250, rain.Amount);
            // A quarter of the base, but never under 1000.
            Set(game, CustomSection, "WeatherParticles", 0.1);
            Preset(game, "Custom");
            game.Do("run 2");
            // 0.1 × 5000 = 500, raised to the 1000 floor.
            Assert.Equal(1000, rain.Amount);
            Preset(game, "Off");
            game.Do("run 2");
            // Off restores the full 5000.
            Assert.Equal(5000, rain.Amount);
        }

        [Fact]
        public void Fix_enviro_reflections_stop_updating_on_position_until_switched_off()
        {
            using var game = Flight();
            var settings = EnviroManager.instance.Reflections.Settings;
            // The fix is on by default, so reflections no longer update on position.
            Assert.False(settings.globalReflectionsUpdateOnPosition);
            Set(game, "Free Fixes", "EnviroReflectionFix", false);
            game.Do("run 1");
            // One second after the fix is switched off, updating on position is back.
            Assert.True(settings.globalReflectionsUpdateOnPosition);
        }

        [Fact]
        public void Fix_inactive_ambient_occlusion_pass_is_skipped()
        {
            using var game = Flight();
            Camera camera = Camera.main;
            // With the game's AO on, the camera records one pass.
            Assert.Single(camera.LastPasses);
            Quality.General.AmbientOcclusion.Value = false;
            game.Do("run 0.1");
            // Once the game turns AO off, the fix drops the inactive pass.
            Assert.Empty(camera.LastPasses);
            Set(game, "Free Fixes", "SkipInactiveAmbientOcclusion", false);
            game.Do("run 0.1");
            // With the fix off the inactive pass runs again.
            Assert.Single(camera.LastPasses);
        }

        [Fact]
        public void Fix_road_search_runs_once_a_second_while_there_is_no_road()
        {
            using var game = Flight();
            // Removes the road network and the cars on it, so the search has nothing to find.
            Object.DestroyImmediate(TestGame.Find<RoadNetworkWaypoints>("RoadNetwork").gameObject);
            foreach (var car in TestGame.All<MeshRenderer>().Where(r => r.name == "Car")) Object.DestroyImmediate(car.gameObject);
            // A short run, so a search has already failed before roads appear.
            game.Do("run 0.02");
            // A one-point city street is enough for the search to find a road.
            new GameObject("New Roads").AddComponent<RoadNetworkWaypoints>().Add(new RoadTypeData.RoadType { id = "city_street" }, new[] { Vector3.zero });
            game.Do("run 0.5");
            // Half a second after the roads appear the search has not run yet.
            Assert.DoesNotContain(TestGame.All<MeshRenderer>(), r => r.name == "Car");
            game.Do("run 0.6");
            // After 1.1 s in total the next search finds the road and cars spawn.
            Assert.Contains(TestGame.All<MeshRenderer>(), r => r.name == "Car");
        }

        [Fact]
        public void Fix_water_checks_skip_parts_well_above_the_waves()
        {
            using var game = Flight();
            // At 1000 m the part is far above the waves.
            game.Do("craft Plane at 0 1000 0", "run 0.1");
            var part = TestGame.All<PartScript>().Single(p => p.Aircraft.name == "Plane");
            int checks = part.WaterChecks;
            game.Do("run 1");
            // A second at that height adds no water checks.
            Assert.Equal(checks, part.WaterChecks);
            // 40 m up is under the 60 m margin; 70 m is above it until the waves reach 50 m (margin 70 m).
            game.Do("craft Plane at 0 40 0", "run 0.5");
            // At 40 m checks resume.
            Assert.True(part.WaterChecks > checks);
            game.Do("craft Plane at 0 70 0", "run 0.2");
            checks = part.WaterChecks;
            game.Do("run 0.5");
            // At 70 m with calmer waves the count stays the same.
            Assert.Equal(checks, part.WaterChecks);
            // 55 m waves push the margin above 70 m. The long run gives the fix time to see the
            // new height, after which checks resume.
            TestGame.Find<AnimatedWavesLodInput>("Water").MaximumDisplacementVertical = 55f;
            game.Do("run 2.5");
            Assert.True(part.WaterChecks > checks);
        }

        [Fact]
        public void Fix_rain_bounds_reuse_the_box_for_a_fifth_of_a_second()
        {
            using var game = Flight();
            game.Do("weather rain", "run 0.5");
            var rain = TestGame.Find<ParticleHandler>("Weather");
            // Height of the rain volume before a new collider is added to the craft.
            float y = rain.transform.position.y;
            var craft = FlightSceneScript.Instance.LocalPlayer.Aircraft;
            var wing = new GameObject("Wing");
            wing.transform.SetParent(craft.transform, false);
            // Above the craft, clear of the ground.
            wing.transform.localPosition = new Vector3(0f, 20f, 0f);
            // A 40 m tall box centred 20 m up raises the top of the craft's bounds.
            wing.AddComponent<BoxCollider>().size = new Vector3(2f, 40f, 2f);
            game.Do("run 0.05");
            // Within 0.05 s the old box is reused, so the rain has not moved.
            Assert.Equal(y, rain.transform.position.y);
            game.Do("run 0.25");
            // After 0.3 s in total the bounds are rebuilt with the wing, lifting the rain more
            // than 10 m.
            Assert.True(rain.transform.position.y > y + 10f);
        }

        [Fact]
        public void Fix_broken_cameras_are_not_culled_and_logged_once()
        {
            using var game = Flight();
            var camera = new GameObject("Mirror").AddComponent<Camera>();
            camera.nearClipPlane = 5f;
            // A near plane beyond the far plane is invalid.
            camera.farClipPlane = 1f;
            game.Do("run 0.5");
            // Null passes show the camera was never rendered.
            Assert.Null(camera.LastPasses);
            // Half a second of frames still gives one log line, naming the camera and its empty
            // parent.
            Assert.Single(game.Log, l => l.Contains("Skipped camera 'Mirror' (parent ''): invalid clip planes"));
            Set(game, "Free Fixes", "SkipBrokenCameras", false);
            game.Do("run 0.1");
            // With the fix off the camera renders again.
            Assert.NotNull(camera.LastPasses);
        }

        [Fact]
        public void Fix_undo_memory_drops_the_oldest_steps_past_300_mb()
        {
            using var game = Start();
            var designer = new GameObject("Designer").AddComponent<Designer>();
            const int Mb = 1024 * 1024;
            // Four steps of 101, 102, 103 and 104 MB, 410 MB in all.
            for (int i = 1; i <= 4; i++) designer.UndoHistory.Add(new UndoStep(new byte[(100 + i) * Mb]));
            // One step undone: 410 MB before the new step. The two oldest go and the position moves with them, so the
            // new step still replaces the undone one.
            designer.UndoHistory.GetType().GetField("_undoPosition", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(designer.UndoHistory, 2);
            // Not awaited: the asserts below rely on the step being recorded by the time the call
            // returns.
            designer.CreateUndoStepAsync("wing", "", new XElement("Craft"));
            var steps = Private<System.Collections.Generic.List<UndoStep>>(designer.UndoHistory, "_history");
            // Left: the 103 MB step and the new step, whose bytes are the serialized `<Craft />`.
            Assert.Equal(new[] { 103 * Mb, "<Craft />".Length }, steps.Select(s => s.XmlBytes.Length));
            // The position ends at 1, on the new step.
            Assert.Equal(1, Private<int>(designer.UndoHistory, "_undoPosition"));
            Assert.True(Logged(game, "Undo history passed 300 MB: dropping its oldest steps."));
        }

        [Fact]
        public void Fix_broken_player_crafts_are_not_drawn()
        {
            using var game = Flight();
            // The second player is placed 20,000,000 m away.
            game.Do("join Ana at 100 500 0", "join Crasher at 0 0 20000000");
            var renderers = TestGame.All<MeshRenderer>().Where(r => r.name == "Fuselage").ToList();
            // Ana's fuselage stays drawn and the far craft's renderer is disabled.
            Assert.Equal(new[] { true, false }, renderers.Select(r => r.enabled));
            Assert.True(Logged(game, "Another player's craft 'Crasher Craft': 1 of 1 part renderer(s) impossibly large or far away"));
        }

        [Fact]
        public void Fix_physics_catch_up_limit_and_back()
        {
            using var game = Start();
            Set(game, "Free Fixes", "LimitPhysicsCatchUp", true);
            game.Do("run 1.5");
            // After the 1.5 s run the catch-up limit is 0.1 s.
            Assert.Equal(0.1f, Time.maximumDeltaTime);
            Set(game, "Free Fixes", "LimitPhysicsCatchUp", false);
            game.Do("run 1");
            // Switching the fix off returns the game's own limit.
            Assert.Equal(0.3333333f, Time.maximumDeltaTime);
        }

        [Fact]
        public void Physics_solver_iterations_and_rate()
        {
            using var game = Flight();
            var body = FlightSceneScript.Instance.LocalPlayer.Aircraft.GetComponent<Rigidbody>();
            // The game's solver iteration count on the player's craft.
            Assert.Equal(50, body.solverIterations);
            Set(game, "Physics (changes how crafts fly)", "LowerSolverIterations", true);
            Set(game, "Physics (changes how crafts fly)", "LowerPhysicsRate", true);
            // The Jet is spawned after the settings change, to show new crafts get the lower count
            // too.
            game.Do("run 1", "craft Jet", "run 0.1");
            Assert.Equal(20, body.solverIterations);
            Assert.Equal(20, TestGame.All<BodyScript>().Single(b => b.name == "Jet").GetComponent<Rigidbody>().solverIterations);
            // The lower rate is 60 Hz, compared to within 5 decimals.
            Assert.Equal(1f / 60f, Time.fixedDeltaTime, 5);
            // The row shows the target and the rate now in effect.
            Assert.Equal("solver 20, 60 Hz (now 60 Hz)", game.Status(Guid, "Physics"));
            Set(game, "Physics (changes how crafts fly)", "LowerSolverIterations", false);
            Set(game, "Physics (changes how crafts fly)", "LowerPhysicsRate", false);
            game.Do("run 1");
            Assert.Equal(50, body.solverIterations);
            // Both return: 50 iterations and the game's 0.01 s step, 100 Hz.
            Assert.Equal(0.01f, Time.fixedDeltaTime);
        }

        [Fact]
        public void Physics_rate_leaves_vr_alone()
        {
            using var game = Start();
            // HmdActive is set through the auto-property's compiler-named backing field.
            Private<XRDeviceManager>(Game.Instance, "<XRDeviceManager>k__BackingField").HmdActive = true;
            Set(game, "Physics (changes how crafts fly)", "LowerPhysicsRate", true);
            game.Do("run 1.5");
            // With a headset active the physics rate stays at 0.01 s.
            Assert.Equal(0.01f, Time.fixedDeltaTime);
        }

        [Fact]
        public void Watchdog_logs_a_failing_step_once_then_counts_within_the_minute()
        {
            using var game = Flight("Low");
            // A shadow level the game doesn't know makes its own apply method fail.
            Quality.Shadow.ShadowQuality.Value = (ShadowQualitySettings.ShadowQualityLevel)9;
            game.Do("click \"Re-apply Now\"", "run 3");
            // Three seconds of repeated applies still give one line.
            Assert.Single(game.Log, l => l.Contains("Shadows: skipped (IndexOutOfRangeException:"));
            Assert.Equal("Shadows", game.Status(Guid, "Skipped"));
            // The Shadows row is marked as partly skipped.
            Assert.EndsWith("(partly skipped)", game.Status(Guid, "Shadows"));
            // Mended and broken again within the minute: counted, not logged; the next line a minute on says how many.
            Quality.Shadow.ShadowQuality.Value = ShadowQualitySettings.ShadowQualityLevel.High;
            game.Do("run 3");
            Quality.Shadow.ShadowQuality.Value = (ShadowQualitySettings.ShadowQualityLevel)9;
            // Recovery at 519 and the failure here fall within the minute, so both are counted
            // instead of logged.
            game.Do("click \"Re-apply Now\"", "run 60");
            Assert.Single(game.Log, l => l.Contains("Shadows: skipped"));
            Assert.DoesNotContain(game.Log, l => l.Contains("Shadows: working again."));
            // The fix comes more than a minute after the first line, so the count is logged along
            // with the recovery.
            Quality.Shadow.ShadowQuality.Value = ShadowQualitySettings.ShadowQualityLevel.High;
            game.Do("run 3");
            Assert.True(Logged(game, "Shadows: 2 more skipped/working-again changes in the last minute (not logged)."));
            Assert.True(Logged(game, "Shadows: working again."));
            // The Skipped row disappears once nothing is failing.
            Assert.Null(game.Status(Guid, "Skipped"));
        }

        [Fact]
        public void Frame_profiler_times_the_loop_cameras_and_game_scripts_and_takes_a_census()
        {
            using var game = Flight();
            // The interval and script timing are set before the profiler is switched on.
            Set(game, "Diagnostics", "FrameProfilerInterval", 10);
            Set(game, "Diagnostics", "FrameProfilerScripts", true);
            Set(game, "Diagnostics", "FrameProfiler", true);
            // 10.5 s covers exactly one 10 s summary.
            game.Do("run 10.5");
            string timed = game.Log.Single(l => l.Contains("Frame profiler: timing "));
            // The number of timed game scripts is taken from the line and must be above zero.
            Assert.True(int.Parse(System.Text.RegularExpressions.Regex.Match(timed, @"timing (\d+) game script").Groups[1].Value) > 0, timed);
            Assert.Contains(game.Log, l => l.Contains("Frame profile, game scripts") && l.Contains("FlightSceneScript.Update"));
            Assert.True(Logged(game, "Frame profiler on (measurement only): 14 player-loop steps timed, summary every 10 s."));
            Assert.True(Logged(game, "Frame profiler, settings in effect: graphics Null"));
            Assert.True(Logged(game, "Frame profile: 10 s, 600 frames"));
            Assert.True(Logged(game, "Frame profile, cameras (main-thread render time incl. cameras rendered inside them): URP total"));
            Assert.True(Logged(game, "Main Camera"));
            Assert.True(Logged(game, "Frame profiler, scene census: 2 scene camera(s) [Main Camera Game far 50000"));
            // The census is taken once, not with each summary.
            Assert.Single(game.Log, l => l.Contains("scene census"));
            Set(game, "Diagnostics", "FrameProfiler", false);
            game.Do("run 0.1");
            Assert.True(Logged(game, "Frame profiler off."));
            // Switching the profiler off removes its PerfMark steps from the player loop.
            Assert.DoesNotContain(PlayerLoop.GetCurrentPlayerLoop().subSystemList, p => p.subSystemList.Any(s => s.type.Name == "PerfMark"));
        }

        [Fact]
        public void Status_rows_show_the_preset_cuts_and_fixes()
        {
            using var game = Start();
            // Before any preset applies, only the four base rows exist.
            Assert.Equal(new[] { "FPS", "Frame Time", "Preset", "Fixes" },
                Host.GameHost.Status(BepInEx.Bootstrap.Chainloader.PluginInfos[Guid]).Select(r => r.Name));
            Preset(game, "Balanced");
            // Balanced caps shadows at 1000 m and 4096, and tree shadows at 500 m.
            Assert.Equal("max 1000 m, max 4096, trees max 500 m", game.Status(Guid, "Shadows"));
            Assert.Equal("clouds Reduced", game.Status(Guid, "Sky"));
            Assert.Equal("cheap AO, water Light", game.Status(Guid, "Post / Water"));
            // "game" means no world cut is active.
            Assert.Equal("game", game.Status(Guid, "World"));
            // Every free fix is on by default, listed in this order.
            Assert.Equal("sky reflections, AO skip, road search, water checks, rain bounds, broken cameras, undo memory, broken player crafts",
                game.Status(Guid, "Fixes"));
        }

        /// <summary>
        /// Compares float pairs within 1e-4 on each item.
        /// </summary>
        sealed class Approx : System.Collections.Generic.IEqualityComparer<(float, float)>
        {
            public bool Equals((float, float) a, (float, float) b) => Math.Abs(a.Item1 - b.Item1) < 1e-4f && Math.Abs(a.Item2 - b.Item2) < 1e-4f;
            /// <summary>
            /// Every pair hashes alike, so equality is always decided by Equals.
            /// </summary>
            public int GetHashCode((float, float) v) => 0;
        }
    }
}
