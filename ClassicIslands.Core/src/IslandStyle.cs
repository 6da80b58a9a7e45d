using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClassicIslands.Core
{
    /// <summary>The look and feel of one island, as an editable recipe.</summary>
    /// <remarks>
    /// Derive your own class to control how the islands look and feel. For example:
    ///
    /// <code>
    /// using System.Text.RegularExpressions;
    /// using ClassicIslands.Core;
    ///
    /// class IceIslands : IslandStyle
    /// {
    ///     Regex IcyLayerNames = new Regex("Snow|Rock|Mossy_Dirt_3");
    ///
    ///     public IceIslands()
    ///     {
    ///         LayerKeywords = name => IcyLayerNames.IsMatch(name) ? name : "Dirt";
    ///     }
    /// }
    /// </code>
    ///
    /// You may also craft more surprising setups, where some islands look different. For example,
    /// if we wanted some audacious ones:
    /// <code>
    /// using ClassicIslands.Core;
    ///
    /// class PrettyMuchAnything : IslandStyle
    /// {
    ///     public PrettyMuchAnything()
    ///     {
    ///         PickTree = (height, random, trees) =>
    ///             height &lt; 20.0f
    ///                 ? trees.Pick(random, ("Monument", 0.05f), ("Zeppelin", 0.05f))
    ///                 : trees.Pick(random, ("Fir", 0.9f), ("Broadleaf", 0.05f));
    ///     }
    /// }
    /// </code>
    /// </remarks>
    public class IslandStyle
    {
        /// <summary>
        /// Which layer (texture) should cover each type of slope on an island?
        /// Gets given a slope-type as its current value, which is the slope's
        /// current layer name, and returns the name of a layer to use instead.
        /// </summary>
        /// <remarks>
        /// It is a <c>Func&lt;left_string, right_string&gt;</c> where
        /// <c>left_string</c> is the input and <c>right_string</c>
        /// is the output. The in and output may be different.
        /// </remarks>
        public Func<string, string> LayerKeywords = layer => "Mossy_Dirt_3|Mossy_Dirt|Grass";

        public string RockKeywords = "Rock_16|Rock|Cliff";
        /// <summary>The steepness (degrees) at which the rock layer starts to blend in.</summary>
        public float RockSlopeFrom = 30;
        /// <summary>The steepness (degrees) at which the rock layer covers the ground fully.</summary>
        public float RockSlopeTo = 42;

        public string BeachKeywords = "Sand";
        public float BeachHeight = 4;

        /// <summary>The layer laid in a band just above the beach, strongest 4 m above <see cref="BeachHeight"/>.</summary>
        public string FringeKeywords = "Grass_Dry";

        public bool Trees = true;
        public float TreeSpacing = 16;
        public float TreeDensity = 0.8f;
        public float TreeMinHeight = 8;
        public float TreeMaxHeight = 450;
        public float TreeMaxSlope = 30;
        public float GroveThreshold = 0.28f;

        /// <summary>Original layers on which no new trees are scattered.</summary>
        public string NoTreeLayerKeywords = "Dirt|Gravel|Beach";
        /// <summary>How far out trees are drawn as meshes before they turn into billboards (the terrain's own distance is only ever raised).</summary>
        public float MeshTreeDistance = 350f;
        public bool KeepOriginalTrees = true;

        /// <summary>Which kind of tree should stand here?</summary>
        public Func<float, System.Random, TreeSet, int> PickTree = (height, random, trees) =>
            trees.Pick(random,
                ("Fir", 0.85f),
                ("Broadleaf", 0.15f));
    }

    /// <summary>The tree types a level offers, looked up by name.</summary>
    public class TreeSet
    {
        public readonly TreePrototype[] Prototypes;
        readonly Dictionary<string, int[]> _cache = new Dictionary<string, int[]>();

        /// <summary>
        /// The array is kept by reference. Changing it later leaves cached matches stale.
        /// </summary>
        public TreeSet(TreePrototype[] prototypes) { Prototypes = prototypes; }

        /// <summary>Every tree type whose prefab is named like this.</summary>
        public int[] Matching(string keyword)
        {
            // Results are cached by the exact keyword string, so "fir" and "Fir" get separate
            // entries even though both match case-insensitively as substrings.
            if (!_cache.TryGetValue(keyword, out var found))
            {
                found = Enumerable.Range(0, Prototypes.Length)
                    .Where(i => Prototypes[i].prefab != null
                        && Prototypes[i].prefab.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToArray();
                _cache[keyword] = found;
            }
            return found;
        }

        /// <summary>A tree type chosen at random, according to the given odds.</summary>
        public int Pick(System.Random random, params (string Keyword, float Odds)[] options)
        {
            // Options with zero or negative odds, or with no prefab on this level, are dropped, so
            // odds act as relative weights over what remains. With ("Monument", 0.05) and
            // ("Zeppelin", 0.05) both present, each is picked half the time.
            var available = options.Where(o => o.Odds > 0 && Matching(o.Keyword).Length > 0).ToArray();
            float total = available.Sum(o => o.Odds);
            // Returns -1 when no option survives: none given, all odds zero or below, or no
            // matching prefab. Callers must treat -1 as no tree.
            if (total <= 0) return -1;

            // Example with Fir 0.85 and Broadleaf 0.15: a roll of 0.9 leaves 0.05 after Fir, then
            // drops below zero at Broadleaf.
            double roll = random.NextDouble() * total;
            foreach (var option in available)
            {
                roll -= option.Odds;
                if (roll <= 0)
                {
                    var matches = Matching(option.Keyword);
                    // Within one keyword, every matching prototype is equally likely.
                    return matches[random.Next(matches.Length)];
                }
            }
            // Reached only when float rounding leaves the roll slightly above zero after the last
            // option. The array is non-empty here because total is above zero.
            var fallback = Matching(available[available.Length - 1].Keyword);
            return fallback[random.Next(fallback.Length)];
        }
    }
}
