// The stand-in flight scene, the pieces 001 Walkable Craft needs: the craft layers, another player's craft (placed by
// the network: a new pose given between physics steps is a network correction), a craft turning at a steady rate, and
// an explosion. Host-facing.
using System.Linq;
using Assets.Scripts.Character;
using Assets.Scripts.Craft;
using UnityEngine;

namespace StandIn
{
    public static partial class FlightWorld
    {
        public const int AircraftLayer = 21, CollisionsOffLayer = 25, RemoteAircraftLayer = 26;
        public const float BlastImpulse = 2000f, BlastRadius = 30f;

        static void NameCraftLayers()
        {
            LayerMask.SetLayerName(AircraftLayer, "Aircraft");
            LayerMask.SetLayerName(CollisionsOffLayer, "AircraftNoCollisions");
            LayerMask.SetLayerName(RemoteAircraftLayer, "RemoteAircraft");
        }

        // Another player's craft, made when new; its pose and speed as its owner sends them.
        public static AircraftScript RemoteCraft(string name, Vector3? at, float? heading, float? speed)
        {
            AircraftScript craft = Object.FindObjectsByType<AircraftScript>(FindObjectsSortMode.None)
                .FirstOrDefault(c => c.RemoteAircraft && c.name == name);
            if (craft == null)
            {
                craft = SpawnCraft(name);
                craft.RemoteAircraft = true;
                craft.gameObject.layer = RemoteAircraftLayer;
            }
            var body = craft.GetComponent<Rigidbody>();
            if (at.HasValue) body.position = at.Value;
            if (heading.HasValue) body.rotation = Quaternion.Euler(0f, heading.Value, 0f);
            if (speed.HasValue) body.linearVelocity = craft.transform.forward * speed.Value;
            SendMotion(craft);
            return craft;
        }

        // The craft keeps turning about its up axis at this rate (degrees a second).
        public static void SetTurnRate(AircraftScript craft, float degreesPerSecond)
        {
            var body = craft.GetComponent<Rigidbody>();
            body.angularDamping = 0f;
            body.angularVelocity = craft.transform.up * (degreesPerSecond * Mathf.Deg2Rad);
            SendMotion(craft);
        }

        static void SendMotion(AircraftScript craft)
        {
            if (!craft.RemoteAircraft) return;
            var body = craft.GetComponent<Rigidbody>();
            craft.GetComponent<BodyScript>().SyncData = new BodySyncData { Velocity = body.linearVelocity, AngularVelocity = body.angularVelocity };
        }

        // An explosion at a point: it pushes the characters within its radius and damages what can be damaged.
        public static void Explode(Vector3 at)
        {
            foreach (CharacterRagdoll ragdoll in Object.FindObjectsByType<CharacterRagdoll>(FindObjectsSortMode.None))
                ragdoll.Blast(at, BlastImpulse, BlastRadius);
            DamageNear(at);
        }
    }
}
