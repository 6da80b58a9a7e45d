// Stand-in for the SRP volume framework's VolumeStack: the blended settings of each effect type, what is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public sealed class VolumeStack
    {
        readonly Dictionary<Type, VolumeComponent> _components = new Dictionary<Type, VolumeComponent>();

        public T GetComponent<T>() where T : VolumeComponent => (T)GetComponent(typeof(T));

        internal VolumeComponent GetComponent(Type type)
        {
            // A stack component gone with an engine reset is made again.
            if (!_components.TryGetValue(type, out VolumeComponent c) || c == null)
                _components[type] = c = ScriptableObject.CreateInstance(type) as VolumeComponent;
            return c;
        }

        internal void ResetToDefaults()
        {
            foreach (Type type in _components.Keys.ToArray())
            {
                var defaults = (VolumeComponent)ScriptableObject.CreateInstance(type);
                foreach (var (from, to) in defaults.Parameters.Zip(GetComponent(type).Parameters, (f, t) => (f, t))) to.SetValueFrom(from);
                Object.DestroyImmediate(defaults);
            }
        }
    }
}
