/*
 * Keeps the A* open set as a binary min-heap stored in two parallel arrays, so a cell's f-score
 * and index always share a slot. Push sifts a new entry up and Pop sifts the former last entry
 * down. The same cell may be pushed more than once, and Search skips stale copies through its
 * closed stamps.
 */
using System;

namespace SeaTraffic;

internal sealed partial class NavGrid
{
    /// <summary>A binary min-heap of node indices keyed by f, with the f in a parallel array.</summary>
    private sealed class MinHeap
    {
        private float[] _keys;
        private int[] _values;

        public int Count { get; private set; }

        /// <summary>Empties the heap without releasing its storage.</summary>
        public void Clear() => Count = 0;
        public int Capacity => _keys.Length;

        public MinHeap(int capacity)
        {
            _keys = new float[capacity];
            _values = new int[capacity];
        }

        public void Push(float key, int value)
        {
            // When full, both arrays double together so that keys and values stay aligned by
            // index.
            if (Count == _keys.Length)
            {
                Array.Resize(ref _keys, Count * 2);
                Array.Resize(ref _values, Count * 2);
            }

            var i = Count++;
            // Sift up. A parent with an equal key stops the climb. For example, pushing 2 onto [1,
            // 5] stops at index 2 because 1 ≤ 2.
            while (i > 0)
            {
                var parent = (i - 1) / 2;
                if (_keys[parent] <= key) break;
                _keys[i] = _keys[parent];
                _values[i] = _values[parent];
                i = parent;
            }

            _keys[i] = key;
            _values[i] = value;
        }

        public int Pop()
        {
            // Search calls this only while Count > 0.
            var top = _values[0];
            --Count;
            if (Count > 0)
            {
                var key = _keys[Count];
                var value = _values[Count];
                var i = 0;
                // Sift down. The last entry moves down past whichever child is smaller until no
                // child's key is below its own.
                while (true)
                {
                    var child = i * 2 + 1;
                    if (child >= Count) break;
                    if (child + 1 < Count && _keys[child + 1] < _keys[child]) child++;
                    if (_keys[child] >= key) break;
                    _keys[i] = _keys[child];
                    _values[i] = _values[child];
                    i = child;
                }

                _keys[i] = key;
                _values[i] = value;
            }

            return top;
        }
    }
}
