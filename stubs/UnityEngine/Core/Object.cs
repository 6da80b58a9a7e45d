// Stand-in for UnityEngine.Object: the engine's object model (names, Destroy with "destroyed equals null",
// Instantiate, the Find* queries), written from the parts' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();

        readonly int _id = ++_nextId;
        internal bool Destroyed;
        internal bool DestroyQueued;
        internal bool IsAsset;   // loaded through Resources: outside every scene
        string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null)) return !IsAlive(b);
            if (ReferenceEquals(b, null)) return !IsAlive(a);
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        // Called once when the object goes away for good.
        internal virtual void OnDestroyed() { }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.DestroyQueued) return;
            StandIn.Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored, so assets are destroyed as well, where Unity
            // refuses to destroy an asset unless it is true.
            if (IsAlive(obj)) StandIn.Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child object, or a component on one, moves its whole root to the keep-alive scene
            // here, where Unity accepts only root objects or their components and warns otherwise.
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        internal static IEnumerable<T> AllLive<T>(bool includeInactive) where T : class
        {
            foreach (Object o in Live.ToArray())
            {
                if (o.Destroyed || o.IsAsset || !(o is T t)) continue;
                if (!includeInactive)
                {
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                    if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                    if (o is Behaviour b && !b.enabled) continue;
                }
                yield return t;
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => AllLive<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => AllLive<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => AllLive<Object>(false).Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => AllLive<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => AllLive<T>(includeInactive).ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsByType(type, FindObjectsSortMode.None);
        public static T FindObjectOfType<T>() where T : Object => AllLive<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => AllLive<T>(includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => AllLive<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object
            => AllLive<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => AllLive<T>(false).FirstOrDefault();

        // Instantiate copies a GameObject hierarchy (or a component's whole object); references inside the copied
        // hierarchy point at the copies, references outside stay as they are.
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = sourceGo.CopyHierarchy(map);
            root.name = sourceGo.name + "(Clone)";
            foreach (var pair in map) pair.Value.RemapReferences(map);
            if (parent != null) root.transform.SetParent(parent, worldStays);
            if (pos.HasValue) root.transform.SetPositionAndRotation(pos.Value, rot.Value);
            root.ActivateCopy();
            return original is Component comp ? map[comp] : root;
        }

        // A shallow copy that becomes a new live object with its own id.
        internal virtual Object CloneObject()
        {
            // Every field is copied, private and non-serialized ones included, where Unity's
            // Instantiate copies only serialized fields and leaves the rest at their initial
            // values.
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField("_id", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(copy, ++_nextId);
            copy.Destroyed = false;
            copy.DestroyQueued = false;
            copy.IsAsset = false;
            Live.Add(copy);
            return copy;
        }

        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                              System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (t.Assembly == typeof(Object).Assembly) continue;   // the engine's own fields are set by the copy itself
                    object value = f.GetValue(this);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(this, mapped);
                    else if (value is Object[] array && f.FieldType.IsArray)
                    {
                        var copy = (Object[])array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy[i] != null && map.TryGetValue(copy[i], out Object m)) copy[i] = m;
                        f.SetValue(this, copy);
                    }
                }
            }
        }
    }
}
