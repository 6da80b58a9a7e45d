// Stand-in for the game's account-backed settings (Settings.Cloud), with what the parts reach through it.
namespace Assets.Scripts.Settings
{
    public class CloudSettings
    {
        public LocationSettings Locations { get; } = new LocationSettings();
    }
}
