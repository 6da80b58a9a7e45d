// Stand-in for the game root's scene state, resource loader, settings and current map (Assets.Scripts.Game), written
// from the parts' calls.
using Assets.Scripts.Scenes;
using Assets.Scripts.Settings;

namespace Assets.Scripts
{
    public partial class Game
    {
        public SceneManager SceneManager { get; } = new SceneManager();
        public ResourceLoader ResourceLoader { get; } = new ResourceLoader();
        public GameMap CurrentMap { get; } = new GameMap();
    }
}
