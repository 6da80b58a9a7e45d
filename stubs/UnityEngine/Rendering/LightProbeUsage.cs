// Stand-in for UnityEngine.Rendering.LightProbeUsage (whether a renderer is lit by light probes), written from the parts' calls.
namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off, BlendProbes }
}
