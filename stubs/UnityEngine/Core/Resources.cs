// Stand-in for UnityEngine.Resources: the assets a game ships under Resources/, loaded by path (case-insensitive).
// The stand-in game adds its assets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        internal static void Add(string path, Object asset) { Assets[path] = asset; }

        public static T Load<T>(string path) where T : Object
            => Assets.TryGetValue(path, out Object asset) && asset != null ? asset as T : null;
    }
}
