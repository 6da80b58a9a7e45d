using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClassicIslands.Core
{
    /// <summary>
    /// Tree uploads to terrain data: at most one per terrain a frame (a second one waits for the next frame), with
    /// instances that point at no prototype dropped.
    /// </summary>
    internal static class TreeEdits
    {
        private sealed class Edit
        {
            public TreePrototype[] Prototypes;
            public TreeInstance[] Trees;
            public bool MarkDirty;
            public string Label;
        }

        private static readonly Dictionary<TerrainData, Edit> Pending = new Dictionary<TerrainData, Edit>();
        private static readonly Dictionary<TerrainData, (int frame, float time)> Last = new Dictionary<TerrainData, (int, float)>();

        /// <summary>
        /// Sets the terrain's trees (and prototypes, unless null). Returns how many instances were dropped for
        /// pointing at no prototype, or -1 when the upload is queued for the next frame.
        /// </summary>
        public static int Set(TerrainData td, TreePrototype[] prototypes, TreeInstance[] trees, bool markDirty, string label)
        {
            if (Last.TryGetValue(td, out var last) && last.frame == Time.frameCount)
            {
                // A later edit replaces a queued one; its prototypes still apply when it brings none.
                var queued = Pending.TryGetValue(td, out var earlier) ? earlier : null;
                Pending[td] = new Edit { Prototypes = prototypes ?? queued?.Prototypes, Trees = trees, MarkDirty = markDirty || (queued?.MarkDirty ?? false), Label = label };
                return -1;
            }
            return Apply(td, new Edit { Prototypes = prototypes, Trees = trees, MarkDirty = markDirty, Label = label });
        }

        /// <summary>Uploads the edits queued in an earlier frame.</summary>
        public static void ApplyPending()
        {
            foreach (var pair in Pending.ToList())
            {
                if (pair.Key == null) { Pending.Remove(pair.Key); continue; }
                if (Last.TryGetValue(pair.Key, out var last) && last.frame == Time.frameCount) continue;
                Pending.Remove(pair.Key);
                Apply(pair.Key, pair.Value);
            }
        }

        /// <summary>Seconds since the terrain's trees were last set (a queued edit counts as now).</summary>
        public static float SinceLastEdit(TerrainData td)
        {
            if (Pending.ContainsKey(td)) return 0f;
            return Last.TryGetValue(td, out var last) ? Time.unscaledTime - last.time : float.MaxValue;
        }

        private static int Apply(TerrainData td, Edit edit)
        {
            if (edit.Prototypes != null) td.treePrototypes = edit.Prototypes;
            int count = td.treePrototypes.Length;
            var valid = edit.Trees.Where(t => t.prototypeIndex >= 0 && t.prototypeIndex < count).ToArray();
            int dropped = edit.Trees.Length - valid.Length;
            if (dropped > 0)
                IslandPlugin.Log?.LogWarning($"'{td.name}' ({edit.Label}): dropped {dropped} trees that point at no tree type.");
            td.SetTreeInstances(valid, true);
            if (edit.MarkDirty) td.RefreshPrototypes();
            Last[td] = (Time.frameCount, Time.unscaledTime);
            return dropped;
        }
    }
}
