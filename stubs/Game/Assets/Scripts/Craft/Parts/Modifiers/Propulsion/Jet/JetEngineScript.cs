// Stand-in for the game's current (procedural) jet engine script: each physics step it thrusts by the inlet
// efficiency its inlets gave at the end of the step before (the share of the air it needs that they deliver).
using UnityEngine;

namespace Assets.Scripts.Craft.Parts.Modifiers.Propulsion.Jet
{
    public class JetEngineScript : PartModifierScript
    {
        internal float MaxThrust;
        private float _inletEfficiency;

        private void FixedUpdate() { FlightFixedUpdateLocal(); }

        public void FlightFixedUpdateLocal()
        {
            Push(transform.forward * (MaxThrust * _inletEfficiency));
            _inletEfficiency = Mathf.Clamp01(AirDensityRatio);
        }
    }
}
