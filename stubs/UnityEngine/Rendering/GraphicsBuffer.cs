// Stand-in for UnityEngine.GraphicsBuffer: a mesh buffer's bytes, read back with GetData.
using System;

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] _bytes;

        internal GraphicsBuffer(byte[] bytes, int count, int stride)
        {
            _bytes = bytes;
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }

        public void GetData(Array data) { Buffer.BlockCopy(_bytes, 0, data, 0, Math.Min(_bytes.Length, Buffer.ByteLength(data))); }
        /// <summary>
        /// Dispose does nothing here; Unity releases the buffer.
        /// </summary>
        public void Dispose() { }
    }
}
