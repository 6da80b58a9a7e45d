/*
 * Holds what the street lamps are drawn with and drives it per frame. The two batches are made in
 * the constructor, but the three materials and their RenderParams only in EnsureMaterials, which
 * must have returned true before DrawChunk or UpdateLensColours are used. DrawChunk submits
 * submeshes 0, 1 and 2 of a lamp mesh with the pole and the two cover materials, and
 * UpdateLensColours tints the covers from night and brightness values. Point lights are made
 * lazily per slot under one root object, and Hide and Dispose reach the batches, lights and
 * materials.
 */
using System;
using Enviro;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace NightTraffic
{
    /// <summary>
    /// Everything the street light lamps are drawn with: the pole and lamp-cover materials
    /// with their RenderParams, the glow cards, the source pools under the lamps, and a
    /// pool of real Lights for the lamps close to the player.
    /// </summary>
    internal sealed class LampResources : IDisposable
    {
        public readonly GlowBatch Glows;
        public readonly MeshBatch Pools;

        readonly string _name;
        Material _pole, _lensSodium, _lensLed;
        /// <summary>
        /// Latches a failed creation, so every later EnsureMaterials call returns false at once
        /// instead of trying again.
        /// </summary>
        bool _materialsFailed;
        RenderParams _poleParams, _sodiumParams, _ledParams;
        GameObject _lightRoot;
        /// <summary>
        /// -1 marks the cover colours as not yet applied: for a night value of 0 or more the gap is
        /// well over .005, so the next UpdateLensColours call writes colours.
        /// </summary>
        float _lensNight = -1f, _lensBrightness = -1f;
        /// <summary>
        /// One entry per slot, filled on first use by SetRealLight; slots from RealLightCount up
        /// are ignored.
        /// </summary>
        readonly Light[] _lights = new Light[RealLightCount];
        const int RealLightCount = 8;

        public LampResources(string name = "NightTraffic Street Lights")
        {
            _name = name;
            Glows = new GlowBatch(name, 8, LightTextures.Glow);
            Pools = new MeshBatch(name + " Pools", Shapes.PoolQuad, true, 3005, Shapes.PoolTexture);
        }

        /// <summary>
        /// The lamp materials are created on first use rather than up front. Returns false
        /// when no usable shader exists, so the lamps keep their light but lose their poles.
        /// </summary>
        public bool EnsureMaterials()
        {
            if (_pole != null && _lensSodium != null && _lensLed != null) return true;
            if (_materialsFailed) return false;
            try
            {
                _pole = SurfaceMaterials.Lit("NightTraffic Pole", new Color(0.42f, 0.43f, 0.45f), 0.35f, 0.3f);
                _lensSodium = SurfaceMaterials.Unlit("NightTraffic Lens Sodium", Color.gray);
                _lensLed = SurfaceMaterials.Unlit("NightTraffic Lens LED", Color.gray);

                // All three are checked together, so one missing shader drops the poles and both
                // covers alike.
                if (_pole == null || _lensSodium == null || _lensLed == null)
                {
                    /* No usable shader: only the lamps' lights make it into the scene. */
                    _materialsFailed = true;
                    Plugin.LogOnce("polematerial", "No usable shader for the street light poles; only their lights are drawn.");
                    return false;
                }
                Plugin.Log.LogInfo($"Pole shader: {_pole.shader.name}, lens shader: {_lensSodium.shader.name}");

                _poleParams = Params(_pole);
                _sodiumParams = Params(_lensSodium);
                _ledParams = Params(_lensLed);
                // Fresh materials carry no night tint yet, so the cached values are cleared to
                // make the next UpdateLensColours colour them even if night and brightness have
                // not changed.
                _lensNight = -1f;
                return true;
            }
            catch (Exception ex)
            {
                _materialsFailed = true;
                Plugin.LogOnce("polematerial", $"Street light pole materials failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Shared settings of the three draws; camera and bounds are filled in per call by
        /// DrawChunk, and only the pole's shadow mode is ever changed from Off.
        /// </summary>
        static RenderParams Params(Material m) => new RenderParams(m)
        {
            layer = 0,
            receiveShadows = true,
            shadowCastingMode = ShadowCastingMode.Off,
            lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off,
            reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes,
            motionVectorMode = MotionVectorGenerationMode.Camera
        };

        /// <summary>Draws one lamp chunk: metal always, lamp covers per sodium/LED.</summary>
        public void DrawChunk(Mesh mesh, bool sodium, bool led, Vector3 worldCentre, Camera camera, bool shadows)
        {
            // Mesh bounds are local; moving their centre by worldCentre puts them where the
            // translation matrix draws the mesh, e.g. a local centre of (0,4,0) at (100,0,50)
            // becomes (100,4,50).
            var b = mesh.bounds; b.center += worldCentre;
            DrawChunk(mesh, sodium, led, Matrix4x4.Translate(worldCentre), b, camera, shadows);
        }

        public void DrawChunk(Mesh mesh, bool sodium, bool led, Matrix4x4 matrix, Bounds bounds, Camera camera, bool shadows)
        {
            // The RenderParams are fields changed in place, so camera, bounds and shadow mode
            // carry over to later calls until overwritten.
            _poleParams.camera = camera; _poleParams.worldBounds = bounds; _poleParams.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            Graphics.RenderMesh(in _poleParams, mesh, 0, matrix);
            if (sodium) { _sodiumParams.camera = camera; _sodiumParams.worldBounds = bounds; Graphics.RenderMesh(in _sodiumParams, mesh, 1, matrix); }
            if (led) { _ledParams.camera = camera; _ledParams.worldBounds = bounds; Graphics.RenderMesh(in _ledParams, mesh, 2, matrix); }
        }

        /// <summary>The lamp covers carry no lighting of their own, so their colour is how the
        /// night fades them in; at full night they glow like lit lamp windows.</summary>
        public void UpdateLensColours(float night, float brightness)
        {
            if (Mathf.Abs(night - _lensNight) < .005f && Mathf.Abs(brightness - _lensBrightness) < .005f) return;
            _lensNight = night; _lensBrightness = brightness;
            // Example: brightness .5 gives glow 2.75, so at night 1 the sodium cover is (2.75,
            // 1.6, .55), above 1 so it reads as lit, and at night 0 both covers are the plain
            // grey.
            Color plain = new Color(.62f, .63f, .6f); float glow = 1.5f + 2.5f * brightness;
            SurfaceMaterials.SetColor(_lensSodium, Color.Lerp(plain, new Color(1f, .58f, .2f) * glow, night));
            SurfaceMaterials.SetColor(_lensLed, Color.Lerp(plain, new Color(.8f, .88f, 1f) * glow, night));
        }

        // ---------------------------------------------------------- real lights

        public void SetRealLight(int slot, Vector3 position, Color colour, float strength, float range)
        {
            if (slot >= _lights.Length) return;
            var l = _lights[slot];
            if (l == null)
            {
                // The root is made once, with the first light, and kept across scene loads; a
                // non-default name gives the root a matching name.
                if (_lightRoot == null) { _lightRoot = new GameObject(_name == "NightTraffic Street Lights" ? "NightTraffic Real Lights" : _name + " Real Lights"); UnityEngine.Object.DontDestroyOnLoad(_lightRoot); }
                var go = new GameObject("Street Light " + slot);
                go.transform.SetParent(_lightRoot.transform, false);
                l = go.AddComponent<Light>();
                l.type = LightType.Point; l.shadows = LightShadows.None; l.renderMode = LightRenderMode.Auto;
                _lights[slot] = l;
            }
            l.transform.position = position;
            l.color = colour;
            // Example: range 20 gives 26; any range below about 9.2 gets the floor of 12.
            l.range = Mathf.Max(12f, range * 1.3f);
            l.intensity = 35f * strength;
            if (!l.enabled) l.enabled = true;
        }

        /// <summary>
        /// Switches off slots from the given index up, so after filling slots 0 to k-1 with
        /// SetRealLight, HideRealLights(k) turns off the slots not used this time.
        /// </summary>
        public void HideRealLights(int from)
        {
            for (int i = from; i < _lights.Length; i++)
                if (_lights[i] != null && _lights[i].enabled) _lights[i].enabled = false;
        }

        public void Hide() { Glows.Hide(); Pools.Hide(); HideRealLights(0); }

        public void Dispose()
        {
            Glows.Dispose();
            Pools.Dispose();
            if (_pole != null) UnityEngine.Object.Destroy(_pole);
            if (_lensSodium != null) UnityEngine.Object.Destroy(_lensSodium);
            if (_lensLed != null) UnityEngine.Object.Destroy(_lensLed);
            if (_lightRoot != null) UnityEngine.Object.Destroy(_lightRoot);
            // With the references cleared and _materialsFailed untouched, a later EnsureMaterials
            // call builds the materials again.
            _pole = _lensSodium = _lensLed = null;
            _lightRoot = null;
        }
    }
}
