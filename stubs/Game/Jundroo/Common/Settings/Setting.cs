// Stand-in for the game's setting value holder: a value that tells its listeners when it changes.
using System;

namespace Jundroo.Common.Settings
{
    public class Setting<T>
    {
        T _value;

        public Setting(T value) { _value = value; }

        public event Action Changed;

        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                Changed?.Invoke();
            }
        }
    }
}
