/*
 * Packs a request number and a channel into one int. This keeps the same request apart across
 * channels while it is still compared, sorted and hashed as an (ID, channel) pair.
 */
using System;
using QuadeRex;

// ReSharper disable InconsistentNaming

namespace Storm
{
    public readonly struct RequestID : IComparable<RequestID>, IEquatable<RequestID>
    {
        private readonly int _request;

        private const int __idMask = (16777215);  // 2^24 - 1

        /// <summary>
        /// Channel values run from 0 to 4; Out is the one Make uses.
        /// </summary>
        public enum KnownChannels : byte
        {
            Out = 0,
            PreviousDateDecorator,
            NextDateDecorator,
            InterpolateDateDecorator,
            CombinedDates,
        }

        /// <summary>
        /// The channel fills the top 8 bits and the id the low 24. Example: id 5 with channel 2
        /// gives 5 | (2 &lt;&lt; 24) = 33554437, which reads back as ID 5 and Channel 2.
        /// </summary>
        public RequestID(int id, byte channel)
        {
            _request = (id | (channel << 24));
        }

        public static RequestID Make(int id)
        {
            return new RequestID(id, (byte)KnownChannels.Out);
        }

        /// <summary>
        /// Only the low 24 bits count as the ID, so the values range from 0 to 16777215.
        /// </summary>
        public int ID => _request & __idMask;

        /// <summary>
        /// For channels 128 to 255 the packed int is negative and the shift sign-extends, but the
        /// byte cast keeps just the channel bits.
        /// </summary>
        public byte Channel => (byte)(_request >> 24);

        public RequestID(int id, KnownChannels channel) : this(id, (byte)channel)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj is RequestID req)
            {
                return Equals(req);
            }

            return false;
        }

        /// <summary>
        /// Compares the whole packed value, so two IDs with the same number on different channels
        /// are different keys.
        /// </summary>
        public bool Equals(RequestID other)
        {
            return _request == other._request;
        }

        /// <summary>
        /// Sorts by ID first and uses Channel only to break ties, so all channels of one request
        /// sort next to each other.
        /// </summary>
        public int CompareTo(RequestID other)
        {
            var compare = ID.CompareTo(other.ID);
            if (compare != 0)
            {
                return compare;
            }

            return Channel.CompareTo(other.Channel);
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(ID, Channel);
        }

        /// <summary>
        /// Formats as ID:Channel, for example 5:2.
        /// </summary>
        public override string ToString()
        {
            return $"{ID}:{Channel}";
        }

        public static bool operator ==(RequestID l, RequestID r)
        {
            return l.Equals(r);
        }

        public static bool operator !=(RequestID l, RequestID r)
        {
            return !l.Equals(r);
        }

        public static bool operator <(RequestID left, RequestID right)
        {
            return left.CompareTo(right) < 0;
        }

        public static bool operator <=(RequestID left, RequestID right)
        {
            return left.CompareTo(right) <= 0;
        }

        public static bool operator >(RequestID left, RequestID right)
        {
            return left.CompareTo(right) > 0;
        }

        public static bool operator >=(RequestID left, RequestID right)
        {
            return left.CompareTo(right) >= 0;
        }
    }
}
