// Stand-in for the game's wind (Assets.Scripts.Environment.WindManager): one wind over the map, from the west, light in
// clear weather and rising with a storm.
using UnityEngine;

namespace Assets.Scripts.Environment
{
    public class WindManager
    {
        readonly IEnvironment _environment;

        internal WindManager(IEnvironment environment) { _environment = environment; }

        public Vector3 WindVelocity => new Vector3(3f + 12f * Mathf.Max(0f, _environment.WeatherValue), 0f, 0f);
    }
}
