// Stand-in for UnityEngine.LODGroup: kept as a component.
namespace UnityEngine
{
    public class LODGroup : Component { }
}
