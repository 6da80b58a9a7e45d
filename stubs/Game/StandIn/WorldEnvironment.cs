// Stand-in for the game's environment in the flight scene (an IEnvironment): the time of day and the weather the host
// set; a weather given by name rather than value (the default "Clear") reads as clear, 0.
using System.Globalization;
using Assets.Scripts.Environment;

namespace StandIn
{
    internal sealed class WorldEnvironment : IEnvironment
    {
        public float TimeOfDay => FlightWorld.TimeOfDay;
        public float WeatherValue
            => float.TryParse(FlightWorld.Weather, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
    }
}
