// Stand-in for the game's wind zones (Assets.Scripts.Environment.Wind.WindZoneVolume): a volume of rising air (a
// thermal) with the strength the world gave it.
using UnityEngine;

namespace Assets.Scripts.Environment.Wind
{
    public class WindZoneVolume : MonoBehaviour
    {
        internal float Strength = 1f;

        public float GetStrength() => Strength;
    }
}
