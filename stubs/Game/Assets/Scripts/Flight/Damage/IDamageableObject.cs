// Stand-in for the game's damage interface (IDamageableObject, DamageType): what weapons and collisions call on an
// object they damage.
using UnityEngine;

namespace Assets.Scripts.Flight.Damage
{
    public enum DamageType { Base, BaseWithShield, Fire, Collision, Physical, Explosive, Bullet }

    public interface IDamageableObject
    {
        void OnDamageReceived(DamageType type, float damage, int? playerId, Vector3? position = null, Vector3? normal = null);
        void OnExplosiveForce(float force, int? playerId, Vector3 position, Vector3? normal);
        void OnStandardBulletHit(float damage, int? playerId, Vector3 hitLocation, Vector3 hitNormal);
    }
}
