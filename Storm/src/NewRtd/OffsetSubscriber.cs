/*
 * Value pair of a topic id and an offset. It sorts by offset and then by topic id, and equality
 * and hashing use both fields. Unlike OffsetKey, the offset is stored as given, keeping its sign.
 */
using QuadeRex;
using System;

namespace Storm.NewRtd
{
    internal readonly struct OffsetSubscriber : IEquatable<OffsetSubscriber>, IComparable<OffsetSubscriber>
    {
        public readonly int TopicId;
        public readonly int Offset;

        public OffsetSubscriber(int topicId, int offset)
        {
            TopicId = topicId;
            Offset = offset;
        }

        public override bool Equals(object obj)
        {
            if (obj is OffsetSubscriber other)
            {
                return Equals(in other);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(TopicId, Offset);
        }

        /// <summary>
        /// Offset leads the order: (topicId 9, offset 1) sorts before (topicId 2, offset 3), and
        /// equal offsets order by topic id.
        /// </summary>
        public int CompareTo(OffsetSubscriber other)
        {
            int compare = Offset.CompareTo(other.Offset);
            if (compare == 0)
            {
                return TopicId.CompareTo(other.TopicId);
            }
            return compare;
        }

        public bool Equals(OffsetSubscriber other)
        {
            return Equals(in other);
        }

        public bool Equals(in OffsetSubscriber other)
        {
            return TopicId == other.TopicId && Offset == other.Offset;
        }

        public override string ToString()
        {
            // Prints topic id first, e.g. "4 - 2" for topic 4 at offset 2.
            return $"{TopicId} - {Offset}";
        }
    }
}
