using System.Collections.Generic;
using UnityEngine;

namespace ClassicIslands.Core
{
    /// <summary>SP1's tree types for SP2's render pipeline: materials on other shaders move to URP Lit.</summary>
    internal static class UrpTrees
    {
        private const string Urp = "Universal Render Pipeline/";
        private static readonly Dictionary<TreePrototype, TreePrototype> Converted = new Dictionary<TreePrototype, TreePrototype>();

        public static TreePrototype Convert(TreePrototype source)
        {
            if (source == null) return null;
            if (Converted.TryGetValue(source, out var done)) return done;
            if (source.prefab != null)
                foreach (var renderer in source.prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (var material in renderer.sharedMaterials)
                        if (material != null && (material.shader == null || !material.shader.name.StartsWith(Urp)))
                            material.shader = Shader.Find(Urp + "Lit");
            // URP's trees don't bend in the wind.
            return Converted[source] = new TreePrototype { prefab = source.prefab, bendFactor = 0f };
        }
    }
}
