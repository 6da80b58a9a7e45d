// Stand-in for UnityEngine.GameObject: components, active state, layers, tags and scenes, written from the parts' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _activeSelf = true;
        internal Scene SceneRef;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            SceneRef = SceneManager.GetActiveScene();
            Components.Add(new Transform { GameObjectRef = this });
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer, where Unity allows only 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag and compared as it is, where Unity reports an error for
        /// a tag the project does not define.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && !IsAsset && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.parent != null ? transform.root.gameObject.SceneRef : SceneRef;

        internal void MoveToScene(Scene s) { SceneRef = s; }

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) StandIn.Engine.ActiveChanged(this, after);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            // Components named in RequireComponent are not added here, unlike Unity, which adds
            // them along with the requested one; the particle renderer below is the only one this
            // method adds.
            var c = (Component)Activator.CreateInstance(type, true);
            c.GameObjectRef = this;
            Components.Add(c);
            // As in the engine, a particle system comes with its renderer.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            StandIn.Engine.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type)
            => (Component)(object)GetComponentsInParent<Component>(false).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        IEnumerable<Component> InChildren(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in Components) if (!c.Destroyed) yield return c;
            foreach (Transform child in transform.Children.ToArray())
                foreach (Component c in child.gameObject.InChildren(includeInactive)) yield return c;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in AllLive<GameObject>(false))
            {
                if (name.Contains("/"))
                {
                    string path = name.TrimStart('/');
                    if (go.transform.parent == null && go.transform.Find(path.Substring(path.IndexOf('/') + 1)) is Transform found
                        && path.StartsWith(go.name + "/") && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                else if (go.name == name) return go;
            }
            return null;
        }
        // Instantiate's copy: the objects, their components and transforms; active state is applied afterwards.
        internal GameObject CopyHierarchy(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)CloneObject();
            map[this] = copy;
            typeof(GameObject).GetField(nameof(Components), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(copy, new List<Component>());
            copy.SceneRef = SceneManager.GetActiveScene();
            foreach (Component c in Components)
            {
                if (c.Destroyed) continue;
                Component cc = c.CopyFor(copy);
                map[c] = cc;
                copy.Components.Add(cc);
            }
            foreach (Transform child in transform.Children)
            {
                GameObject childCopy = child.gameObject.CopyHierarchy(map);
                childCopy.transform.ParentRef = copy.transform;
                copy.transform.Children.Add(childCopy.transform);
            }
            return copy;
        }

        internal void ActivateCopy()
        {
            foreach (Component c in GetComponentsInChildren<Component>(true)) StandIn.Engine.ComponentAdded(c);
        }
    }
}
