using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace ClassicIslands.Shared
{
    /// <summary>Keeps a second copy of the game's content from taking part in networking.</summary>
    internal static class ContentGuard
    {
        private const string NetworkObject = "FishNet.Object.NetworkObject";
        private const string NetworkBehaviour = "FishNet.Object.NetworkBehaviour";

        /// <summary>Whether type is, or derives from, the type of that full name (by name, so no reference is needed).</summary>
        public static bool DerivesFrom(Type type, string fullTypeName)
        {
            for (var t = type; t != null; t = t.BaseType)
                if (t.FullName == fullTypeName) return true;
            return false;
        }

        /// <summary>A network object, or a script that runs on one.</summary>
        public static bool IsNetworked(Type type) => DerivesFrom(type, NetworkObject) || DerivesFrom(type, NetworkBehaviour);

        /// <summary>Removes networked scripts from an island's loaded content (scripts first, then network objects).</summary>
        public static void RemoveNetworked(GameObject content, ManualLogSource log, string island)
        {
            var networked = content.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m != null && IsNetworked(m.GetType()))
                .OrderBy(m => DerivesFrom(m.GetType(), NetworkObject)).ToList();
            if (networked.Count == 0) return;
            foreach (var m in networked) UnityEngine.Object.DestroyImmediate(m);
            log.LogInfo($"{island}: removed {networked.Count} networked scripts from '{content.name}' " +
                        $"({string.Join(", ", networked.Select(m => m.GetType().Name).Distinct())}).");
        }
    }
}
