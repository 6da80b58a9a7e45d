// Stand-in for the game's explosion impact kinds (Assets.Scripts.Flight.Explosions).
namespace Assets.Scripts.Flight.Explosions
{
    public enum ExplosiveWeaponImpactType { Air, Ground, Water }
}
