// Stand-in for UnityEngine.UI.Slider: a value kept within its range, whole numbers when asked.
using System;

namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour
    {
        float _value;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }

        public float value
        {
            get { return _value; }
            set { _value = Clamp(value); }
        }

        // Also called when the range changes, so the value stays within it.
        internal float Clamp(float v)
        {
            v = Mathf.Clamp(v, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue));
            return wholeNumbers ? Mathf.Round(v) : v;
        }
    }
}
