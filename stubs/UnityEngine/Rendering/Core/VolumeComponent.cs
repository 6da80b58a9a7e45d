// Stand-in for UnityEngine.Rendering.VolumeComponent: a set of volume parameters (its VolumeParameter fields).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal IEnumerable<FieldInfo> ParameterFields
            => GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType));
    }
}
