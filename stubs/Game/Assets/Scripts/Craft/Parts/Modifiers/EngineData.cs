// Stand-in for the game's engine data, which the older engine scripts run by: the air intake an engine needs and its
// thrust.
namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public class EngineData
    {
        public float RequiredAirIntake { get; internal set; }
        // Full thrust in newtons, and an afterburner's extra.
        internal float Thrust, AfterburnerThrust;
    }
}
