/*
 * Builds one size-prefixed message in memory, integers most-significant byte first; the
 * four-byte length prefix counts itself and is filled in by ToMessage.
 */
using System;
using System.IO;

namespace Ellevo.Connectivity.IpcClient
{
    internal sealed class BigEndianWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();

        public BigEndianWriter(bool withLengthPrefix = true)
        {
            if (withLengthPrefix)
                WriteInt32(0);
        }

        public void WriteByte(byte value) => _stream.WriteByte(value);

        public void WriteInt16(short value)
        {
            _stream.WriteByte((byte)(value >> 8));
            _stream.WriteByte((byte)value);
        }

        public void WriteInt32(int value)
        {
            for (var shift = 24; shift >= 0; shift -= 8)
                _stream.WriteByte((byte)(value >> shift));
        }

        public void WriteInt64(long value)
        {
            for (var shift = 56; shift >= 0; shift -= 8)
                _stream.WriteByte((byte)(value >> shift));
        }

        public void WriteDouble(double value) => WriteInt64(BitConverter.DoubleToInt64Bits(value));

        public void WriteBytes(byte[] bytes) => _stream.Write(bytes, 0, bytes.Length);

        public void WriteBytes(ArraySegment<byte> bytes)
        {
            if (bytes.Array != null)
                _stream.Write(bytes.Array, bytes.Offset, bytes.Count);
        }

        /// <summary>Int32 length, then the bytes.</summary>
        public void WriteCountedBytes(byte[] bytes)
        {
            WriteInt32(bytes.Length);
            WriteBytes(bytes);
        }

        /// <summary>The bytes written, with the length prefix set.</summary>
        public ArraySegment<byte> ToMessage()
        {
            var buffer = _stream.GetBuffer();
            var length = (int)_stream.Length;
            buffer[0] = (byte)(length >> 24);
            buffer[1] = (byte)(length >> 16);
            buffer[2] = (byte)(length >> 8);
            buffer[3] = (byte)length;
            return new ArraySegment<byte>(buffer, 0, length);
        }

        /// <summary>The bytes written, for a writer made without length prefix.</summary>
        public ArraySegment<byte> ToBlock() => new ArraySegment<byte>(_stream.GetBuffer(), 0, (int)_stream.Length);
    }
}
