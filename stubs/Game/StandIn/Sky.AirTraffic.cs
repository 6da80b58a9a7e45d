// Stand-in for the sky's cloud coverage: clear weather is a clear sky, rain (weather -0.6) covers it, storms overcast it.
using UnityEngine;

namespace StandIn
{
    public partial class Sky
    {
        public float CloudsCoverage => WeatherValue == 0f ? -1f : Mathf.Clamp(Mathf.Abs(WeatherValue) - 0.6f, -1f, 1f);
    }
}
