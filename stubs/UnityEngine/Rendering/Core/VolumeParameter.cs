// Stand-in for UnityEngine.Rendering.VolumeParameter and VolumeParameter<T>: a value a volume component overrides.
namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public virtual bool overrideState { get; set; }
        internal abstract void SetValue(VolumeParameter other);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get { return m_Value; } set { m_Value = value; } }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        internal override void SetValue(VolumeParameter other) { m_Value = ((VolumeParameter<T>)other).m_Value; }
        public override string ToString() => value + (overrideState ? " (override)" : "");
    }
}
