// Stand-in for UnityEngine.Mesh and Renderer, the members 011 Sea Traffic calls: vertex colours, and a renderer forced
// off.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        public void SetColors(List<Color> inColors) { _colors = inColors.ConvertAll(c => (Color32)c).ToArray(); }
    }

    public partial class Renderer
    {
        public bool forceRenderingOff { get; set; }
    }
}
