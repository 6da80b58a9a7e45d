// Stand-in for UnityEngine.SceneManagement: scenes by name. Loading one destroys the objects of the scene before
// (all but those kept by DontDestroyOnLoad) and has StandIn.Engine build the new one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int Handle;
        internal string Name;
        public string name => Name;
        public int handle => Handle;
        public bool isLoaded => Handle != 0;
        public bool IsValid() => Handle != 0;
        /// <summary>
        /// The build index here is the scene's handle (1, 2, 3 … in load order), whereas in Unity
        /// it is the scene's place in the build settings.
        /// </summary>
        public int buildIndex => Handle > 0 ? Handle : -1;
        public GameObject[] GetRootGameObjects()
        {
            int h = Handle;
            return Object.AllLive<GameObject>(true).Where(g => g.transform.parent == null && g.SceneRef.Handle == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.Handle == b.Handle;
        public static bool operator !=(Scene a, Scene b) => a.Handle != b.Handle;
        public override bool Equals(object o) => o is Scene s && s.Handle == Handle;
        public override int GetHashCode() => Handle;
    }

    public static class SceneManager
    {
        static int _nextHandle = 1;
        static Scene _active = new Scene { Handle = _nextHandle++, Name = "Startup" };
        internal static readonly Scene DontDestroyScene = new Scene { Handle = -1, Name = "DontDestroyOnLoad" };
        static string _pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => _active;
        internal static bool LoadPending => _pending != null;

        public static void LoadScene(string sceneName) { _pending = sceneName; }
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            _pending = sceneName;
            var op = new AsyncOperation();
            PendingOps.Add(op);
            return op;
        }
        static readonly List<AsyncOperation> PendingOps = new List<AsyncOperation>();

        // Called by the frame loop at the end of a frame: a requested load happens then, as in the engine.
        internal static void ApplyPending()
        {
            if (_pending == null) return;
            string name = _pending;
            _pending = null;
            Scene old = _active;
            foreach (GameObject root in old.GetRootGameObjects()) StandIn.Engine.DestroyNow(root);
            sceneUnloaded?.Invoke(old);
            _active = new Scene { Handle = _nextHandle++, Name = name };
            activeSceneChanged?.Invoke(old, _active);
            // A name with no builder still gives a new, empty active scene, whereas Unity will not
            // load a scene missing from the build settings and logs an error.
            if (StandIn.Engine.SceneBuilders.TryGetValue(name, out Action build)) build();
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
            foreach (AsyncOperation op in PendingOps.ToArray()) op.Complete();
            PendingOps.Clear();
        }

        internal static void Reset()
        {
            _pending = null;
            PendingOps.Clear();
            _active = new Scene { Handle = _nextHandle++, Name = "Startup" };
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
