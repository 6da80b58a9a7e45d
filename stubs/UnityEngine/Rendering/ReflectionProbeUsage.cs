// Stand-in for UnityEngine.Rendering.ReflectionProbeUsage (whether a renderer takes reflections from probes), written from the parts' calls.
namespace UnityEngine.Rendering
{
    public enum ReflectionProbeUsage { Off, BlendProbes }
}
