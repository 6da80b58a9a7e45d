// Stand-in for the SRP volume framework's VolumeProfile: the effects a volume holds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            // OfType also matches subclasses of T, while the SRP VolumeProfile matches only the
            // exact type.
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Any(c => c.GetType() == typeof(T)))
                throw new InvalidOperationException("Component already exists in the volume");
            var component = CreateInstance<T>();
            foreach (VolumeParameter p in component.Parameters) p.overrideState = overrides;
            components.Add(component);
            return component;
        }
    }
}
