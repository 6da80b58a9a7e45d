// Stand-in for UnityEngine.ScriptableObject: a data object with the engine object's name, flags and life.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
