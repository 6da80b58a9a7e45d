// Stand-in for the game's craft (AircraftScript): the world bounds of the craft's colliders.
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public partial class AircraftScript
    {
        public Bounds CalculateBounds(bool includeTriggers)
        {
            bool any = false;
            var bounds = new Bounds(transform.position, Vector3.zero);
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || (c.isTrigger && !includeTriggers)) continue;
                if (any) bounds.Encapsulate(c.bounds);
                else bounds = c.bounds;
                any = true;
            }
            return bounds;
        }
    }
}
