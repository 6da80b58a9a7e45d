// Stand-in for FishNet's object-management namespace (FishNet.Managing.Object), which 011 Sea Traffic imports: how an
// object came to be spawned.
namespace FishNet.Managing.Object
{
    public enum ObjectSpawnType { Default, Scene }
}
