// Stand-in for the game's quality settings as 002 Air Traffic reads them (Settings.Quality.Craft.Reflections).
using Jundroo.Common.Settings;

namespace Assets.Scripts.Settings
{
    public partial class GameSettings
    {
        public QualitySettings Quality { get; } = new QualitySettings();
    }

    public class QualitySettings
    {
        public CraftQualitySettings Craft { get; } = new CraftQualitySettings();
    }

    public class CraftQualitySettings
    {
        public BoolSetting Reflections { get; } = new BoolSetting("CraftReflections", "Craft Reflections", true, SettingState.Visible);
    }
}
