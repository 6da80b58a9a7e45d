/*
 * Lays graphics and physics caps over the game's own quality settings. Patch hooks the game's
 * apply methods with Harmony, mostly as postfixes, plus a few prefixes and transpilers, so that
 * when such a method runs the matching cap is applied to its fresh result. ApplyAll re-runs those
 * game applies so the hooks fire with the current knob values. Periodic handles the steps with no
 * hooked apply: pending shadow retries, road traffic, terrain pixel error and weather particles.
 * Most tweaks remember the game's value in static fields or dictionaries, so setting a knob back
 * restores that value exactly. The helpers Field and Invoke reach private members by name and
 * throw when a name is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Assets.Scripts;
using Assets.Scripts.Craft.Paint;
using Assets.Scripts.Environment;
using Assets.Scripts.Environment.Roads;
using Assets.Scripts.Environment.Vegetation;
using Assets.Scripts.Environment.Water;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Flight.Combat.Predictor;
using Assets.Scripts.Rendering;
using Assets.Scripts.Settings;
using Enviro;
using Valdaren.Shared;
using GPUInstancerPro;
using HarmonyLib;
using HorizonBasedAmbientOcclusion.Universal;
using Jundroo.Common.Settings;
using Jundroo.SocialPlatforms.Steam.Multiplayer;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using WaveHarmonic.Crest;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;

namespace Performance;

/// <summary>The individual graphics/physics tweaks and the hooks they ride on.</summary>
internal static class Tweaks
{
    /// <summary>
    /// Read on every access rather than stored, so a game instance created or replaced later is
    /// picked up.
    /// </summary>
    private static Assets.Scripts.Game G => Assets.Scripts.Game.Instance;

    /// <summary>
    /// Knob values come from Plugin.K on each access; methods that read several knobs copy them
    /// once into a local k.
    /// </summary>
    private static Knobs K => Plugin.K;

    /// <summary>
    /// Keyed by the type's full name plus the field name. A failed lookup is cached as null too, so
    /// a missing field is searched for only once and then throws on each later call.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> FieldCache = new();

    /// <summary>
    /// Each TryPatch call names its hooks by position: the prefix in the sixth argument, the
    /// postfix in the seventh and the transpiler in the eighth, with this class passed last.
    /// </summary>
    public static void Patch(Harmony h)
    {
        var self = typeof(Tweaks);
        Plugin.TryPatch(h, "Shadows (patch)", typeof(ShadowQualitySettings), "ApplyShadowSettings", null, null, nameof(ShadowSettingsPostfix), null, self);
        Plugin.TryPatch(h, "Shadows (cascades patch)", typeof(DynamicShadowCascadesScript), "ApplyShadowQuality", null, null, nameof(DynamicCascadesPostfix), null, self);
        Plugin.TryPatch(h, "Shadows.Trees (patch)", typeof(GpuiTreeConfigurationScript), "SetTreeDistance", null, null, nameof(TreeDistancePostfix), null, self);
        Plugin.TryPatch(h, "General (patch)", typeof(GeneralQualitySettings), "ApplyUnityQualitySettings", null, null, nameof(GeneralPostfix), null, self);
        // Both avatar getters get the same transpiler, and each is rewritten on its own, so a
        // getter lacking the texture constructor is reported separately.
        foreach (var avatar in new[] { "GetMediumFriendAvatar", "GetSmallFriendAvatar" })
            Plugin.TryPatch(h, "General.Avatars (patch)", typeof(SteamPlatformMultiplayer), avatar, null, null, null, nameof(AvatarTextureTranspiler), self);
        // The paint array builder gets a prefix and a postfix around it, and the per-array method
        // gets a transpiler; between them, paint textures stay out of the raised mip limit.
        Plugin.TryPatch(h, "General.Paint (patch)", typeof(PaintTextureManager), "CreateTextureArrays", null, nameof(PaintArraysPrefix), nameof(PaintArraysPostfix), null, self);
        Plugin.TryPatch(h, "General.Paint (array patch)", typeof(PaintTextureManager), "CreateTextureArray", null, null, null, nameof(PaintArrayTranspiler), self);
        Plugin.TryPatch(h, "RenderScale (patch)", typeof(DisplayQualitySettings), "OnResolutionScaleChanged", null, null, nameof(RenderScalePostfix), null, self);
        Plugin.TryPatch(h, "Clouds (patch)", typeof(VolumetricEnvironment), "ApplyQualitySettings", null, null, nameof(CloudsPostfix), null, self);
        Plugin.TryPatch(h, "PostFx (patch)", typeof(PostProcessingSettingsScript), "ApplyPostProcessingSettings", null, nameof(PostPrefix), nameof(PostPostfix), null, self);
        Plugin.TryPatch(h, "PostFx.Water (patch)", typeof(CrestWaterConfigurationScript), "ApplyQualitySettings", null, null, nameof(WaterPostfix), null, self);
        Plugin.TryPatch(h, "World.Predictor (patch)", typeof(PredictorSettings), "ApplySettings", null, null, nameof(PredictorPostfix), null, self);
    }

    /// <summary>
    /// Most steps re-run the game's own apply method, so the postfix caps fire on fresh values;
    /// each step goes through Plugin.Run under its own label.
    /// </summary>
    public static void ApplyAll()
    {
        Plugin.Run("Shadows", RefreshShadows);
        Plugin.Run("Shadows.Trees", RefreshTrees);
        Plugin.Run("General", RefreshGeneral);
        Plugin.Run("RenderScale", ApplyRenderScale);
        Plugin.Run("Clouds", RefreshClouds);
        Plugin.Run("PostFx", RefreshPost);
        Plugin.Run("PostFx.Water", RefreshWater);
        Plugin.Run("World.Predictor", RefreshPredictor);
        // Included so the steps without a hooked apply also catch up at once instead of waiting
        // for the next periodic call.
        Periodic();
    }

    /// <summary>
    /// These steps compare against remembered values before writing, so calling this repeatedly
    /// leaves settings alone while nothing has changed.
    /// </summary>
    public static void Periodic()
    {
        RetryShadows();
        Plugin.Run("World.Cars", ApplyMaxCars);
        Plugin.Run("General.Terrain", ApplyTerrain);
        Plugin.Run("World.Particles", ApplyParticles);
    }

    internal static FieldInfo Field(Type type, string name)
    {
        // For example, a field "_activeProfile" on a type gets the key made of the type's full
        // name, a dot and "_activeProfile".
        var key = type.FullName + "." + name;
        if (!FieldCache.TryGetValue(key, out var field))
        {
            field = AccessTools.Field(type, name);
            FieldCache[key] = field;
        }
        // A name that was never found throws MissingFieldException rather than returning null to
        // the caller.
        return field ?? throw new MissingFieldException(type.Name, name);
    }

    /// <summary>
    /// Looks the method up by name on the target's runtime type, which lets private game methods be
    /// called; a missing name throws MissingMethodException.
    /// </summary>
    internal static void Invoke(object target, string method, params object[] args)
        => (AccessTools.Method(target.GetType(), method) ?? throw new MissingMethodException(target.GetType().Name, method))
            .Invoke(target, args);

    // ------------------------------------------------------------------ shadows (Shadows) ---

    /// <summary>Set while a shadow refresh could not complete; <see cref="RetryShadows"/> applies it again
    /// once the flight scene exists.</summary>
    private static bool _shadowsPending;

    /// <summary>The GPUI tree profile we last capped, and its original culling flag — restored when the
    /// tree shadow knob is left at 0.</summary>
    private static GPUIProfile _treeProfile;
    private static bool _treeCullingOriginal;

    private static void RefreshShadows()
    {
        // Set first and cleared only at the very end, so an early return or an exception on the
        // way leaves it set and RetryShadows tries again.
        _shadowsPending = true;
        // Read before the checks below; the chain of checks then reports exactly which link of the
        // settings path is still missing.
        var shadow = G?.Settings?.Quality?.Shadow;
        if (G == null && Plugin.NotReady("Shadows", "Game.Instance")) return;
        if (G.Settings == null && Plugin.NotReady("Shadows", "Game.Instance.Settings")) return;
        if (G.Settings.Quality == null && Plugin.NotReady("Shadows", "Settings.Quality")) return;
        if (shadow == null && Plugin.NotReady("Shadows", "Settings.Quality.Shadow")) return;
        if (shadow.ShadowQuality == null && Plugin.NotReady("Shadows", "Shadow.ShadowQuality")) return;
        if (UniversalRenderPipeline.asset == null && Plugin.NotReady("Shadows", "UniversalRenderPipeline.asset")) return;
        // The game's own apply runs first and ShadowSettingsPostfix caps its result; the cascade
        // scripts are re-run afterwards so DynamicCascadesPostfix acts on the capped asset.
        Invoke(shadow, "ApplyShadowSettings");
        foreach (var cascades in Object.FindObjectsByType<DynamicShadowCascadesScript>(FindObjectsSortMode.None))
        {
            if (cascades != null) Plugin.Run("Shadows (cascades)", () => Invoke(cascades, "ApplyShadowQuality"));
        }
        // Static cascade scripts are re-applied too, each under its own label, like the dynamic
        // ones above.
        foreach (var cascades in Object.FindObjectsByType<StaticShadowCascadesScript>(FindObjectsSortMode.None))
        {
            if (cascades != null) Plugin.Run("Shadows (designer)", () => Invoke(cascades, "ApplySettings"));
        }
        _shadowsPending = false;
    }

    private static void RetryShadows()
    {
        // Retries only while a flight scene exists; outside one, the pending flag simply waits.
        if (_shadowsPending && FlightSceneScript.Instance != null) Plugin.Run("Shadows", RefreshShadows);
    }

    private static void ShadowSettingsPostfix(ShadowQualitySettings __instance)
        => Plugin.Run("Shadows", () => CapShadows(__instance));

    private static void CapShadows(ShadowQualitySettings shadow)
    {
        var k = K;
        // All three knobs at zero or below means the shadow cap is off and the game's values stay
        // exactly as applied.
        if (k.ShadowDistance <= 0f && k.ShadowCascades <= 0 && k.ShadowResolution <= 0) return;
        if (shadow?.ShadowQuality == null && Plugin.NotReady("Shadows", "ShadowQualitySettings.ShadowQuality"))
        {
            // Flagged so RetryShadows reapplies the shadows once the settings are in place.
            _shadowsPending = true;
            return;
        }
        var asset = UniversalRenderPipeline.asset;
        if (asset == null && Plugin.NotReady("Shadows", "UniversalRenderPipeline.asset"))
        {
            _shadowsPending = true;
            return;
        }
        // With shadows switched off in the game there is nothing to cap.
        if (shadow.ShadowQuality.Value == ShadowQualitySettings.ShadowQualityLevel.Off) return;
        // Each value is only lowered, never raised: a pipeline distance of 500 with a knob of 150
        // becomes 150, while a distance of 100 stays 100.
        if (k.ShadowDistance > 0f && asset.shadowDistance > k.ShadowDistance)
            asset.shadowDistance = k.ShadowDistance;
        if (k.ShadowCascades > 0 && asset.shadowCascadeCount > k.ShadowCascades)
            asset.shadowCascadeCount = k.ShadowCascades;
        // The main light shadow map resolution is a static setting rather than a property of the
        // asset, so it is capped separately.
        if (k.ShadowResolution > 0 && UniversalRenderPipelineSettings.MainLightShadowmapResolution > k.ShadowResolution)
            UniversalRenderPipelineSettings.MainLightShadowmapResolution = k.ShadowResolution;
    }

    /// <summary>
    /// Runs after each cascade script applies its quality; it acts only with a positive shadow
    /// distance knob and an enabled script.
    /// </summary>
    private static void DynamicCascadesPostfix(DynamicShadowCascadesScript __instance)
        => Plugin.Run("Shadows (cascades)", () =>
        {
            var k = K;
            var asset = UniversalRenderPipeline.asset;
            if (k.ShadowDistance <= 0f || __instance == null || !__instance.enabled) return;
            if (asset == null && Plugin.NotReady("Shadows (cascades)", "UniversalRenderPipeline.asset"))
            {
                _shadowsPending = true;
                return;
            }
            // The script's private dynamic-distance flag is read and written through the cached
            // reflection lookup.
            var dynamic = Field(typeof(DynamicShadowCascadesScript), "_useDynamicShadowDistance");
            if ((bool)dynamic.GetValue(__instance))
            {
                // Dynamic mode: switch it off and use our ceiling instead.
                dynamic.SetValue(__instance, false);
                // Clamped to 2000 in this branch: a knob of 3000 puts 2000 on the asset, while a
                // knob of 150 puts 150.
                asset.shadowDistance = Mathf.Min(2000f, k.ShadowDistance);
            }
            else if (asset.shadowDistance > k.ShadowDistance)
            {
                asset.shadowDistance = k.ShadowDistance;
            }
        });

    private static void RefreshTrees()
    {
        var script = Object.FindFirstObjectByType<GpuiTreeConfigurationScript>();
        // Nothing to do until the GPUI tree script exists and has an active profile, which
        // CapTrees needs.
        if (script == null || Field(typeof(GpuiTreeConfigurationScript), "_activeProfile").GetValue(script) == null) return;
        var treeDistance = Assets.Scripts.Game.Instance?.Settings?.Quality?.Environment?.TreeDistance;
        if (treeDistance == null && Plugin.NotReady("Shadows.Trees", "Settings.Quality.Environment.TreeDistance")) return;
        // Re-applying the game's own tree distance fires TreeDistancePostfix, which does the
        // actual capping.
        script.SetTreeDistance(treeDistance.Value);
    }

    private static void TreeDistancePostfix(GpuiTreeConfigurationScript __instance, float treeDistance)
        => Plugin.Run("Shadows.Trees", () => CapTrees(__instance, treeDistance));

    private static void CapTrees(GpuiTreeConfigurationScript trees, float treeDistance)
    {
        // Read on each call, since the script can switch to another profile.
        var profile = Field(typeof(GpuiTreeConfigurationScript), "_activeProfile").GetValue(trees) as GPUIProfile;
        if (profile == null) return;
        // A newly seen profile has its own culling flag recorded before anything is changed, so
        // that flag can be given back later.
        if (profile != _treeProfile)
        {
            _treeProfile = profile;
            _treeCullingOriginal = profile.isShadowDistanceCulling;
        }
        var shadow = K.TreeShadowDistance;
        if (shadow > 0f)
        {
            // Never beyond the pipeline's own shadow distance.
            var asset = UniversalRenderPipeline.asset;
            // A pipeline distance of 1 or less is ignored, leaving the knob alone as the limit.
            if (asset != null && asset.shadowDistance > 1f)
                shadow = Mathf.Min(shadow, asset.shadowDistance);
            profile.isShadowDistanceCulling = true;
            // Example: a knob of 300, a pipeline distance of 150 and a tree distance of 1000 cull
            // tree shadows at 150; a tree distance of 100 would give 100.
            profile.customShadowDistance = Mathf.Min(treeDistance, shadow);
        }
        else
        {
            // Knob left at 0 (or set back to it): hand trees back their original culling flag.
            profile.isShadowDistanceCulling = _treeCullingOriginal;
        }
        // Pushes the edited profile values into GPUI's parameter buffer.
        profile.SetParameterBufferData();
    }

    // ------------------------------------------------------------------ textures (General) ---

    private static int _originalMipLimit = -1;
    /// <summary>
    /// The mip limit that was live before PaintArraysPrefix swapped the game's own limit back in;
    /// -1 means no swap is outstanding.
    /// </summary>
    private static int _paintMipLimit = -1;

    private static void RefreshGeneral()
    {
        var general = G?.Settings?.Quality?.General;
        if (general == null && Plugin.NotReady("General", "Settings.Quality.General")) return;
        // Calling the game's apply triggers GeneralPostfix, so the texture caps land on top; GPUI
        // is then asked to refresh its parameter data.
        general.ApplyUnityQualitySettings();
        Plugin.Run("General.GPUI", GPUICoreAPI.UpdateParameterBufferData);
    }

    private static void GeneralPostfix() => Plugin.Run("General", ApplyGeneral);

    private static void ApplyGeneral()
    {
        var k = K;
        // -1 means not yet captured. The game's mip limit is read after each game apply, before
        // our change, and a TextureMipDrop of 0 returns to it.
        _originalMipLimit = QualitySettings.globalTextureMipmapLimit;
        // Never below the game's own limit: with the game at 0, a drop of 2 gives 2; with the game
        // at 1 and a drop of 0, it stays 1.
        var limit = Mathf.Max(k.TextureMipDrop, _originalMipLimit);
        if (QualitySettings.globalTextureMipmapLimit != limit)
            QualitySettings.globalTextureMipmapLimit = limit;
        // Lod bias is only lowered to the knob; a knob of 0 or below leaves it as the game set it.
        if (k.LodBias > 0f && QualitySettings.lodBias > k.LodBias)
            QualitySettings.lodBias = k.LodBias;
        if (k.NoAnisotropic)
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
    }

    /// <summary>Friend avatar textures are created with the global mip limit ignored.</summary>
    private static IEnumerable<CodeInstruction> AvatarTextureTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        // The instructions are edited in place and the same list is returned as the new method
        // body.
        var code = instructions.ToList();
        var ctor = AccessTools.Constructor(typeof(Texture2D),
            [typeof(int), typeof(int), typeof(TextureFormat), typeof(bool), typeof(bool)]);
        var helper = AccessTools.Method(typeof(Tweaks), nameof(NewAvatarTexture));
        var replaced = 0;
        foreach (var ins in code)
        {
            // Only the five-argument Texture2D constructor is matched. Swapping newobj for a call
            // to a static method with the same parameters keeps the evaluation stack unchanged:
            // the same five arguments are consumed and a Texture2D is left behind.
            if (ins.opcode == OpCodes.Newobj && Equals(ins.operand, ctor))
            {
                ins.opcode = OpCodes.Call;
                ins.operand = helper;
                replaced++;
            }
        }
        // Zero matches means the expected constructor call was not in the method body; this is
        // reported rather than passing silently.
        if (replaced == 0) Plugin.Fail("General.Avatars", "avatar texture creation not found in SteamPlatformMultiplayer");
        return code;
    }

    /// <summary>
    /// Built as the constructor would build it, except that the global mip limit does not apply, so
    /// avatars keep full resolution while other textures are dropped.
    /// </summary>
    private static Texture2D NewAvatarTexture(int width, int height, TextureFormat format, bool mipChain, bool linear)
        => new(width, height, format, mipChain, linear) { ignoreMipmapLimit = true };

    /// <summary>Paint texture arrays are built with the original mip limit in place; the lowered one is
    /// put back afterwards.</summary>
    private static void PaintArraysPrefix()
    {
        // The game's limit is put back for the build only when it was captured (not -1) and the
        // live limit differs from it, that is, while our drop is in effect.
        var live = QualitySettings.globalTextureMipmapLimit;
        if (_originalMipLimit >= 0 && live != _originalMipLimit)
        {
            _paintMipLimit = live;
            QualitySettings.globalTextureMipmapLimit = _originalMipLimit;
        }
    }

    private static void PaintArraysPostfix()
    {
        // The lowered limit returns and the marker is reset, so a later build without a swap
        // cannot restore a stale value.
        if (_paintMipLimit >= 0)
        {
            QualitySettings.globalTextureMipmapLimit = _paintMipLimit;
            _paintMipLimit = -1;
        }
    }

    private static IEnumerable<CodeInstruction> PaintArrayTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var ctor = AccessTools.Constructor(typeof(Texture2DArray),
            [typeof(int), typeof(int), typeof(int), typeof(TextureFormat), typeof(bool), typeof(bool), typeof(bool)]);
        var helper = AccessTools.Method(typeof(Tweaks), nameof(NewPaintArray));
        var replaced = 0;
        foreach (var ins in code)
        {
            // The same stack-preserving swap as in the avatar transpiler, here for the
            // seven-argument Texture2DArray constructor.
            if (ins.opcode == OpCodes.Newobj && Equals(ins.operand, ctor))
            {
                ins.opcode = OpCodes.Call;
                ins.operand = helper;
                replaced++;
            }
        }
        if (replaced == 0) Plugin.Fail("General.Paint", "paint texture array creation not found in PaintTextureManager");
        return code;
    }

    /// <summary>
    /// Paint arrays also ignore the global mip limit, on top of the prefix and postfix that put the
    /// game's limit back around the build.
    /// </summary>
    private static Texture2DArray NewPaintArray(int width, int height, int depth, TextureFormat format,
            bool mipChain, bool linear, bool createUninitialized)
        => new(width, height, depth, format, mipChain, linear, createUninitialized) { ignoreMipmapLimit = true };

    // ------------------------------------------------------------------ render scale (General) ---

    private static bool _scaleTouched;
    /// <summary>
    /// The upscaling filter first seen on the asset, captured once and used whenever FSR is not
    /// wanted.
    /// </summary>
    private static UpscalingFilterSelection? _originalFilter;

    /// <summary>
    /// Runs after the game reacts to a resolution scale change, so the cap follows the player's new
    /// choice.
    /// </summary>
    private static void RenderScalePostfix() => Plugin.Run("RenderScale", ApplyRenderScale);

    /// <summary>Render-resolution cap below the player's chosen scale; with FSR on, any scale under 1
    /// switches the upscaling filter to FSR.</summary>
    private static void ApplyRenderScale()
    {
        var asset = UniversalRenderPipeline.asset;
        if (asset == null && Plugin.NotReady("RenderScale", "UniversalRenderPipeline.asset")) return;
        var resolution = G?.Settings?.Quality?.Display?.ResolutionScale;
        if (resolution == null && Plugin.NotReady("RenderScale", "Settings.Quality.Display.ResolutionScale")) return;
        var k = K;
        var chosen = resolution.Value;
        // A cap of 0.999 or more counts as off. Example: a chosen 1.0 with a cap of 0.75 sets
        // 0.75; a chosen 0.6 with the same cap leaves the game's 0.6 alone.
        if (k.RenderScaleCap < 0.999f && chosen > k.RenderScaleCap)
        {
            asset.renderScale = k.RenderScaleCap;
            // Marks that the asset holds the cap rather than the player's value, so the else
            // branch knows to hand the value back.
            _scaleTouched = true;
        }
        else if (_scaleTouched)
        {
            // The player is below the cap again (or the cap was lifted): give back the exact value they picked.
            asset.renderScale = chosen;
            _scaleTouched = false;
        }
        // The ??= keeps the first filter ever seen, so a filter set to FSR here is never taken for
        // the player's own choice.
        _originalFilter ??= asset.upscalingFilter;
        // Example: Fsr on with a render scale of 0.75 gives FSR; a scale of 1.0, or Fsr off, gives
        // back the remembered filter.
        var wanted = k.Fsr && asset.renderScale < 0.999f
            ? UpscalingFilterSelection.FSR
            : _originalFilter.Value;
        if (asset.upscalingFilter != wanted) asset.upscalingFilter = wanted;
    }

    /// <summary>Current render scale, for the overlay. Safe if the asset is gone.</summary>
    public static float CurrentRenderScale()
    {
        // A missing asset, or any exception while reading it, reports a scale of 1.
        try { return UniversalRenderPipeline.asset != null ? UniversalRenderPipeline.asset.renderScale : 1f; }
        catch { return 1f; }
    }

    // ------------------------------------------------------------------ clouds (Clouds) ---

    private static VolumetricEnvironment _environment;
    /// <summary>
    /// The clone installed as the default quality and the preset it was made from; both are null
    /// while no clone exists.
    /// </summary>
    private static EnviroQuality _cloudClone;
    private static EnviroQuality _cloudCloneSource;
    /// <summary>
    /// The manager whose cloud-shadow flag was last recorded, and the value recorded for it.
    /// </summary>
    private static EnviroManager _cloudShadowManager;
    private static bool _cloudShadowsOriginal = true;

    private static void RefreshClouds()
    {
        // Needs a VolumetricEnvironment seen by CloudsPostfix first; re-running the game's apply
        // then fires CloudsPostfix again.
        if (_environment != null) Invoke(_environment, "ApplyQualitySettings");
    }

    private static void CloudsPostfix(VolumetricEnvironment __instance)
    {
        // Remembered so RefreshClouds can re-run the game's apply later.
        _environment = __instance;
        Plugin.Run("Clouds", ApplyClouds);
    }

    /// <summary>With the knob on Auto the game's own preset object goes back; otherwise a hidden clone of
    /// the preset carries the reduced settings and replaces the previous clone.</summary>
    private static void ApplyClouds()
    {
        var enviro = Field(typeof(VolumetricEnvironment), "_enviroManager").GetValue(_environment) as EnviroManager;
        if (enviro == null || enviro.Quality == null) return;
        var k = K;
        var qualities = enviro.Quality.Settings;
        if (qualities == null && Plugin.NotReady("Clouds", "EnviroManager.Quality.Settings")) return;

        var applied = qualities.defaultQuality;
        // If the installed default is our own clone, the preset it came from is the real source;
        // otherwise whatever the game installed is. Repeated applies therefore never clone a
        // clone.
        var original = applied != null && applied == _cloudClone ? _cloudCloneSource : applied;
        if (original == null) return;

        // Cloud shadows go off at Reduced and at every level the enum orders after it, and return
        // to their recorded value below that.
        ApplyCloudShadows(enviro, k.Clouds >= CloudDetail.Reduced);

        // Only Auto with cheap fog off needs no clone; cheap fog alone still needs one, because
        // the fog change is made on the clone.
        if (k.Clouds == CloudDetail.Auto && !k.CheapFog)
        {
            // Vanilla: the game's own preset object back, no clone.
            if (applied != original) qualities.defaultQuality = original;
            DestroyCloudClone();
        }
        else
        {
            var quality = original;
            if (k.Clouds == CloudDetail.Flat)
                quality = qualities.Qualities?.FirstOrDefault(q => q != null && q.name == "Low") ?? original;
            // Only the clone is edited, so the game's preset object stays intact and can be
            // reinstalled as it was.
            var clone = Object.Instantiate(quality);
            // Named after the game's preset, and flagged DontSave so it is not saved with the
            // scene.
            clone.name = original.name;
            clone.hideFlags = HideFlags.DontSave;
            var clouds = clone.volumetricCloudsOverride;
            if (clouds != null)
            {
                switch (k.Clouds)
                {
                    case CloudDetail.Reduced:
                        // Min only makes these cheaper: 128 steps on the first layer become 64,
                        // while 48 stays 48.
                        clouds.stepsLayer1 = Mathf.Min(clouds.stepsLayer1, 64);
                        clouds.stepsLayer2 = Mathf.Min(clouds.stepsLayer2, 32);
                        clouds.lodDistance = Mathf.Min(clouds.lodDistance, 0.15f);
                        break;
                    case CloudDetail.Minimal:
                        // Downsampling is raised to at least 8 with Max: 4 becomes 8, and 16 stays
                        // 16.
                        clouds.downsampling = Mathf.Max(clouds.downsampling, 8);
                        clouds.stepsLayer1 = Mathf.Min(clouds.stepsLayer1, 32);
                        clouds.stepsLayer2 = Mathf.Min(clouds.stepsLayer2, 16);
                        clouds.lodDistance = Mathf.Min(clouds.lodDistance, 0.1f);
                        clouds.dualLayer = false;
                        break;
                    case CloudDetail.Flat:
                        // Flat 2D clouds instead of volumetric ones.
                        clouds.volumetricClouds = false;
                        clouds.dualLayer = false;
                        if (clone.flatCloudsOverride != null) clone.flatCloudsOverride.flatClouds = true;
                        break;
                }
            }
            if (k.Clouds >= CloudDetail.Reduced && clone.auroraOverride != null)
                clone.auroraOverride.aurora = false;
            if (k.CheapFog && clone.fogOverride != null)
                clone.fogOverride.volumetrics = false;
            // The new clone is installed before the previous one is destroyed, so the default
            // quality never points at a destroyed object.
            qualities.defaultQuality = clone;
            DestroyCloudClone();
            _cloudClone = clone;
            _cloudCloneSource = original;
        }
    }

    private static void DestroyCloudClone()
    {
        // Unity defers Object.Destroy to the end of the frame, but the fields are cleared at once.
        if (_cloudClone != null) Object.Destroy(_cloudClone);
        _cloudClone = null;
        _cloudCloneSource = null;
    }

    /// <summary>The cloud-shadow flag's original value is remembered per manager and restored when the
    /// clouds are no longer reduced.</summary>
    private static void ApplyCloudShadows(EnviroManager manager, bool off)
    {
        // Without global volumetric cloud settings there is no shadow flag to change.
        var settings = manager.VolumetricClouds?.settingsGlobal;
        if (settings == null) return;
        // A new manager has its current flag recorded first, so that value can be given back
        // later.
        if (manager != _cloudShadowManager)
        {
            _cloudShadowManager = manager;
            _cloudShadowsOriginal = settings.cloudShadows;
        }
        // Off always wins; otherwise the recorded value returns, so shadows that were already off
        // by default stay off.
        var wanted = !off && _cloudShadowsOriginal;
        if (settings.cloudShadows != wanted) settings.cloudShadows = wanted;
    }

    // ------------------------------------------------------------------ post FX (PostFx) ---

    private static PostProcessingSettingsScript _post;

    /// <summary>
    /// For each volume component, the undo actions recorded by Set, in the order they were made;
    /// Restore replays them backwards.
    /// </summary>
    private static readonly Dictionary<UnityEngine.Rendering.VolumeComponent, List<Action>> PostRestore = new();

    /// <summary>
    /// Looked up once; when the game method is not found this is null and RefreshPost applies the
    /// caps directly.
    /// </summary>
    private static readonly MethodInfo PostApplyMethod =
        AccessTools.Method(typeof(PostProcessingSettingsScript), "ApplyPostProcessingSettings");

    /// <summary>The AO settings of the last seen post-processing script, for the overlay.</summary>
    public static HBAO ProfileHbao => _post != null ? _post.AmbientOcclusion : null;

    private static void RefreshPost()
    {
        // _post ends up as the last script found, which ProfileHbao reports.
        foreach (var post in Object.FindObjectsByType<PostProcessingSettingsScript>(FindObjectsSortMode.None))
        {
            if (post != null)
            {
                _post = post;
                Plugin.Run("PostFx", () => RefreshPost(post));
            }
        }
        // Afterwards the main camera's volume stack is refreshed so the changed parameters are
        // picked up.
        RefreshVolumeStack();
    }

    private static void RefreshPost(PostProcessingSettingsScript post)
    {
        if (PostApplyMethod != null)
        {
            // Invoking the game method through reflection still runs its Harmony prefix and
            // postfix, so the caps are undone and applied again around it; if the call throws, the
            // caps are applied directly instead.
            try { PostApplyMethod.Invoke(post, null); }
            catch (Exception ex) { Plugin.Fail("PostFx (game apply)", ex); ApplyPost(post); }
        }
        else
        {
            ApplyPost(post);
        }
    }

    /// <summary>Refreshes the main camera's volume stack unless the camera already updates it every frame.</summary>
    private static void RefreshVolumeStack()
    {
        // Prefers the game's camera manager and falls back to Camera.main.
        var cam = CameraManagerScript.Instance != null ? CameraManagerScript.Instance.MainCamera : Camera.main;
        var data = cam != null ? cam.GetUniversalAdditionalCameraData() : null;
        // A camera that already updates its volume stack each frame needs no push.
        if (data != null && !data.requiresVolumeFrameworkUpdate) cam.UpdateVolumeStack(data);
    }

    private static void PostPrefix(PostProcessingSettingsScript __instance)
    {
        try
        {
            // Undoing our overrides before the game's apply lets the game work from its own
            // values; the postfix then records fresh previous values.
            if (__instance == null) return;
            var beautify = __instance.Beautify;
            var hbao = __instance.AmbientOcclusion;
            if (beautify != null) Restore(beautify);
            if (hbao != null) Restore(hbao);
        }
        catch (Exception ex) { Plugin.Fail("PostFx (undo)", ex); }
    }

    /// <summary>
    /// Guards the defaults log so it is written only once.
    /// </summary>
    private static bool _postLogged;

    private static void PostPostfix(PostProcessingSettingsScript __instance)
    {
        // Remembered for ProfileHbao.
        _post = __instance;
        Plugin.Run("PostFx", () => ApplyPost(__instance));
    }

    private static void ApplyPost(PostProcessingSettingsScript post)
    {
        if (post == null) return;
        var k = K;
        var beautify = post.Beautify;
        var hbao = post.AmbientOcclusion;
        if (!_postLogged && beautify != null && hbao != null)
        {
            // What this machine defaults to, once.
            _postLogged = true;
            Plugin.Log.LogInfo(
                $"Post defaults: Beautify turbo={beautify.turboMode.value} quickBloom={beautify.bloomQuickerBlur.value} " +
                $"sunFlares={beautify.sunFlaresIntensity.value} lensDirt={beautify.lensDirtIntensity.value} " +
                $"dof={beautify.depthOfField.value} downsampling={beautify.downsampling.value}; " +
                $"HBAO quality={hbao.quality.value} resolution={hbao.resolution.value} normals={hbao.perPixelNormals.value} " +
                $"blur={hbao.blurType.value} temporal={hbao.temporalFilterEnabled.value}");
        }
        if (beautify != null)
        {
            // Restored before each round of Set calls, so an override never records another
            // override as its restore point; otherwise a second apply would make our cheap value
            // the one to go back to.
            Restore(beautify);
            // Off disables Beautify entirely; Cheap keeps it but turns on its faster modes and
            // zeroes the costly extras. Any other level leaves the restored values.
            if (k.PostFx == PostFxDetail.Off)
                Set(beautify, beautify.disabled, true);
            else if (k.PostFx == PostFxDetail.Cheap)
            {
                Set(beautify, beautify.turboMode, true);
                Set(beautify, beautify.bloomQuickerBlur, true);
                Set(beautify, beautify.sunFlaresIntensity, 0f);
                Set(beautify, beautify.lensDirtIntensity, 0f);
                Set(beautify, beautify.anamorphicFlaresIntensity, 0f);
                Set(beautify, beautify.chromaticAberrationIntensity, 0f);
                Set(beautify, beautify.depthOfField, false);
            }
        }
        if (hbao != null)
        {
            Restore(hbao);
            if (k.CheapAo)
            {
                // Resolution and normals are forced; quality and blur are only lowered, by enum
                // order, so a level already at or below the target stays.
                Set(hbao, hbao.resolution, HBAO.Resolution.Half);
                if (hbao.quality.value > HBAO.Quality.Low) Set(hbao, hbao.quality, HBAO.Quality.Low);
                Set(hbao, hbao.perPixelNormals, HBAO.PerPixelNormals.Reconstruct2Samples);
                if (hbao.blurType.value > HBAO.BlurType.Narrow) Set(hbao, hbao.blurType, HBAO.BlurType.Narrow);
            }
        }
    }

    /// <summary>Each override remembers the parameter's previous value and override state, so
    /// <see cref="Restore"/> can undo it.</summary>
    private static void Set<T>(UnityEngine.Rendering.VolumeComponent owner, UnityEngine.Rendering.VolumeParameter<T> parameter, T value)
    {
        // The undo list for this component is created on first use.
        if (!PostRestore.TryGetValue(owner, out var list)) PostRestore[owner] = list = [];
        // The previous value and override state are captured into the closure before Override
        // changes them.
        var state = parameter.overrideState;
        var old = parameter.value;
        list.Add(() => { parameter.value = old; parameter.overrideState = state; });
        // Override sets the value and marks the parameter as overridden, so the volume system uses
        // it.
        parameter.Override(value);
    }

    private static void Restore(UnityEngine.Rendering.VolumeComponent owner)
    {
        if (PostRestore.TryGetValue(owner, out var list))
        {
            // Reverse order, so when one parameter was set twice the earliest captured state is
            // the one left in place.
            for (var i = list.Count - 1; i >= 0; i--) list[i]();
            PostRestore.Remove(owner);
        }
        // Destroyed components compare equal to null under Unity's equality, so their entries are
        // dropped; the keys are copied first because the dictionary changes during the loop.
        foreach (var destroyed in PostRestore.Keys.Where(c => c == null).ToList())
            PostRestore.Remove(destroyed);
    }

    // ------------------------------------------------------------------ water (PostFx) ---

    private static WaterRenderer _water;
    /// <summary>
    /// Defaults recorded from _water on first sight. Every reduction is computed from these, so
    /// repeated applies never compound.
    /// </summary>
    private static int _waterResolution;
    private static int _waterDynamicHz;
    private static int _waterFoamHz;
    private static bool _waterShadows;

    private static void RefreshWater()
    {
        var crest = Object.FindFirstObjectByType<CrestWaterConfigurationScript>();
        // With the game's water script and its quality setting present, the game's apply runs and
        // WaterPostfix applies the caps after it; otherwise the caps are applied directly.
        if (crest != null && Field(typeof(CrestWaterConfigurationScript), "_waterQualitySetting").GetValue(crest) != null)
            Invoke(crest, "ApplyQualitySettings");
        else
            ApplyWater();
    }

    private static void WaterPostfix() => Plugin.Run("PostFx.Water", ApplyWater);

    /// <summary>Scales water resolution, LOD levels, shadows and simulation frequencies from the defaults
    /// seen on the current water renderer.</summary>
    private static void ApplyWater()
    {
        var water = Object.FindFirstObjectByType<WaterRenderer>();
        if (water == null) return;
        // All three LOD parts are used below; until they exist the step is reported and skipped.
        if (water.ShadowLod == null || water.DynamicWavesLod == null || water.FoamLod == null)
        {
            Plugin.NotReady("PostFx.Water", "WaterRenderer.ShadowLod/DynamicWavesLod/FoamLod");
            return;
        }
        // Compared by reference, so a new renderer, for example after a scene change, has its own
        // defaults recorded.
        if (water != _water)
        {
            // First sight of this renderer: remember its defaults.
            var resolution = water.LodResolution;
            // The private _Enabled field is read when it exists; otherwise the Enabled property is
            // used.
            var shadowEnabled = HarmonyLib.AccessTools.Field(typeof(Lod), "_Enabled") is { } lodEnabled
                ? (bool)lodEnabled.GetValue(water.ShadowLod) : water.ShadowLod.Enabled;
            var dynamicHz = water.DynamicWavesLod.SimulationFrequency;
            var foamHz = water.FoamLod.SimulationFrequency;
            _waterResolution = resolution;
            _waterShadows = shadowEnabled;
            _waterDynamicHz = dynamicHz;
            _waterFoamHz = foamHz;
            _water = water;
            Plugin.Log.LogInfo($"Water defaults: resolution {_waterResolution}, LOD levels {water.LodLevels}, shadows {_waterShadows}, " +
                $"dynamic waves {_waterDynamicHz} Hz, foam {_waterFoamHz} Hz");
        }
        var q = K.Water;
        // Example: a resolution of 384 becomes 256 from Reduced on, while 128 stays at 128.
        var wantedResolution = q >= WaterDetail.Reduced ? Mathf.Min(_waterResolution, 256) : _waterResolution;
        if (water.LodResolution != wantedResolution) water.LodResolution = wantedResolution;
        // LOD levels are only lowered, to 6, from Minimal on.
        if (q >= WaterDetail.Minimal && water.LodLevels > 6) water.LodLevels = 6;
        // Water shadows stay on only below Light, and only if they were on by default.
        var shadows = q < WaterDetail.Light && _waterShadows;
        if (water.ShadowLod.Enabled != shadows) water.ShadowLod.Enabled = shadows;
        // Example with defaults of 60 Hz dynamic waves and 30 Hz foam: divisor 2 gives 30 and 15
        // Hz, divisor 3 gives 20 and 10. Integer division and the floors of 15 and 10 apply, so 30
        // Hz waves at divisor 3 give 15, not 10.
        var divisor = q >= WaterDetail.Minimal ? 3 : q >= WaterDetail.Light ? 2 : 1;
        var dynamicWanted = divisor == 1 ? _waterDynamicHz : Mathf.Max(15, _waterDynamicHz / divisor);
        var foamWanted = divisor == 1 ? _waterFoamHz : Mathf.Max(10, _waterFoamHz / divisor);
        if (water.DynamicWavesLod.SimulationFrequency != dynamicWanted) water.DynamicWavesLod.SimulationFrequency = dynamicWanted;
        if (water.FoamLod.SimulationFrequency != foamWanted) water.FoamLod.SimulationFrequency = foamWanted;
    }

    // ------------------------------------------------------------------ predictor (World) ---

    private static bool? _predictorApplied;

    /// <summary>Predictor lite: a time step of at least 20 physics steps and at most 40 s of simulated
    /// time, applied after the game's own <c>ApplySettings</c>.</summary>
    private static void RefreshPredictor()
    {
        var want = K.PredictorLite;
        // _predictorApplied is null until the first apply, so the first call always goes through;
        // after that the game's apply re-runs only when the knob changes.
        if (_predictorApplied == want) return;
        var physics = Assets.Scripts.Game.Instance?.Settings?.Quality?.Physics;
        if (physics?.PredictorQuality == null && Plugin.NotReady("World.Predictor", "Settings.Quality.Physics.PredictorQuality")) return;
        // Re-running the game's apply triggers PredictorPostfix, which tightens the values when
        // the knob is on and otherwise leaves them as the game set them.
        PredictorSettings.ApplySettings(physics, true);
        _predictorApplied = want;
    }

    /// <summary>
    /// Harmony binds the settings parameter by its name to the patched method's argument.
    /// </summary>
    private static void PredictorPostfix(PhysicsQualitySettings settings)
    {
        try
        {
            if (!K.PredictorLite || settings?.PredictorQuality == null
                || settings.PredictorQuality.Value == PhysicsQualitySettings.PredictorQualityLevel.Disabled) return;
            // Example: a fixed step of 0.02 s gives a floor of 0.4 s; steps under 0.005 s count as
            // 0.005, so the floor is never below 0.1 s.
            var floor = Mathf.Max(settings.FixedDeltaTime, 0.005f) * 20f;
            // The time step is only raised to the floor and the simulated time only lowered to 40
            // s, both through reflection on the static properties.
            if (PredictorSettings.DeltaTime < floor)
                AccessTools.Property(typeof(PredictorSettings), "DeltaTime").SetValue(null, floor);
            if (PredictorSettings.MaxSimTime > 40f)
                AccessTools.Property(typeof(PredictorSettings), "MaxSimTime").SetValue(null, 40f);
            Plugin.Ok("World.Predictor");
        }
        catch (Exception ex) { Plugin.Fail("World.Predictor", ex); }
    }

    // ------------------------------------------------------------------ cars (World) ---

    private static int _carsWanted;
    /// <summary>
    /// _carsWanted is the game's own limit; _carsSet is the value last written here, or -1 while
    /// nothing written is tracked.
    /// </summary>
    private static int _carsSet = -1;

    /// <summary>Road traffic cap. It only applies on a host playing alone; while other players are
    /// connected the game's value goes back and the cap is reported as paused.</summary>
    internal static bool CarsCapPaused { get; private set; }

    private static void ApplyMaxCars()
    {
        // Outside flight nothing is touched and the cap is not reported as paused.
        if (FlightSceneScript.Instance == null) { CarsCapPaused = false; return; }
        if (!Session.IsHost)
        {
            // Clients leave the value alone and forget any value set earlier.
            _carsSet = -1;
            CarsCapPaused = false;
            return;
        }
        if (Session.OthersPresent)
        {
            // Hand the game's value back, but only if it is still the one we set.
            if (_carsSet >= 0 && CarSpawnerScript.MaxCars == _carsSet && _carsWanted != _carsSet)
            {
                CarSpawnerScript.MaxCars = _carsWanted;
                Plugin.Log.LogInfo($"Other players are connected: road traffic cap off (Max Cars back to {_carsWanted}).");
            }
            _carsSet = -1;
            // Reported as paused only when the knob would actually cap, that is, below 50.
            CarsCapPaused = K.MaxCars < 50;
            return;
        }
        CarsCapPaused = false;
        var live = CarSpawnerScript.MaxCars;
        // A live value that differs from ours means the game changed it, so it becomes the new
        // wanted value.
        if (_carsSet < 0 || live != _carsSet) _carsWanted = live;
        var want = K.MaxCars;
        // A knob of 50 or more means no cap. Example: a game value of 40 with a knob of 10 writes
        // 10; raising the knob to 60 writes 40 back.
        var applied = want < 50 ? Mathf.Min(_carsWanted, want) : _carsWanted;
        if (live != applied) CarSpawnerScript.MaxCars = applied;
        _carsSet = applied;
    }

    // ------------------------------------------------------------------ terrain (World) ---

    private static readonly Dictionary<Terrain, (float Original, float Applied)> TerrainChanged = new();

    /// <summary>Raises the terrain heightmap pixel error to the knob; <see cref="TerrainChanged"/> remembers
    /// what we changed from what, so both a re-stamp by the game and the knob being switched off restore
    /// the exact original.</summary>
    private static void ApplyTerrain()
    {
        var cap = K.TerrainPixelError;
        if (cap > 0f)
        {
            // Only ever raise the error, never lower it.
            foreach (var terrain in Terrain.activeTerrains)
            {
                // The 0.01 tolerance keeps values that match up to float rounding from being
                // rewritten.
                if (terrain != null && terrain.heightmapPixelError < cap - 0.01f)
                {
                    // An existing entry keeps its first recorded original, so raising again never
                    // records our own value as the original.
                    var original = TerrainChanged.TryGetValue(terrain, out var saved)
                        ? saved.Original : terrain.heightmapPixelError;
                    terrain.heightmapPixelError = cap;
                    TerrainChanged[terrain] = (original, cap);
                }
            }
        }
        if (TerrainChanged.Count == 0) return;
        foreach (var entry in TerrainChanged.ToList())
        {
            var terrain = entry.Key;
            // A destroyed terrain, or one whose error no longer matches what was set here because
            // the game set it again, is dropped untouched; the first loop may take it up again
            // with the new value as its original.
            if (terrain == null || Mathf.Abs(terrain.heightmapPixelError - entry.Value.Applied) > 0.01f)
            {
                TerrainChanged.Remove(terrain);
                continue;
            }
            var wanted = Mathf.Max(entry.Value.Original, cap); // knob off → cap == 0 → exactly the original
            // Example: an original of 5 raised to 10, with the knob now at 8, is set to 8 and
            // kept; a knob of 3 or 0 sets it back to 5 and drops the entry.
            if (Mathf.Abs(wanted - entry.Value.Applied) > 0.01f)
            {
                terrain.heightmapPixelError = wanted;
                if (wanted <= entry.Value.Original + 0.01f) TerrainChanged.Remove(terrain);
                else TerrainChanged[terrain] = (entry.Value.Original, wanted);
            }
        }
    }

    // ------------------------------------------------------------------ weather particles ---

    private static ParticleHandler _rain;
    /// <summary>
    /// The base amount read from the handler when it is first found, and the scale last applied to
    /// it; a scale of 1 means the base amount is in place.
    /// </summary>
    private static int _rainBase;
    private static float _rainScale = 1f;

    /// <summary>Scales the weather particle amount from the base amount seen first, never below 1000.</summary>
    private static void ApplyParticles()
    {
        // Unity's null check also catches a destroyed handler, so a new one is looked up once the
        // old one is gone, but only inside a flight scene.
        if (_rain == null)
        {
            if (FlightSceneScript.Instance == null) return;
            var rain = Object.FindFirstObjectByType<ParticleHandler>();
            if (rain == null) return;
            _rainBase = (int)Field(typeof(ParticleHandler), "_baseAmount").GetValue(rain);
            _rainScale = 1f;
            _rain = rain;
        }
        var want = K.WeatherParticles;
        // Skipped when the scale is unchanged, or while the handler's _envQuality field is still
        // null.
        if (Mathf.Abs(want - _rainScale) < 0.001f
            || Field(typeof(ParticleHandler), "_envQuality").GetValue(_rain) == null) return;
        // Always computed from the recorded base: 5000 at a scale of 0.5 gives 2500, and at 0.1
        // gives 1000 after the floor.
        Field(typeof(ParticleHandler), "_baseAmount").SetValue(_rain, Mathf.Max(1000, Mathf.RoundToInt(_rainBase * want)));
        // The handler's own change callback is invoked with two null arguments so it runs with the
        // new base amount.
        Invoke(_rain, "OnWeatherParticleQualityLevelChanged", null, null);
        _rainScale = want;
    }
}
