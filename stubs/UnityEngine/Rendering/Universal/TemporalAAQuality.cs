// Stand-in for URP's TemporalAAQuality.
namespace UnityEngine.Rendering.Universal
{
    public enum TemporalAAQuality { VeryLow, Low, Medium, High, VeryHigh }
}
