// Stand-in for UnityEngine.Resources: the objects the engine holds, inactive ones included.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>(true).ToArray();
    }
}
