using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace BrasaTor
{
    /// <summary>
    /// A section of the mod menu. Mods join the menu by declaring a public static
    /// BrasaTorTab field naming their tab.
    /// </summary>
    internal abstract class MenuTab
    {
        /// <summary>The text on the tab's button, and the name the panel remembers the last tab by.</summary>
        public abstract string Name { get; }

        /// <summary>
        /// Build (or rebuild) the tab's widgets into the panel, from a <see cref="MenuBuilder"/>.
        /// </summary>
        public abstract void Build(MenuBuilder builder, ValdarenPanelScript panel);

        /// <summary>
        /// Refresh widgets showing live values, called with the page open.
        /// </summary>
        public virtual void Refresh() { }

        /// <summary>Called when the menu closes, to undo anything the tab was showing.</summary>
        public virtual void Closed() { }

        /// <summary>
        /// Every tab: one per tab name that mods declared, sorted by name, each holding its
        /// mods sorted by name, then the hidden settings tab.
        /// </summary>
        public static IEnumerable<MenuTab> Discover()
        {
            // Tab name -> the mods declaring it, read off each mod's own static field.
            const string field = "BrasaTorTab";
            var byTab = new Dictionary<string, List<BaseUnityPlugin>>();
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                var plugin = info.Instance;
                // Plugins that failed to load have no instance and are skipped.
                if (plugin == null)
                    continue;
                // Only a public static field declared on the plugin's own type is found, since
                // FlattenHierarchy isn't passed. A non-string value reads as null and is skipped.
                var name = plugin.GetType()
                    .GetField(field, BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null) as string;
                if (string.IsNullOrEmpty(name))
                    continue;
                // Mods naming the same tab share one tab.
                if (!byTab.TryGetValue(name, out var owners))
                    byTab[name] = owners = new List<BaseUnityPlugin>();
                owners.Add(plugin);
            }

            // The query is lazy, so each enumeration builds new tab objects. The hidden settings
            // tab is always last.
            return byTab
                .Select(kv => (MenuTab)new ConfigTab(
                    kv.Value.OrderBy(p => p.Info.Metadata.Name).ToList(), kv.Key))
                .OrderBy(t => t.Name)
                         .Concat(new MenuTab[] { new HiddenSettingsTab() });
        }
    }
}
