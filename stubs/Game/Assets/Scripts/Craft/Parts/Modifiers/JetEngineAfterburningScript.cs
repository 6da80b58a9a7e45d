// Stand-in for the game's older afterburning jet engine script: the dry thrust plus the afterburner's, by the air.
using UnityEngine;

namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public class JetEngineAfterburningScript : EngineScript
    {
        public Vector3 GetCurrentEngineForce() => transform.forward * ((Engine.Thrust + Engine.AfterburnerThrust) * AirFactor);

        private void FixedUpdate() { Push(GetCurrentEngineForce()); }
    }
}
