// Stand-in for the market-data server's side of the binary protocol: frames, GV5 tables, response codes (the wire protocol in the README).
using System.Buffers.Binary;
using System.Text;

namespace MarketServer;

/// <summary>A field that was cleared (GV5 marker 33); null stands for an empty value (marker 0).</summary>
public sealed class Reset { public static readonly Reset Value = new(); }

public sealed record Request(int StreamId, string Service, string Name, string[] Fields, string Conditions, object[][] DataBlock);

public static class Wire
{
    public const long StreamEnd = 1L << 30, SessionEnd = 1L << 29, ErrorBit = 1L << 28;
    public const int Gv5 = 0, Json = 1;

    /// <summary>Reads one frame (Int32 big-endian length that counts itself, then the body); null at the end of the stream.</summary>
    public static byte[] ReadFrame(Stream stream)
    {
        var head = new byte[4];
        if (!ReadExactly(stream, head)) return null;
        var length = BinaryPrimitives.ReadInt32BigEndian(head);
        if (length < 4) throw new IOException("Bad frame length " + length);
        var body = new byte[length - 4];
        if (!ReadExactly(stream, body)) throw new IOException("Connection closed inside a frame.");
        return body;
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) { if (read == 0) return false; throw new IOException("Connection closed."); }
            read += n;
        }
        return true;
    }

    public static Request ParseRequest(byte[] body)
    {
        var r = new Reader(body);
        var streamId = r.Int32();
        var service = r.Text(r.Byte());
        var name = r.Text(r.Byte());
        var fields = r.Text(r.UInt16());
        var conditions = r.Text(r.UInt16());
        var data = r.Remaining > 0 ? ReadTable(r) : null;
        return new Request(streamId, service, name,
            fields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), conditions, data);
    }

    /// <summary>A response frame: stream id, code (with format), error text when the error bit is set, payload.</summary>
    public static byte[] Response(int streamId, long code, string error, byte[] payload)
    {
        var w = new Writer();
        w.Int32(0);
        w.Int32(streamId);
        w.Int64(code);
        if ((code & ErrorBit) != 0) w.Text16(error ?? string.Empty);
        if (payload != null) w.Bytes(payload);
        var frame = w.ToArray();
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length);
        return frame;
    }

    public static byte[] Error(int streamId, int errorCode, string text)
        => Response(streamId, StreamEnd | ErrorBit | ((long)(errorCode & 0xFFFFF) << 8), text, null);

    public static byte[] Table(IReadOnlyList<object[]> rows, int columns)
    {
        var w = new Writer();
        w.Int32(rows.Count);
        w.Int32(columns);
        foreach (var row in rows)
            for (var c = 0; c < columns; c++)
                WriteValue(w, c < row.Length ? row[c] : null);
        return w.ToArray();
    }

    private static void WriteValue(Writer w, object value)
    {
        switch (value)
        {
            case null: w.Byte(0); break;
            case Reset: w.Byte(33); break;
            case double d: w.Byte(1); w.Int64(BitConverter.DoubleToInt64Bits(d)); break;
            case int i: w.Byte(3); w.Int32(i); break;
            case long l: w.Byte(4); w.Int64(l); break;
            case bool b: w.Byte(29); w.Byte(b ? (byte)1 : (byte)0); break;
            case DateOnly date: w.Byte(13); w.Int32(date.DayNumber); break;
            case DateTime dt: w.Byte(31); w.Int64(dt.Ticks); break;
            case string s:
                var bytes = Encoding.UTF8.GetBytes(s);
                if (bytes.Length <= ushort.MaxValue) { w.Byte(10); w.UInt16(bytes.Length); }
                else { w.Byte(11); w.Int32(bytes.Length); }
                w.Bytes(bytes);
                break;
            default: throw new NotSupportedException(value.GetType().Name);
        }
    }

    /// <summary>Reads a GV5 table (the data block of an upload): the value kinds the client writes.</summary>
    private static object[][] ReadTable(Reader r)
    {
        var rows = r.Int32();
        var columns = r.Int32();
        var table = new object[rows][];
        for (var i = 0; i < rows; i++)
        {
            table[i] = new object[columns];
            for (var c = 0; c < columns; c++)
                table[i][c] = ReadValue(r);
        }
        return table;
    }

    private static object ReadValue(Reader r)
    {
        var marker = r.Byte();
        switch (marker)
        {
            case 0: return null;
            case 33: return Reset.Value;
            case 1: return BitConverter.Int64BitsToDouble(r.Int64());
            case 2: return (long)(short)r.UInt16();
            case 3: return (long)r.Int32();
            case 4: return r.Int64();
            case 8: { var code = r.Byte(); return Price(r.Int64(), code); }
            case 10: return r.Text(r.UInt16());
            case 11: return r.Text(r.Int32());
            case 13: return DateOnly.FromDayNumber(r.Int32());
            case 29: return r.Byte() != 0;
            case 31: return new DateTime(r.Int64());
            default: throw new NotSupportedException($"GV5 value type {marker} in a data block.");
        }
    }

    private static double Price(long raw, byte code) => code >= 1 && code <= 10 ? raw / Math.Pow(10, code) : raw;

    private sealed class Reader(byte[] data)
    {
        private int _at;
        public int Remaining => data.Length - _at;
        private ReadOnlySpan<byte> Take(int n) { if (n < 0 || n > Remaining) throw new IOException("Truncated request."); var s = data.AsSpan(_at, n); _at += n; return s; }
        public byte Byte() => Take(1)[0];
        public int UInt16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
        public int Int32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
        public long Int64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));
        public string Text(int n) => Encoding.UTF8.GetString(Take(n));
    }

    private sealed class Writer
    {
        private readonly MemoryStream _s = new();
        private readonly byte[] _b = new byte[8];
        public void Byte(byte b) => _s.WriteByte(b);
        public void UInt16(int v) { BinaryPrimitives.WriteUInt16BigEndian(_b, (ushort)v); _s.Write(_b, 0, 2); }
        public void Int32(int v) { BinaryPrimitives.WriteInt32BigEndian(_b, v); _s.Write(_b, 0, 4); }
        public void Int64(long v) { BinaryPrimitives.WriteInt64BigEndian(_b, v); _s.Write(_b, 0, 8); }
        public void Bytes(byte[] b) => _s.Write(b, 0, b.Length);
        public void Text16(string s) { var b = Encoding.UTF8.GetBytes(s); UInt16(b.Length); Bytes(b); }
        public byte[] ToArray() => _s.ToArray();
    }
}
