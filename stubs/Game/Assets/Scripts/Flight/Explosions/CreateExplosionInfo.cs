// Stand-in for the game's explosion request (CreateExplosionInfo, ExplosiveWeaponImpactType): which explosion, where
// (absolute position) and how big.
namespace Assets.Scripts.Flight.Explosions
{
    public enum ExplosiveWeaponImpactType { Misc, Ground, Water, Aircraft }

    public struct CreateExplosionInfo
    {
        public string ExplosionPrefabName;
        public Vector3d GlobalPosition;
        public float ExplosionScale;
        public ExplosiveWeaponImpactType ImpactType;
    }
}
