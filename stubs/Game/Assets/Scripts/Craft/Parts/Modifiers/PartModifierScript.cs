// Stand-in for the game's part modifiers (PartModifierScript): a modifier is a script on a part of a craft; engines
// push the craft's body, by the air around it.
using Assets.Scripts.Flight.Simulation;
using UnityEngine;

namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public abstract class PartModifierScript : MonoBehaviour
    {
        public PartScript PartScript => GetComponent<PartScript>();

        // The air's density here as a share of the density at sea level.
        internal float AirDensityRatio => PartScript.Aircraft.AtmosphereSample.AirDensity / Atmosphere.SampleAltitude(0f).AirDensity;

        internal void Push(Vector3 force)
        {
            Rigidbody body = GetComponentInParent<Rigidbody>();
            if (body != null) body.AddForce(force);
        }
    }
}
