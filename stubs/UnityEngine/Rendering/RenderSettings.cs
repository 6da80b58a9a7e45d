// Stand-in for UnityEngine.RenderSettings: the scene's lighting settings, as set.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
    }
}
