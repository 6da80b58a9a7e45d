using System.Linq;
using System.Reflection;
using Assets.Scripts.Environment;
using BepInEx;
using BepInEx.Bootstrap;

namespace AmbientSounds
{
    // The Extreme Weather mod's storm winds, when that mod is installed: the wind bed steps aside while one blows. The
    // mod is found by its name in the chainloader, and its wind read from a public static "ActiveWind" (a string, null
    // when calm) on its plugin type.
    internal static class StormWinds
    {
        private const string ModName = "Extreme Weather";
        private const string WindMember = "ActiveWind";

        // When the mod's wind can't be read, a weather value from here on counts as its storm blowing.
        private const float HeavyStorm = 1.5f;

        public static bool Installed => Mod() != null;

        public static bool Readable => Mod() is BaseUnityPlugin p && Member(p) != null;

        // The storm wind blowing now, or null.
        public static string Active(IEnvironment weather)
        {
            var plugin = Mod();
            if (plugin == null)
            {
                return null;
            }
            var member = Member(plugin);
            if (member != null)
            {
                try
                {
                    return (member is PropertyInfo p ? p.GetValue(null) : ((FieldInfo)member).GetValue(null)) as string;
                }
                catch (System.Exception)
                {
                    // A failed read counts as calm.
                    return null;
                }
            }
            float value;
            try { value = weather != null ? weather.WeatherValue : 0f; }
            catch (System.Exception) { value = 0f; }
            return value >= HeavyStorm ? "storm winds" : null;
        }

        private static BaseUnityPlugin Mod() =>
            Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Instance != null && i.Metadata.Name == ModName)?.Instance;

        private static MemberInfo Member(BaseUnityPlugin plugin)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            var type = plugin.GetType();
            return (MemberInfo)type.GetProperty(WindMember, flags) ?? type.GetField(WindMember, flags);
        }
    }
}
