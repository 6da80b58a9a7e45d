// Stand-in for UnityEngine.Rendering.VolumeProfile: the components a volume carries.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = new T();
            if (overrides)
                foreach (var f in component.ParameterFields) ((VolumeParameter)f.GetValue(component)).overrideState = true;
            components.Add(component);
            return component;
        }
    }
}
