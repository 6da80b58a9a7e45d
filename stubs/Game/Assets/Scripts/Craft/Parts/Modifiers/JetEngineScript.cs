// Stand-in for the game's older jet engine script (legacy JetEngineScript), which drives every engine type of its
// time: its force is the engine's thrust along the part, by the air it gets.
using UnityEngine;

namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public class JetEngineScript : EngineScript
    {
        public Vector3 GetCurrentEngineForce() => transform.forward * (Engine.Thrust * AirFactor);

        private void FixedUpdate() { Push(GetCurrentEngineForce()); }
    }
}
