// Stand-in for UnityEngine.Rendering.VolumeStack: the blended result of the volumes, one component per type.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed class VolumeStack
    {
        internal readonly Dictionary<Type, VolumeComponent> Components = new Dictionary<Type, VolumeComponent>();

        public T GetComponent<T>() where T : VolumeComponent => Components.TryGetValue(typeof(T), out VolumeComponent c) ? (T)c : null;
    }
}
