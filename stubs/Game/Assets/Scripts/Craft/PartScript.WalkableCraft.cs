// Stand-in for the game's craft part (PartScript), the members 001 Walkable Craft reads: the body the part is on.
namespace Assets.Scripts.Craft.Parts
{
    public partial class PartScript
    {
        public BodyScript Body => GetComponentInParent<BodyScript>();
    }
}
