// Stand-in for UnityEngine.Canvas: a UI canvas; the root one is the top canvas of its hierarchy.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
    }
}
