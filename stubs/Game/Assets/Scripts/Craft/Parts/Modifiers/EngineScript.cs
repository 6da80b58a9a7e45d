// Stand-in for the game's older engine scripts (EngineScript): each physics step an engine pushes its craft with its
// current force. An engine that needs no air intake (a rocket) thrusts the same at any height; one that needs air
// thrusts by the air's density.
namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public abstract partial class EngineScript : PartModifierScript
    {
        public EngineData Engine { get; internal set; }

        internal float AirFactor => Engine.RequiredAirIntake > 0f ? AirDensityRatio : 1f;
    }
}
