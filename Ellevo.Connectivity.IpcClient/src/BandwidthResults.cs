using System.IO;
using System.Threading;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Counts the bytes that go through the streams it hands out, for the connection diagnostics.
    /// </summary>
    internal static class BandwidthResults
    {
        private static long __bytesRead;
        private static long __bytesWritten;

        public static long BytesRead => Interlocked.Read(ref __bytesRead);

        public static long BytesWritten => Interlocked.Read(ref __bytesWritten);

        public static Stream GetMeasuringStream(Stream stream) => new MeasuringStream(stream);

        private sealed class MeasuringStream : Stream
        {
            private readonly Stream _inner;

            public MeasuringStream(Stream inner) => _inner = inner;

            public override bool CanRead => _inner.CanRead;
            public override bool CanSeek => false;
            public override bool CanWrite => _inner.CanWrite;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => _inner.Position = value; }
            public override int ReadTimeout { get => _inner.ReadTimeout; set => _inner.ReadTimeout = value; }
            public override int WriteTimeout { get => _inner.WriteTimeout; set => _inner.WriteTimeout = value; }
            public override bool CanTimeout => _inner.CanTimeout;

            public override int Read(byte[] buffer, int offset, int count)
            {
                var read = _inner.Read(buffer, offset, count);
                Interlocked.Add(ref __bytesRead, read);
                return read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _inner.Write(buffer, offset, count);
                Interlocked.Add(ref __bytesWritten, count);
            }

            public override void Flush() => _inner.Flush();
            public override long Seek(long offset, SeekOrigin origin) => throw new System.NotSupportedException();
            public override void SetLength(long value) => throw new System.NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    _inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
