// Copy exactly what SP2 gave the island terrain when we learned to talk to
// it, and then use it instead of whatever else happens to be around.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using JBooth.MicroSplat;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ClassicIslands.Core
{
    /// <summary>
    /// Holds the settings of the SP2 island terrain: each copyable MicroSplatTerrain field value,
    /// plus the terrain layers, tree prototypes and a few terrain render settings.
    /// </summary>
    internal class Sp2Reference
    {
        const string IslandPrefab = "Flight/Locations/SPN/SPNIsland";

        /// <summary>every field, by declared type, so nothing else is needed to rebuild every island</summary>
        public Dictionary<FieldInfo, object> MicroSplatFields;
        public TerrainLayer[] Layers;
        public TreePrototype[] TreePrototypes;
        public float BasemapDistance, PixelError;
        public bool DrawInstanced;

        /// <summary>
        /// A null layer becomes an empty name, so each name stays at its layer's index.
        /// </summary>
        public string[] LayerNames => Layers.Select(l => l != null ? l.name : "").ToArray();

        /// <summary>
        /// A coroutine that prefers a matching tile already in the scene and picks the one with the
        /// highest heightmap resolution. Only when the scene has none does it load the island
        /// prefab asynchronously and search its children, inactive ones included. The callback
        /// receives null when neither source has a matching tile.
        /// </summary>
        public static IEnumerator Capture(Action<Sp2Reference> done)
        {
            var scene = UnityEngine.Object.FindObjectsByType<MicroSplatTerrain>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(IsSp2Tile)
                .OrderByDescending(m => m.terrain.terrainData.heightmapResolution)
                .FirstOrDefault();

            string from = "the scene";
            if (scene == null)
            {
                var clock = Stopwatch.StartNew();
                var request = Resources.LoadAsync<GameObject>(IslandPrefab);
                while (request != null && !request.isDone) yield return Background.Wait;
                var island = request?.asset as GameObject;
                scene = island != null
                    ? island.GetComponentsInChildren<MicroSplatTerrain>(true).FirstOrDefault(IsSp2Tile)
                    : null;
                // The load time appears only in the log message that Build writes.
                from = string.Format("SP2's island asset (loaded in the background in {0:F1} s)",
                    clock.Elapsed.TotalSeconds);
            }

            done(scene != null ? Build(scene, from) : null);
        }

        static Sp2Reference Build(MicroSplatTerrain source, string from)
        {
            var fields = new Dictionary<FieldInfo, object>();
            // Walks from MicroSplatTerrain up to, but not including, MonoBehaviour; because of
            // DeclaredOnly, each field appears once at its own level, private fields of base
            // classes included.
            for (var t = typeof(MicroSplatTerrain); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                                              BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Skips fields named terrain or matInstance, fields starting with
                    // customControl, readonly fields and delegate-typed fields; all other fields
                    // are kept.
                    if (f.Name == "terrain" || f.Name == "matInstance" || f.Name.StartsWith("customControl") || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    fields[f] = f.GetValue(source);
                }

            var reference = new Sp2Reference
            {
                MicroSplatFields = fields,
                Layers = source.terrain.terrainData.terrainLayers,
                TreePrototypes = source.terrain.terrainData.treePrototypes,
                BasemapDistance = source.terrain.basemapDistance,
                PixelError = source.terrain.heightmapPixelError,
                DrawInstanced = source.terrain.drawInstanced,
            };
            IslandPlugin.Log.LogInfo($"SP2 terrain reference captured from {from} ('{source.terrain.name}'): {reference.Layers.Length} texture layers, {reference.TreePrototypes.Length} tree types.");
            return reference;
        }

        /// <summary>
        /// A tile counts only when its terrain data name starts with SPN_, it has a template
        /// material and it has at least one tree prototype.
        /// </summary>
        static bool IsSp2Tile(MicroSplatTerrain m) =>
            m != null && m.terrain != null && m.terrain.terrainData != null &&
            m.templateMaterial != null && m.terrain.terrainData.name.StartsWith("SPN_") &&
            m.terrain.terrainData.treePrototypes.Length > 0;
    }
}
