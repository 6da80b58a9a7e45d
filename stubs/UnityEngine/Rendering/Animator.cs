// Stand-in for UnityEngine.Animator: kept as a component; nothing is animated.
namespace UnityEngine
{
    public class Animator : Behaviour { }
}
