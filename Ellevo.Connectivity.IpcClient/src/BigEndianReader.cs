/*
 * Reads one size-prefixed message from a stream, decoding integers most-significant byte first.
 * BeginRead reads the four-byte length prefix, which counts itself, and sets the remaining budget
 * to the rest of the message. Every later read checks that budget before touching the stream,
 * reads into a shared scratch buffer and deducts what it consumed. ReadRemainingBytes then skips
 * whatever the caller left unread, so the stream sits at the next prefix.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Because this is a struct, each copy carries its own count, so reads through a copy leave the
    /// original's BytesRemaining unchanged.
    /// </summary>
    internal struct BigEndianReader
    {
        private readonly Stream _stream;
        /// <summary>
        /// Scratch buffer shared by all reads. An ArraySegment from ReadArraySegment points into it
        /// and is overwritten by the next read, unless its length exceeded the buffer and a fresh
        /// array was used.
        /// </summary>
        private readonly byte[] _buffer;

        private int _bytesRemaining;

        private const string __unableToReadBytesMessage = "Unable to read requested number of bytes from the stream.";
        private const string __unexpectedEndOfStreamMessage = "Unexpected end of stream.";
        private const string __remainingGoneNegative = "Remaining bytes in stream has gone into a negative value.";

        private BigEndianReader(Stream stream, byte[] buffer, int initialBytesRemaining)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));

            // Eight bytes fit the largest fixed-size value, an Int64 or double, so numeric reads
            // never allocate.
            if (_buffer.Length < 8)
            {
                throw new ArgumentOutOfRangeException("Passed buffer is too small, must be at least eight bytes.");
            }

            _bytesRemaining = initialBytesRemaining;
        }

        public static BigEndianReader BeginRead(Stream stream, byte[] buffer, out int messageSize)
        {
            // A budget of 4 lets exactly the length prefix be read. Example: prefix bytes 00 00 00
            // 10 give messageSize 16 and leave 12 bytes remaining.
            var reader = new BigEndianReader(stream, buffer, 4);
            messageSize = reader.ReadMessageSize();
            return reader;
        }

        public int BytesRemaining => _bytesRemaining;

        private int ReadMessageSize()
        {
            var msgSize = ReadInt32();
            _bytesRemaining = msgSize - 4;
            return msgSize;
        }

        /// <summary>
        /// For callers that consume message bytes from the stream themselves; it keeps the budget
        /// in step so that ReadRemainingBytes skips the right amount.
        /// </summary>
        public int DeductExternallyReadBytes(int bytesRead)
        {
            if (bytesRead < 0) throw new ArgumentOutOfRangeException(nameof(bytesRead), "bytesRead must be a non-negative value.");
            _bytesRemaining -= bytesRead;
            return _bytesRemaining;
        }

        public byte ReadByte()
        {
            ReadToBuffer(_stream, 1, ref _bytesRemaining, _buffer);
            return _buffer[0];
        }

        public int ReadInt32()
        {
            var buffer = ReadToBuffer(_stream, 4, ref _bytesRemaining, _buffer);
            var value = ReadNumber(buffer, sizeof(int));
            return (int) value;
        }

        public long ReadInt64()
        {
            byte[] buffer = ReadToBuffer(_stream, 8, ref _bytesRemaining, _buffer);
            var value = ReadNumber(buffer, sizeof(long));
            return (long) value;
        }

        public short ReadInt16()
        {
            var buffer = ReadToBuffer(_stream, 2, ref _bytesRemaining, _buffer);
            // Example: bytes 0xFF 0xFE give 0xFFFE, which the cast reads as -2; ReadUInt16
            // reinterprets the same bits as 65534.
            var value = (short)(buffer[0] << 8 | buffer[1]);
            return value;
        }

        public ushort ReadUInt16()
            => (ushort) ReadInt16();

        public double ReadDouble()
            => BitConverter.Int64BitsToDouble(ReadInt64());

        public byte[] ReadBytes(int length)
        {
            // Passing no scratch buffer makes ReadToBuffer allocate, so the returned array belongs
            // to the caller.
            byte[] buffer = ReadToBuffer(_stream, length, ref _bytesRemaining);
            return buffer;
        }

        public ArraySegment<byte> ReadArraySegment(int length)
        {
            byte[] buffer = ReadToBuffer(_stream, length, ref _bytesRemaining, _buffer);
            return new ArraySegment<byte>(buffer, 0, length);
        }

        public string ReadString(int length, Encoding encoding)
        {
            var buffer = ReadToBuffer(_stream, length, ref _bytesRemaining, _buffer);
            var s = encoding.GetString(buffer, 0, length);
            return s;
        }

        public void ReadRemainingBytes()
        {
            // Reads in chunks no larger than the scratch buffer, and fails if the stream ends
            // before the message does.
            while (_bytesRemaining > 0)
            {
                int bytesToRead = Math.Min(_bytesRemaining, _buffer.Length);
                var read = _stream.Read(_buffer, 0, bytesToRead);
                _bytesRemaining -= read;

                if (read < 1)
                    throw new BigEndianReaderException(__unexpectedEndOfStreamMessage);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ReadBytes(Stream stream, int bytesToRead, byte[] buffer)
        {
            int bytesReadTotal = 0;
            // Stream.Read may return fewer bytes than asked, so this loops until the count is met;
            // a return of zero means end of stream.
            while (bytesReadTotal < bytesToRead)
            {
                int bytesRead;

                try
                {
                    bytesRead = stream.Read(buffer, bytesReadTotal, bytesToRead - bytesReadTotal);
                }
                catch (Exception e)
                {
                    throw new BigEndianReaderException("Error while reading from stream: " + e.Message, e);
                }

                if (bytesRead < 1)
                    throw new BigEndianReaderException(__unexpectedEndOfStreamMessage);

                bytesReadTotal += bytesRead;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte[] ReadToBuffer(Stream stream, int bytesToRead, ref int bytesRemaining, byte[] buffer = null)
        {
            // This is checked before reading, so an oversized request consumes nothing from the
            // stream.
            if (bytesRemaining < bytesToRead)
                throw new BigEndianReaderException(__unableToReadBytesMessage);

            if (buffer == null || buffer.Length < bytesToRead)
                buffer = new byte[bytesToRead];

            ReadBytes(stream, bytesToRead, buffer);

            bytesRemaining -= bytesToRead;

            return buffer;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong ReadNumber(byte[] buffer, int byteCount)
        {
            ulong output = 0;

            // Example: bytes 01 02 03 04 with byteCount 4 start at shift 24 and give 0x01020304.
            // ReadInt32 then keeps the low 32 bits, so FF FF FF FF becomes -1.
            int shift = (byteCount - 1) * 8;

            for (int i = 0; i < byteCount; ++i)
            {
                output |= (ulong) buffer[i] << shift;

                shift -= 8;
            }

            return output;
        }
    }

    internal sealed class BigEndianReaderException : Exception
    {
        public BigEndianReaderException(string message)
            : base(message)
        {
        }

        public BigEndianReaderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
