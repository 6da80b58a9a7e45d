// Stand-in for UnityEngine.Rendering.VolumeManager: updating a stack puts each component type back to its defaults and
// lays the overridden parameters of the enabled global volumes over it, lowest priority first (full weight).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public sealed class VolumeManager
    {
        static VolumeManager _instance;
        public static VolumeManager instance => _instance ?? (_instance = new VolumeManager());

        readonly Dictionary<Type, VolumeComponent> _defaults = new Dictionary<Type, VolumeComponent>();

        public VolumeStack stack { get; set; } = new VolumeStack();

        public void Update(VolumeStack target, Transform trigger, LayerMask layerMask)
        {
            foreach (var pair in target.Components.ToList())
                if (pair.Value == null) target.Components.Remove(pair.Key); else Copy(Defaults(pair.Key), pair.Value, false);
            foreach (Volume volume in Object.AllLive<Volume>(false).Where(v => v.isGlobal && v.profile != null).OrderBy(v => v.priority))
            {
                foreach (VolumeComponent source in volume.profile.components.Where(c => c != null && c.active))
                {
                    Type type = source.GetType();
                    if (!target.Components.TryGetValue(type, out VolumeComponent blended))
                        target.Components[type] = blended = Copy(Defaults(type), (VolumeComponent)Activator.CreateInstance(type), false);
                    Copy(source, blended, true);
                }
            }
        }

        VolumeComponent Defaults(Type type)
        {
            if (!_defaults.TryGetValue(type, out VolumeComponent d) || d == null) _defaults[type] = d = (VolumeComponent)Activator.CreateInstance(type);
            return d;
        }

        static VolumeComponent Copy(VolumeComponent from, VolumeComponent to, bool overriddenOnly)
        {
            foreach (var field in from.ParameterFields)
            {
                var parameter = (VolumeParameter)field.GetValue(from);
                if (!overriddenOnly || parameter.overrideState) ((VolumeParameter)field.GetValue(to)).SetValue(parameter);
            }
            return to;
        }
    }
}
