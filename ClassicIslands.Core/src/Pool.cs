using System;
using System.Collections.Generic;

namespace ClassicIslands.Core
{
    /// <summary>Large scratch arrays kept between tiles, by element type and exact length.</summary>
    internal static class Pool
    {
        private static readonly Dictionary<(Type, int), Stack<Array>> Free = new Dictionary<(Type, int), Stack<Array>>();

        public static T[] Rent<T>(int length)
        {
            lock (Free)
            {
                if (Free.TryGetValue((typeof(T), length), out var stack) && stack.Count > 0) return (T[])stack.Pop();
            }
            return new T[length];
        }

        public static void Return<T>(T[] array)
        {
            if (array == null) return;
            lock (Free)
            {
                var key = (typeof(T), array.Length);
                if (!Free.TryGetValue(key, out var stack)) Free[key] = stack = new Stack<Array>();
                stack.Push(array);
            }
        }

        public static void Clear()
        {
            lock (Free) Free.Clear();
        }
    }
}
