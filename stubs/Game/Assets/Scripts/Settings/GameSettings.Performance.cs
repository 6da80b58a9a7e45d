// Stand-in for the game's quality settings groups (Game.Instance.Settings.Quality, 010 Performance).
namespace Assets.Scripts.Settings
{
    public partial class GameSettings
    {
        public GameQualitySettings Quality { get; } = new GameQualitySettings();
    }

    public partial class GameQualitySettings
    {
        public ShadowQualitySettings Shadow { get; } = new ShadowQualitySettings();
        public GeneralQualitySettings General { get; } = new GeneralQualitySettings();
        public DisplayQualitySettings Display { get; } = new DisplayQualitySettings();
        public EnvironmentQualitySettings Environment { get; } = new EnvironmentQualitySettings();
        public PhysicsQualitySettings Physics { get; } = new PhysicsQualitySettings();

        // What the game does at start-up with the saved settings.
        internal void ApplyAll()
        {
            Shadow.ApplyShadowSettings();
            General.ApplyUnityQualitySettings();
            Display.OnResolutionScaleChanged();
        }
    }
}
