// Stand-in for UnityEngine.Rendering.BlendMode (how a shader blends a colour with what is behind it), written from the parts' calls.
namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, SrcAlpha, OneMinusSrcAlpha }
}
