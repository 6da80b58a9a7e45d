// The stand-in flight scene's explosion, the piece 002 Air Traffic's damage needs: the blast's force reaches each
// damageable object (IDamageableObject) with a collider within its radius, falling off with the distance to the nearest
// collider. Host-facing.
using System.Collections.Generic;
using Assets.Scripts.Flight.Damage;
using UnityEngine;

namespace StandIn
{
    public static partial class FlightWorld
    {
        static void DamageNear(Vector3 at)
        {
            var nearest = new Dictionary<IDamageableObject, float>();
            foreach (Collider c in Physics.OverlapSphere(at, BlastRadius))
            {
                var target = c.GetComponentInParent<IDamageableObject>();
                float distance = Mathf.Sqrt(c.bounds.SqrDistance(at));
                if (target != null && (!nearest.TryGetValue(target, out float d) || distance < d)) nearest[target] = distance;
            }
            foreach (var hit in nearest)
                hit.Key.OnExplosiveForce(BlastImpulse * (1f - hit.Value / BlastRadius), null, at, null);
        }
    }
}
