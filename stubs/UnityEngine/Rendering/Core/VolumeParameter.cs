// Stand-in for the SRP volume framework's parameters: a value and whether the profile overrides it.
namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }

        // The stack takes a profile's overridden value this way.
        internal abstract void SetValueFrom(VolumeParameter other);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        T _value;

        public VolumeParameter() { }

        public VolumeParameter(T value, bool overrideState = false)
        {
            _value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get { return _value; } set { _value = value; } }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        internal override void SetValueFrom(VolumeParameter other) { value = ((VolumeParameter<T>)other).value; }
    }
}
