// Stand-in for the Windows Runtime type of Windows.Storage.Streams that RecPlayerCore calls (no UWP here):
// an in-memory stream that the capture device writes into.
using System;
using System.IO;

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        readonly MemoryStream data = new MemoryStream();

        public ulong Size { get { return (ulong)data.Length; } }

        internal void Write(byte[] bytes) { data.Write(bytes, 0, bytes.Length); }

        public void Dispose() { data.Dispose(); }
    }
}
