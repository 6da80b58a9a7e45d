// Stand-in for the game's settings root (Game.Settings), with what the parts reach through it.
namespace Assets.Scripts.Settings
{
    public class GameSettings
    {
        public CloudSettings Cloud { get; } = new CloudSettings();
    }
}
