// Stand-in for the game's thermal settings (Assets.Scripts.Environment.Wind.ThermalSettings): how far a thermal
// column leans downwind, per metre of height and metre per second of wind.
namespace Assets.Scripts.Environment.Wind
{
    public class ThermalSettings
    {
        public float ThermalTiltCoefficient { get; internal set; }
    }
}
