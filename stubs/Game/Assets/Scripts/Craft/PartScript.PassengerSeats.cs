// Stand-in for the game's craft part (PartScript, PartData), the members 005 Passenger Seats reads: the part's data (its
// id in the craft) and its modifiers.
using Assets.Scripts.Craft.Parts.Modifiers;

namespace Assets.Scripts.Craft.Parts
{
    public partial class PartScript
    {
        PartData _part;

        public PartData Part => _part ?? (_part = new PartData(name));

        public T GetModifier<T>() where T : PartModifierScript => GetComponent<T>();
    }

    public partial class PartData
    {
        public int Id { get; internal set; }
    }
}
