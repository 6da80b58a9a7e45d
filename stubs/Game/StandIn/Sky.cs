// Stand-in for the game's environment (time of day, weather, clouds), read from what the host set: the weather is a
// number (0 clear, below 0 rain, 1 to 2 storm) or one of the words clear, rain and storm. The cloud layer sits
// between 1500 and 3000 m.
using System.Globalization;
using Assets.Scripts.Environment;

namespace StandIn
{
    public partial class Sky : IEnvironment
    {
        public float TimeOfDay => FlightWorld.TimeOfDay;

        public float WeatherValue
        {
            get
            {
                string weather = FlightWorld.Weather.Trim().ToLowerInvariant();
                if (float.TryParse(weather, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return value;
                return weather == "rain" ? -0.6f : weather == "storm" ? 1.5f : 0f;
            }
        }

        public float CloudBottomHeight => 1500f;
        public float CloudTopHeight => 3000f;
    }
}
