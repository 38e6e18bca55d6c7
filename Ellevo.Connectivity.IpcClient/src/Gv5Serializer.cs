/*
 * Reads and writes GV5 tables: Int32 rows, Int32 columns, for GV6 one name per column
 * (UInt16 length + UTF-8), then row by row one value per column, each a one-byte type marker
 * (see Gv5FieldType) and its data, big-endian. The wire protocol in the README lists the layouts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class Gv5Serializer
    {
        private static readonly Encoding __utf16 = new UnicodeEncoding(bigEndian: true, byteOrderMark: false);

        public static BinaryPayload ReadTable(ref BigEndianReader reader, bool withColumnNames)
        {
            var rows = reader.ReadInt32();
            var columns = reader.ReadInt32();

            if (rows < 0 || columns < 0)
                throw new BigEndianReaderException("Negative table size.");

            string[] names = null;
            if (withColumnNames)
            {
                names = new string[columns];
                for (var i = 0; i < columns; i++)
                    names[i] = reader.ReadString(reader.ReadUInt16(), Encoding.UTF8);
            }

            var data = new FieldValue[checked(rows * columns)];
            for (var i = 0; i < data.Length; i++)
                data[i] = ReadValue(ref reader);

            return names == null ? new BinaryPayload(rows, columns, data) : new BinaryPayload(rows, columns, data, names);
        }

        public static FieldValue ReadValue(ref BigEndianReader reader)
        {
            var marker = reader.ReadByte();
            switch (marker)
            {
                case 0: return FieldValueConstants.Empty;
                case 1: return new FieldValue(reader.ReadDouble());
                case 2: return new FieldValue(reader.ReadInt16());
                case 3: return new FieldValue(reader.ReadInt32());
                case 4: return new FieldValue(reader.ReadInt64());
                case 5: { var code = (PriceBaseCode)reader.ReadByte(); return new FieldValue(reader.ReadInt32(), code); }
                case 6: { var code = (PriceBaseCode)reader.ReadByte(); return new FieldValue((uint)reader.ReadInt32(), code); }
                case 8: { var code = (PriceBaseCode)reader.ReadByte(); return new FieldValue(reader.ReadInt64(), code); }
                case 10: return new FieldValue(reader.ReadString(reader.ReadUInt16(), Encoding.UTF8));
                case 11: return new FieldValue(reader.ReadString(ReadCount(ref reader), Encoding.UTF8));
                case 12: return new FieldValue(reader.ReadString(ReadCount(ref reader), __utf16));
                case 13: return new FieldValue(new Date(reader.ReadInt32()));
                case 14: return new FieldValue(ReadTime(ref reader));
                case 15: return new FieldValue(reader.ReadBytes(ReadCount(ref reader)));
                case 16: return new FieldValue(new CompressedString(Unzip(reader.ReadBytes(ReadCount(ref reader)))));
                case 18: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => r.ReadInt16()));
                case 19: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => r.ReadInt32()));
                case 20: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => r.ReadInt64()));
                case 21: { var code = (PriceBaseCode)reader.ReadByte(); return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => (long)r.ReadInt32()), code); }
                case 22: { var code = (PriceBaseCode)reader.ReadByte(); return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => (long)(uint)r.ReadInt32()), code); }
                case 23: { var code = (PriceBaseCode)reader.ReadByte(); return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => r.ReadInt64()), code); }
                case 25: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => r.ReadString(r.ReadUInt16(), Encoding.UTF8)));
                case 27: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => new Date(r.ReadInt32())));
                case 28: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => ReadTime(ref r)));
                case 29: return reader.ReadByte() != 0 ? FieldValueConstants.True : FieldValueConstants.False;
                case 30: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => ReadBool(ref r)));
                case 31: return new FieldValue(new DateTime(reader.ReadInt64()));
                case 32: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => new DateTime(r.ReadInt64())));
                case 33: return FieldValueConstants.Reset;
                case 34: return new FieldValue(ReadAnnualDate(ref reader));
                case 35: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => ReadAnnualDate(ref r)));
                case 36: return FieldValue.FromArray(ReadArray(ref reader, (ref BigEndianReader r) => Unzip(r.ReadBytes(ReadCount(ref r)))));
                default: throw new BigEndianReaderException($"Unknown GV5 value type {marker} ({Gv5FieldType.NameOf(marker)}).");
            }
        }

        private delegate T ElementReader<T>(ref BigEndianReader reader);

        private static T[] ReadArray<T>(ref BigEndianReader reader, ElementReader<T> read)
        {
            var values = new T[ReadCount(ref reader)];
            for (var i = 0; i < values.Length; i++)
                values[i] = read(ref reader);
            return values;
        }

        private static int ReadCount(ref BigEndianReader reader)
        {
            var count = reader.ReadInt32();
            if (count < 0 || count > reader.BytesRemaining)
                throw new BigEndianReaderException("Invalid length.");
            return count;
        }

        private static TimeOfDay ReadTime(ref BigEndianReader reader)
        {
            var milliseconds = reader.ReadInt32();
            return milliseconds < 0 ? FieldValueConstants.TimeOfDayNullMarker : new TimeOfDay(milliseconds * TimeSpan.TicksPerMillisecond);
        }

        private static AnnualDate ReadAnnualDate(ref BigEndianReader reader)
        {
            var month = reader.ReadByte();
            var day = reader.ReadByte();
            return month == 0 ? FieldValueConstants.AnnualDateNullMarker : new AnnualDate(month, day);
        }

        private static bool? ReadBool(ref BigEndianReader reader)
        {
            var value = reader.ReadByte();
            return value == 0xFF ? (bool?)null : value != 0;
        }

        private static string Unzip(byte[] bytes)
        {
            using (var input = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (var text = new StreamReader(input, Encoding.UTF8))
                return text.ReadToEnd();
        }

        private static byte[] Zip(string text)
        {
            var output = new MemoryStream();
            using (var zip = new GZipStream(output, CompressionLevel.Fastest))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                zip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        public static void WriteTable(BigEndianWriter writer, FieldValue[,] values)
        {
            var rows = values.GetLength(0);
            var columns = values.GetLength(1);

            writer.WriteInt32(rows);
            writer.WriteInt32(columns);

            for (var row = 0; row < rows; row++)
                for (var column = 0; column < columns; column++)
                    WriteValue(writer, values[row, column]);
        }

        public static void WriteValue(BigEndianWriter writer, FieldValue value)
        {
            var hasMore = false;
            switch (value.Type)
            {
                case FieldType.Empty: writer.WriteByte(0); break;
                case FieldType.Reset: writer.WriteByte(33); break;
                case FieldType.Double: writer.WriteByte(1); writer.WriteDouble(value.ToDoubleDirect()); break;
                case FieldType.Int16: writer.WriteByte(2); writer.WriteInt16(value.ToInt16Direct()); break;
                case FieldType.Integer: writer.WriteByte(3); writer.WriteInt32(value.ToIntDirect()); break;
                case FieldType.Int64:
                case FieldType.UInt32: writer.WriteByte(4); writer.WriteInt64(value.ToInt64Direct()); break;
                case FieldType.PbcValue: writer.WriteByte(8); writer.WriteByte((byte)value.ToPriceCode().GetValueOrDefault()); writer.WriteInt64(value.ToPbcValueDirect()); break;
                case FieldType.String: writer.WriteByte(11); writer.WriteCountedBytes(Encoding.UTF8.GetBytes(value.ToStringDirect())); break;
                case FieldType.CompressedString: writer.WriteByte(16); writer.WriteCountedBytes(Zip(value.ToStringDirect())); break;
                case FieldType.Date: writer.WriteByte(13); writer.WriteInt32(value.ToDateDirect().Value); break;
                case FieldType.Time: writer.WriteByte(14); WriteTime(writer, value.ToTimeOfDayDirect()); break;
                case FieldType.DateTime: writer.WriteByte(31); writer.WriteInt64(value.ToDateTimeDirect().Ticks); break;
                case FieldType.MonthDay: writer.WriteByte(34); WriteAnnualDate(writer, value.ToAnnualDateDirect()); break;
                case FieldType.Bool: writer.WriteByte(29); writer.WriteByte(value.ToBoolDirect() == true ? (byte)1 : (byte)0); break;
                case FieldType.Blob: writer.WriteByte(15); writer.WriteCountedBytes(value.ToBlob()); break;
                case FieldType.Int16Array: WriteArray(writer, 18, value, i => writer.WriteInt16(value.ToInt16Direct(i, ref hasMore))); break;
                case FieldType.IntArray: WriteArray(writer, 19, value, i => writer.WriteInt32(value.ToIntDirect(i, ref hasMore))); break;
                case FieldType.Int64Array: WriteArray(writer, 20, value, i => writer.WriteInt64(value.ToInt64Direct(i, ref hasMore))); break;
                case FieldType.PbcValueArray:
                    writer.WriteByte(23);
                    writer.WriteByte((byte)value.ToPriceCode().GetValueOrDefault());
                    WriteArray(writer, null, value, i => writer.WriteInt64(value.ToPbcValueDirect(i, ref hasMore)));
                    break;
                case FieldType.StringArray:
                    WriteArray(writer, 25, value, i =>
                    {
                        var bytes = Encoding.UTF8.GetBytes(value.ToStringDirect(i, ref hasMore) ?? string.Empty);
                        writer.WriteInt16((short)bytes.Length);
                        writer.WriteBytes(bytes);
                    });
                    break;
                case FieldType.DateArray: WriteArray(writer, 27, value, i => writer.WriteInt32(value.ToDateDirect(i, ref hasMore).Value)); break;
                case FieldType.TimeArray: WriteArray(writer, 28, value, i => WriteTime(writer, value.ToTimeOfDayDirect(i, ref hasMore))); break;
                case FieldType.BoolArray: WriteArray(writer, 30, value, i => writer.WriteByte(value.ToBoolDirect(i, ref hasMore) is bool b ? (byte)(b ? 1 : 0) : (byte)0xFF)); break;
                case FieldType.DateTimeArray: WriteArray(writer, 32, value, i => writer.WriteInt64(value.ToDateTimeDirect(i, ref hasMore).Ticks)); break;
                case FieldType.MonthDayArray: WriteArray(writer, 35, value, i => WriteAnnualDate(writer, value.ToAnnualDateDirect(i, ref hasMore))); break;
                default: throw new NotSupportedException($"A {value.Type} value has no GV5 encoding.");
            }
        }

        private static void WriteArray(BigEndianWriter writer, byte? marker, FieldValue value, Action<int> writeElement)
        {
            if (marker.HasValue)
                writer.WriteByte(marker.Value);
            writer.WriteInt32(value.Length);
            for (var i = 0; i < value.Length; i++)
                writeElement(i);
        }

        private static void WriteTime(BigEndianWriter writer, TimeOfDay time)
            => writer.WriteInt32(time == FieldValueConstants.TimeOfDayNullMarker ? -1 : (int)(time.Ticks / TimeSpan.TicksPerMillisecond));

        private static void WriteAnnualDate(BigEndianWriter writer, AnnualDate date)
        {
            var isNull = date == FieldValueConstants.AnnualDateNullMarker;
            writer.WriteByte(isNull ? (byte)0 : (byte)date.Month);
            writer.WriteByte(isNull ? (byte)0 : (byte)date.Day);
        }
    }
}
