// Stand-in for UnityEngine.LODGroup, written from the parts' calls: a component marking an object drawn in levels of
// detail.
namespace UnityEngine
{
    public sealed class LODGroup : Component { }
}
