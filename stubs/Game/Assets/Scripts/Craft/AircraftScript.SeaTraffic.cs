// Stand-in for the game's craft, the member 011 Sea Traffic needs: the craft as a combat target that follows it.
using Assets.Scripts.Flight.Combat;

namespace Assets.Scripts.Craft
{
    public partial class AircraftScript
    {
        Target _target;

        public Target Target => _target ?? (_target = new CraftTarget(this));

        sealed class CraftTarget : Target
        {
            public CraftTarget(AircraftScript craft) : base(craft.name) { Anchor = craft.transform; }
        }
    }
}
