// Stand-in for the game's craft quality settings as 002 Air Traffic reads them (Settings.Quality.Craft.Reflections).
using Jundroo.Common.Settings;

namespace Assets.Scripts.Settings
{
    public partial class GameQualitySettings
    {
        public CraftQualitySettings Craft { get; } = new CraftQualitySettings();
    }

    public class CraftQualitySettings
    {
        public BoolSetting Reflections { get; } = new BoolSetting("CraftReflections", "Craft Reflections", true, SettingState.Visible);
    }
}
