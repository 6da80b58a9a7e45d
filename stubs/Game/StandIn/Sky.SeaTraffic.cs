// Stand-in for the game's environment (continued): fog and cloud cover follow the weather; rain brings fog, and rain or
// storm cover the sky.
using UnityEngine;

namespace StandIn
{
    public partial class Sky
    {
        public float Fogginess => Mathf.Clamp01(-WeatherValue) * 0.5f;
        public float CloudsCoverage => Mathf.Clamp01(Mathf.Abs(WeatherValue));
    }
}
