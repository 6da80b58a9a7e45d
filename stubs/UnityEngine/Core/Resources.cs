// Stand-in for UnityEngine.Resources and ResourceRequest: the game's assets by path (case-insensitive), made by the
// stand-in game on first load and kept outside every scene; the game provides them anew for each flight scene, as
// the engine unloads unused assets when a scene loads. Loads are instant, so LoadAsync is done at once.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Func<Object>> Makers = new Dictionary<string, Func<Object>>();
        static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();

        // The game's side: what an asset path loads; an asset made earlier from that path is unloaded.
        internal static void Provide(string path, Func<Object> make)
        {
            string key = path.ToLowerInvariant();
            if (Loaded.TryGetValue(key, out Object old) && old != null) StandIn.Engine.DestroyNow(old);
            Loaded.Remove(key);
            Makers[key] = make;
        }

        // The game's side: an asset made already, loaded by its path from now on.
        internal static void Add(string path, Object asset) { Loaded[path.ToLowerInvariant()] = asset; }

        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static Object Load(string path)
        {
            string key = path.ToLowerInvariant();
            if (Loaded.TryGetValue(key, out Object asset) && asset != null) return asset;
            if (!Makers.TryGetValue(key, out Func<Object> make)) return null;
            return Loaded[key] = MarkAsset(make());
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(Load(path) as T);

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.Where(o => !o.Destroyed).OfType<T>().ToArray();

        // An asset and, for a prefab, its whole hierarchy, leave the scene.
        internal static T MarkAsset<T>(T asset) where T : Object
        {
            if (asset is GameObject go)
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.IsAsset = true;
                    foreach (Component c in t.gameObject.Components) c.IsAsset = true;
                }
            else if (asset != null) asset.IsAsset = true;
            return asset;
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal ResourceRequest(Object loaded)
        {
            asset = loaded;
            Complete();
        }

        public Object asset { get; }
    }
}
