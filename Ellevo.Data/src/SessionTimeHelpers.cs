/*
 * Extension methods that test a date against a session's filters, build a FlatSessionTime, and
 * move each filter's end time and days between a time zone and UTC. The conversions keep every
 * filter's Duration and return a new CustomSessionTime with the session's Name and Id.
 */
using System;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    public static class SessionTimeHelpers
    {
        /// <summary>
        /// True when there are no filters. A time up to EndTime needs the date's own day in Days; a
        /// later time on a filter with negative start belongs to the next day's window. EndTime 60
        /// and Duration 120 give start -60, so Monday 23:30, minute 1410, passes when Tuesday is in
        /// Days, since 1410 &gt;= 1380.
        /// </summary>
        public static bool CheckValidDate(this SessionTime session, DateTime dt)
        {
            if (session.Filters.IsEmpty()) return true;

            var dtTime = (int)dt.TimeOfDay.TotalMinutes;

            foreach (var filter in session.Filters)
            {
                var start = filter.EndTime - filter.Duration;
                if (dtTime <= filter.EndTime)
                {
                    var filtertOFWeek = dt.DayOfWeek.ToDaysOfWeek();
                    if (dtTime >= start && filter.Days.HasFlag(filtertOFWeek))
                    {
                        return true;
                    }
                }
                else if (start < 0)
                {
                    var filtertOFWeek = dt.AddDays(1.0).DayOfWeek.ToDaysOfWeek();
                    var nextStart = SessionFilter.MinutesPerDay + start;
                    if (dtTime >= nextStart && filter.Days.HasFlag(filtertOFWeek))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        public static bool CheckValidTimeSpan(this SessionTime session, TimeSpan span)
        {
            if (session.Filters.IsEmpty()) return true;


            return false;
        }
        /// <summary>
        /// Each call builds a new FlatSessionTime with its cursor on the first span.
        /// </summary>
        public static FlatSessionTime ToFlatSession(this SessionTime session)
        {
            return new FlatSessionTime(session);
        }

        public static CustomSessionTime ConvertToZone(this SessionTime session, TimeZoneInfo info)
        {
            var filters = session.Filters.Select(f => ConvertFilterToZone(f, info)).ToList();
            return new CustomSessionTime(session.Name, filters, session.Id);
        }

        public static CustomSessionTime ConvertToUtc(this SessionTime session, TimeZoneInfo info)
        {
            var filters = session.Filters.Select(f => ConvertFilterToUtc(f, info)).ToList();
            return new CustomSessionTime(session.Name, filters, session.Id);
        }

        /// <summary>
        /// Places EndTime on today's UTC date, so today's offset is the one applied. If the day
        /// changes, Days shifts with the flag true when the zone's date is later: EndTime 1380 in a
        /// zone two hours ahead becomes 60, shifted that way.
        /// </summary>
        private static SessionFilter ConvertFilterToZone(SessionFilter filter, TimeZoneInfo info)
        {
            var currentTimeUtc = DateTime.UtcNow.Date.AddMinutes(filter.EndTime);
            var currentTimeTarget = TimeZoneInfo.ConvertTime(currentTimeUtc, info);
            var endTime = (int)currentTimeTarget.TimeOfDay.TotalMinutes;
            var isShifted = currentTimeUtc.Day != currentTimeTarget.Day;
            var dayOfWeek = isShifted ? filter.Days.ShiftWithWrapAround(currentTimeTarget.Date > currentTimeUtc.Date) : filter.Days;

            return new SessionFilter(endTime, filter.Duration, dayOfWeek);
        }

        /// <summary>
        /// EndTime is placed on today's date in the source zone and converted to UTC; the flag is
        /// true when the UTC date is later, so EndTime 60 two hours ahead becomes 1380 with the
        /// flag false.
        /// </summary>
        private static SessionFilter ConvertFilterToUtc(SessionFilter filter, TimeZoneInfo info)
        {
            var currentTimeSource = TimeZoneInfo.ConvertTime(DateTime.UtcNow, info).Date.AddMinutes(filter.EndTime);
            var currentTimeUtc = TimeZoneInfo.ConvertTimeToUtc(currentTimeSource, info);
            var endTime = (int)currentTimeUtc.TimeOfDay.TotalMinutes;
            var isShifted = currentTimeUtc.Day != currentTimeSource.Day;
            var dayOfWeek = isShifted ? filter.Days.ShiftWithWrapAround(currentTimeSource.Date < currentTimeUtc.Date) : filter.Days;

            return new SessionFilter(endTime, filter.Duration, dayOfWeek);
        }
    }
}
