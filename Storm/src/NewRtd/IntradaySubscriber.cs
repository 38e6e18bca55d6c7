/*
 * Value key pairing a date with a topic id. It sorts by date and then by topic id, and equality
 * and hashing use both fields. Two topics subscribed at the same date therefore stay distinct.
 */
using System;
using QuadeRex;

namespace Storm.NewRtd
{
    internal readonly struct IntradaySubscriber : IEquatable<IntradaySubscriber>, IComparable<IntradaySubscriber>
    {
        public readonly DateTime Date;
        public readonly int TopicId;

        public IntradaySubscriber(DateTime date, int topicId)
        {
            Date = date;
            TopicId = topicId;
        }

        /// <summary>
        /// Topic id only breaks ties: (09:00, 7) sorts after (09:00, 5) but before (10:00, 1).
        /// </summary>
        public int CompareTo(IntradaySubscriber other)
        {
            int compare = Date.CompareTo(other.Date);
            if (compare == 0)
            {
                return TopicId.CompareTo(other.TopicId);
            }
            return compare;
        }

        public override string ToString()
        {
            return $"IS({this.Date},{this.TopicId})";
        }

        public override int GetHashCode()
        {
            // Hashes both fields, so values that are equal by Equals also get equal hash codes.
            return HashCodeUtils.Combine(Date.GetHashCode(), TopicId);
        }

        public override bool Equals(object obj)
        {
            if (obj is IntradaySubscriber other)
            {
                return Equals(in other);
            }

            return false;
        }

        public bool Equals(IntradaySubscriber other)
        {
            return Equals(in other);
        }
        /// <summary>
        /// Both other Equals overloads route here. Taking the struct by in-reference avoids copying
        /// it.
        /// </summary>
        public bool Equals(in IntradaySubscriber other)
        {
            return Date == other.Date && TopicId == other.TopicId;
        }
    }
}
