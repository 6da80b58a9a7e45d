// Stand-in for the SRP volume framework's ClampedFloatParameter: a float kept within its range.
namespace UnityEngine.Rendering
{
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get { return base.value; } set { base.value = Mathf.Clamp(value, min, max); } }
    }
}
