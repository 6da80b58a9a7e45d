// Stand-in for UnityEngine.TrailRenderer: a renderer; nothing is drawn.
namespace UnityEngine
{
    public class TrailRenderer : Renderer { }
}
