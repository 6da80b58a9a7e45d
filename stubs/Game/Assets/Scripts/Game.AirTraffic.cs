// Stand-in for the game's craft database and paint textures on Game.Instance.
using Assets.Scripts.Craft.CraftFiles;
using Assets.Scripts.Craft.Paint;

namespace Assets.Scripts
{
    public partial class Game
    {
        public CraftDatabase CraftDatabase { get; } = new CraftDatabase();
        public PaintTextureManager PaintTextureManager => FindFirstObjectByType<PaintTextureManager>();
    }
}
