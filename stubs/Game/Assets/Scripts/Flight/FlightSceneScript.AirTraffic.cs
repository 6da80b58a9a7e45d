// Stand-in for the flight scene's explosions (FlightSceneScript.CreateExplosion): an explosion is an object named after
// its prefab at the spot, scaled, removed after a few seconds.
using Assets.Scripts.Flight.Explosions;
using UnityEngine;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        public GameObject CreateExplosion(string prefab, Vector3 position, float scale, Rigidbody attachTo, int? playerId, Vector3? normal, ExplosiveWeaponImpactType impact)
        {
            var explosion = new GameObject(prefab);
            explosion.transform.position = position;
            explosion.transform.localScale = Vector3.one * scale;
            if (attachTo != null) explosion.transform.SetParent(attachTo.transform, true);
            Destroy(explosion, 5f);
            return explosion;
        }
    }
}
