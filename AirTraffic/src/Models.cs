using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets.Scripts.Craft.CraftFiles;
using UnityEngine;

namespace AirTraffic
{
    /// <summary>
    /// One door to every model id the settings can name: "world:" ids are the game's own models (WorldModels),
    /// "bundled:" ids the crafts shipped with the plugin and any other name a craft in the player's Crafts folder
    /// (both baked by TemplateCache).
    /// </summary>
    internal static class Models
    {
        /// <summary>The ids of a "|"-separated list, trimmed, empty entries dropped.</summary>
        public static IEnumerable<string> Parse(string list)
        {
            if (string.IsNullOrEmpty(list)) return Enumerable.Empty<string>();
            return list.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        /// <summary>True for a craft from the player's Crafts folder: neither a game model nor a bundled craft.</summary>
        public static bool IsCraftFile(string id)
        {
            return !string.IsNullOrEmpty(id) && !WorldModels.Is(id) && !Bundled.Is(id);
        }

        /// <summary>True when the model exists and hasn't failed to build.</summary>
        public static bool Available(string id)
        {
            if (string.IsNullOrEmpty(id) || HasFailed(id)) return false;
            if (WorldModels.Is(id)) return WorldModels.IsKnown(id);
            if (Bundled.Is(id)) return Bundled.Exists(id);
            var database = Assets.Scripts.Game.Instance?.CraftDatabase;
            CraftFileInfo file;
            return database != null && database.TryGetCraft(id, out file);
        }

        public static bool HasFailed(string id)
        {
            return WorldModels.Is(id) ? WorldModels.HasFailed(id) : TemplateCache.HasFailed(id);
        }

        /// <summary>Hands the model's template to onReady, building it first if needed; null when it can't be had.</summary>
        public static void Request(MonoBehaviour host, string id, Action<AirlinerTemplate> onReady)
        {
            if (WorldModels.Is(id)) WorldModels.Request(host, id, onReady);
            else TemplateCache.Request(host, id, onReady);
        }

        /// <summary>The model's name for the log: the game model's or bundled craft's own name, else the id.</summary>
        public static string DisplayName(string id)
        {
            if (WorldModels.Is(id)) return WorldModels.DisplayName(id);
            if (Bundled.Is(id)) return Bundled.DisplayName(id);
            return id;
        }

        /// <summary>The model's name as shown to the player: as DisplayName, with a craft file's extension left off.</summary>
        public static string ShownName(string id)
        {
            if (!IsCraftFile(id)) return DisplayName(id);
            return Path.GetExtension(id).Equals(".xml", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(id) : id;
        }
    }
}
