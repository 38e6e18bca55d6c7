/*
 * Keeps a typed chat attachment whose payload is either a byte array or a string, converting
 * between the two with ASCII encoding when asked. Equality uses the type text and object.Equals on
 * the payload, so two distinct byte arrays with the same content are unequal. Ordering sorts by
 * type ordinally, then by payload.
 */
using System;
using System.Text;

namespace Ellevo.Data
{
    public struct ChatMessageAttachment : IEquatable<ChatMessageAttachment>, IComparable<ChatMessageAttachment>
    {
        /// <summary>
        /// Holds the byte[] or string given to a constructor; only a default instance leaves it
        /// null.
        /// </summary>
        private readonly object? _data;

        public string Type { get; }

        public ChatMessageAttachment(string type, byte[]? data)
        {
            if (type==null) throw new ArgumentNullException("type", "Attachment type must be specified.");
            if (data==null) throw new ArgumentNullException("data", "Invalid attachment.");

            // Interning lets attachments with the same type name share one string instance.
            Type = string.Intern(type);
            _data = data;
        }

        public ChatMessageAttachment(string type, string? data)
        {
            if (type==null) throw new ArgumentNullException("type", "Attachment type must be specified.");
            if (data==null) throw new ArgumentNullException("data", "Invalid attachment.");

            Type = string.Intern(type);
            _data = data;
        }

        /// <summary>
        /// Returns a byte payload as is, or encodes a string payload as ASCII; a default instance
        /// yields null.
        /// </summary>
        public byte[]? GetBytes() => _data as byte[] ?? AsBytes((string?)_data);

        public string? GetString() => _data as string ?? AsString((byte[]?)_data);

        public bool Equals(ChatMessageAttachment other) => string.Equals(Type, other.Type) && Equals(_data, other._data);

        public override bool Equals(object? obj) => obj is ChatMessageAttachment && Equals((ChatMessageAttachment)obj);

        private static int CompareData(object? x, object? y)
        {
            if (x == null)
            {
                if (y != null) return -1;
                return 0;
            }

            if (y == null) return 1;

            // A string sorts after a byte array, because y as string is then null and
            // CompareOrdinal puts any string after null; the check below returns the mirror result
            // of -1.
            if (x is string stringX)
            {
                return string.CompareOrdinal(stringX, y as string);
            }
            
            if (y is string)
                return -1;
            
            return (x?.GetHashCode() ?? 0) - (y?.GetHashCode() ?? 0);
        }

        public int CompareTo(ChatMessageAttachment other)
        {
            var result = string.CompareOrdinal(Type, other.Type);
            if (result == 0)
                result = CompareData(_data, other._data);
            return result;
        }

        public override int GetHashCode() => QuadeRex.HashCodeUtils.Combine(Type, _data);

        /// <summary>
        /// Gives null for null input, and also when encoding throws, since the catch discards the
        /// exception.
        /// </summary>
        private static byte[]? AsBytes(string? data)
        {
            if (data != null)
            {
                try
                {
                    return Encoding.ASCII.GetBytes(data);
                }
                catch { }
            }
            return null;
        }
        private static string? AsString(byte[]? data)
        {
            if (data != null)
            {
                try
                {
                    return Encoding.ASCII.GetString(data);
                }
                catch { }
            }
            return null;
        }
    }
}
