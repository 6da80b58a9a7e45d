// Stand-in for UnityEngine.Rendering.BoolParameter.
namespace UnityEngine.Rendering
{
    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }
}
