// Stand-in for UnityEngine.ReflectionProbe: a component that can be switched off; nothing is reflected.
namespace UnityEngine
{
    public sealed class ReflectionProbe : Behaviour
    {
    }
}
