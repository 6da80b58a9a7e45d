// Stand-in for UnityEngine.Rendering.ClampedFloatParameter: a float kept within its range.
namespace UnityEngine.Rendering
{
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get { return m_Value; } set { m_Value = Mathf.Clamp(value, min, max); } }
    }
}
