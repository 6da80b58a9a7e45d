// Stand-in for the game's wind (Assets.Scripts.Environment.WindManager): the flight scene's steady wind, metres per
// second, as the world sets it.
using UnityEngine;

namespace Assets.Scripts.Environment
{
    public class WindManager
    {
        public Vector3 WindVelocity { get; internal set; }
    }
}
