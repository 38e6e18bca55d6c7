/*
 * Describes one daily time window as an end minute of the day and a duration in minutes, together
 * with a DaysOfWeek set. StartTime is derived from both and wrapped into the day; setting EndTime
 * keeps the current start by recomputing the duration, and setting StartTime changes only the
 * duration. Filters compare and hash by end, duration and days, and round-trip through a
 * SessionFilter XML element with three integer attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using QuadeRex;

namespace Ellevo.Data
{
    public class SessionFilter : IEquatable<SessionFilter>, ICloneable<SessionFilter>
    {
        private DaysOfWeek _days;
        /// <summary>
        /// One proxy for each day in DaysList, each pointing back to this filter.
        /// </summary>
        private IEnumerable<DaysOfWeekProxy> _daysProxy;
        private int _endTime;
        private int _duration;
        private static IEnumerable<DaysOfWeek> _daysList = null;

        public const string FilterTag = "SessionFilter";
        public const string EndTimeTag = "EndTime";
        public const string DurationTag = "Duration";
        public const string DaysTag = "Days";

        /// <summary>
        /// The EndTime setter runs first and sets a duration of its own, which the Duration
        /// assignment then replaces, so the stored values end up as passed in.
        /// </summary>
        public SessionFilter(int endTime, int duration, DaysOfWeek days)
        {
            EndTime = endTime;
            Duration = duration;
            Days = days;
        }

        public static int MinutesPerDay { get { return 24 * 60; } }
        public static int MinutesPerWeek { get { return MinutesPerDay * 7; } }

        /// <summary>
        /// Built anew on each read: ends at the current local minute of the day, with zero
        /// duration, on Weekdays.
        /// </summary>
        public static SessionFilter Default
        {
            get
            {
                var minutes = (int)DateTime.Now.TimeOfDay.TotalMinutes;
                return new SessionFilter(minutes, 0, DaysOfWeek.Weekdays);
            }
        }

        public int EndTime
        {
            get { return _endTime; }
            // StartTime is read before _endTime is replaced, so the start stays put: StartTime 540
            // with a new EndTime 1080 gives duration 540, and StartTime 1320 with EndTime 60 wraps
            // to 1440 - 1260 = 180.
            set
            {
                if (_endTime != value)
                {
                    var tmp = value - StartTime;
                    _duration = tmp > 0 ? tmp : MinutesPerDay + tmp;
                    _endTime = value;
                }
            }
        }

        public int Duration
        {
            get { return _duration; }
            set
            {
                if (_duration != value)
                {
                    _duration = value;
                }
            }
        }

        public DaysOfWeek Days
        {
            get { return _days; }
            set
            {
                // Proxies are also built on the first assignment, while _daysProxy is still null;
                // the Select is deferred, so each enumeration of DaysProxy creates new proxy
                // objects.
                if (value != _days || _daysProxy == null)
                {
                    _days = value;
                    _daysProxy = DaysList.Select(x => new DaysOfWeekProxy(this, x));
                }
            }
        }

        public IEnumerable<DaysOfWeekProxy> DaysProxy { get { return _daysProxy; } }

        /// <summary>
        /// EndTime 60 with Duration 120 gives -60, reported as 1380; a difference of exactly 0 is
        /// reported as 1440.
        /// </summary>
        public int StartTime
        {
            get
            {
                var start = EndTime - Duration;
                return start > 0 ? start : MinutesPerDay + start;
            }
            // Wraps the same way: EndTime 60 with StartTime 1380 gives Duration 120, and a
            // StartTime equal to EndTime gives 1440.
            set
            {
                var tmp = EndTime - value;
                Duration = tmp > 0 ? tmp : MinutesPerDay + tmp;
            }
        }

        public static IEnumerable<DaysOfWeek> DaysList
        {
            get
            {
                // Built once, starting at the current culture's FirstDayOfWeek and stepping
                // through seven days with wraparound; the cached order stays the same if the
                // culture changes later.
                if (_daysList == null)
                {
                    var currentList = new List<DaysOfWeek>();
                    var currentDay = DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek;
                    for (int i = 0; i < 7; i++)
                    {
                        currentList.Add(currentDay.ToDaysOfWeek());

                        currentDay = (DayOfWeek)(((int)currentDay + 1) % 7);
                    }
                    _daysList = currentList;
                }
                return _daysList;
            }
        }

        /// <summary>
        /// Combines the same three values Equals compares, multiplying by 397 between steps;
        /// unchecked lets overflow wrap.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = EndTime.GetHashCode();
                hash = (hash * 397) ^ Duration.GetHashCode();
                hash = (hash * 397) ^ Days.GetHashCode();
                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SessionFilter);
        }

        public bool Equals(SessionFilter other)
        {
            if (other == null) return false;

            if (EndTime.Equals(other.EndTime))
            {
                if (Duration.Equals(other.Duration))
                {
                    return Days.Equals(other.Days);
                }
            }

            return false;
        }

        public SessionFilter Clone()
        {
            return new SessionFilter(EndTime, Duration, Days);
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public System.Xml.Linq.XElement GetAsXml()
        {
            return new System.Xml.Linq.XElement(FilterTag).AddAttribute(EndTimeTag, EndTime)
                                            .AddAttribute(DurationTag, Duration)
                                            .AddAttribute(DaysTag, (int)Days);
        }

        /// <summary>
        /// Returns null for an element of another name, ignoring case; the attributes are parsed as
        /// integers, Days being cast back from the number GetAsXml wrote.
        /// </summary>
        public static SessionFilter FromXml(System.Xml.Linq.XElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            if (element.Name.LocalName.Equals(FilterTag, StringComparison.InvariantCultureIgnoreCase))
            {
                var endTime = int.Parse(element.Attribute(EndTimeTag).Value);
                var duration = int.Parse(element.Attribute(DurationTag).Value);
                var days = (DaysOfWeek)int.Parse(element.Attribute(DaysTag).Value);

                return new SessionFilter(endTime, duration, days);
            }

            return null;
        }
    }

    public class DaysOfWeekProxy
    {
        public DaysOfWeekProxy(SessionFilter filter, DaysOfWeek day)
        {
            Filter = filter;
            Day = day;
        }

        public SessionFilter Filter { get; set; }
        public DaysOfWeek Day { get; set; }
    }
}
