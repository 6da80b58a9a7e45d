// Stand-in for the SRP volume framework's VolumeComponent: an effect's settings, its parameters being its public
// VolumeParameter fields in declaration order.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal IEnumerable<VolumeParameter> Parameters
            => GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
                .OrderBy(f => f.MetadataToken)
                .Select(f => (VolumeParameter)f.GetValue(this));
    }
}
