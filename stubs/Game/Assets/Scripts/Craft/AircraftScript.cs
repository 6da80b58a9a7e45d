// Stand-in for the game's craft (AircraftScript, CraftLoadContext, PartScript): a craft is a body with a rigidbody
// that keeps its velocity (the stand-in flies no aerodynamics) and a cockpit part.
using Assets.Scripts.Craft.Parts;
using Assets.Scripts.Flight;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public enum CraftLoadContext { Designer, FlightScene, Flight }

    public partial class AircraftScript : MonoBehaviour
    {
        public bool IsInitialized { get; internal set; }
        public CraftLoadContext LoadContext { get; internal set; } = CraftLoadContext.FlightScene;
        public PartScript MainCockpit { get; internal set; }
        public bool RemoteAircraft { get; internal set; }
        public CraftUpdateScript CraftUpdate { get; } = new CraftUpdateScript();

        // With no floating origin in the stand-in world, the global position is the scene position.
        public Vector3 GlobalPosition => transform.position;
        public Vector3 Velocity => GetComponent<Rigidbody>() is Rigidbody body ? body.linearVelocity : Vector3.zero;
        // Height above sea level (y = 0).
        public float Altitude => transform.position.y;
    }

    public class CraftUpdateScript
    {
        public bool IsPaused => PauseManager.Paused;
    }
}

namespace Assets.Scripts.Craft.Parts
{
    public partial class PartScript : MonoBehaviour
    {
        public AircraftScript Aircraft => GetComponentInParent<AircraftScript>();
    }
}
