// Stand-in for the game's relative velocity zone (Assets.Scripts.Craft.RelativeVelocityZoneScript), written from the
// parts' calls: a region of a craft whose body a character's position is given relative to.
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public class RelativeVelocityZoneScript : MonoBehaviour
    {
        public Rigidbody Rigidbody => GetComponentInParent<Rigidbody>();
    }
}
