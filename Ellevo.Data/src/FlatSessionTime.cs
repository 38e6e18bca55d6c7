/*
 * Flattens a session's filters into merged minute ranges on a one-week axis, each day adding
 * MinutesPerDay to the offset, and answers whether a date falls in a range or where the next or
 * previous allowed time lies. CheckValidDate, GetNextDate and GetPreviousDate share the _index
 * cursor and leave it on the span last examined, so a query on a nearby time starts its search
 * close by and each call depends on where earlier calls left it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;

namespace Ellevo.Data
{
    public class FlatSessionTime
    {
        private readonly Guid _id;
        private List<WeekSpan> _spans;
        private int _index;

        public Guid Id { get { return _id; } }

        private class WeekSpan
        {
            public int End { get; set; }
            public int Start { get; set; }
        }

        public FlatSessionTime(SessionTime session)
        {
            _id = session.Id;

            _spans = new List<WeekSpan>();

            // Spans are minutes from the week's start: a filter with EndTime 600 and Duration 120
            // on the day at offset 1440 becomes 1920 to 2040, and a Duration larger than EndTime
            // gives a Start before that day's offset.
            var minutes = 0;
            foreach (var day in DaysOfWeekHelpers.GetDaysOfWeek())
            {
                foreach (var filter in session.Filters.Where(f => f.Days.HasFlag(day)).OrderBy(f => f.EndTime - f.Duration))
                {
                    var span = new WeekSpan()
                    {
                        Start = minutes + filter.EndTime - filter.Duration,
                        End = minutes + filter.EndTime
                    };

                    _spans.Add(span);
                }

                minutes += SessionFilter.MinutesPerDay;
            }

            // Merges a span into the one before it when they overlap, keeping the larger End, and
            // i-- compares the merged span with its new neighbour; [540, 720] and [700, 900]
            // become [540, 900], while spans that only touch stay apart.
            for (int i = 0; i < _spans.Count - 1; i++)
            {
                var current = _spans[i];
                var next = _spans[i + 1];
                if (current.End > next.Start)
                {
                    _spans[i].End = Math.Max(current.End, next.End);
                    _spans.RemoveAt(i + 1);
                    i--;
                }
            }
        }

        /// <summary>
        /// True for a session with no spans. Otherwise the cursor steps forward past spans that end
        /// earlier and back past spans that start later, until the minute lies in a span, in the
        /// gap before one, or the walk leaves the list.
        /// </summary>
        public bool CheckValidDate(DateTime dt)
        {
            if (_spans.Count == 0) return true;

            // With spans [540, 1020] and [1980, 2460], Monday 08:00 gives 1 * 1440 + 480 = 1920,
            // which passes the first span, lies before the second and after the first's End, so
            // the result is false.
            int current = (int)dt.DayOfWeek * SessionFilter.MinutesPerDay + (int)dt.TimeOfDay.TotalMinutes;

            do
            {
                var span = _spans[_index];
                if (current <= span.End)
                {
                    if (current >= span.Start)
                    {
                        return true;
                    }

                    // the date lies in the gap between the previous span and
                    // this one, no need to process beyond this
                    if (_index > 0 && current > _spans[_index - 1].End)
                    {
                        return false;
                    }

                    _index--;
                }
                else
                {
                    _index++;
                }
            } while (_index >= 0 && _index < _spans.Count);

            // After the walk leaves the list the cursor is clamped back into range so the next
            // call can index _spans.
            _index = Math.Min(Math.Max(_index, 0), _spans.Count - 1);

            return false;
        }

        /// <summary>
        /// Moves dt forward by addition and returns it if valid; otherwise returns the earliest
        /// time in the first span at or after that minute that is a whole number of addition steps
        /// later, going on to next week's spans when the list runs out. addition must be nonzero on
        /// this path, since it is a divisor.
        /// </summary>
        public DateTime GetNextDate(DateTime dt, int addition)
        {
            dt = dt.AddMinutes(addition);
            if (CheckValidDate(dt))
            {
                return dt;
            }

            int current = (int)dt.DayOfWeek * SessionFilter.MinutesPerDay + (int)dt.TimeOfDay.TotalMinutes;
            bool wrappedAround = false;

            while (true)
            {
                var span = _spans[_index];
                if (!wrappedAround && current > span.End)
                {
                    _index++;
                }
                else
                {
                    int goalStart = span.Start - current;
                    // Rounds the distance to Start up to a multiple of addition: with current
                    // 1920, Start 1980 and addition 25, the distance 60 leaves remainder 10, so 15
                    // minutes are added and dt moves 75 minutes, if Start + 15 still lies within
                    // the span.
                    int indexChange = goalStart % addition == 0 ? 0 : addition - (goalStart % addition);

                    if (span.Start + indexChange <= span.End)
                    {
                        return dt.AddMinutes(goalStart + indexChange);
                    }

                    _index++;
                }

                if (_index >= _spans.Count)
                {
                    _index = 0;
                    wrappedAround = true;
                    // Past the last span the search restarts at the first, treated as next week's:
                    // MinutesPerWeek is taken off current so distances stay positive, and the End
                    // check is skipped from then on.
                    current -= SessionFilter.MinutesPerWeek;
                }
            }
        }

        /// <summary>
        /// Mirror of GetNextDate: moves dt back by addition and, if that is not valid, returns the
        /// latest time in an earlier span that is a whole number of addition steps before it,
        /// adding MinutesPerWeek to current when wrapping to the last span.
        /// </summary>
        public DateTime GetPreviousDate(DateTime dt, int addition)
        {
            dt = dt.AddMinutes(-addition);
            if (CheckValidDate(dt))
            {
                return dt;
            }

            int current = (int)dt.DayOfWeek * SessionFilter.MinutesPerDay + (int)dt.TimeOfDay.TotalMinutes;
            bool wrappedAround = false;

            while (true)
            {
                var span = _spans[_index];
                if (!wrappedAround && current < span.End)
                {
                    _index--;
                }
                else
                {
                    // Distance back to the span's End: with current 1920, End 1020 and addition 15
                    // it is 900, already a multiple, so dt moves back 900 minutes.
                    int goalEnd = -(span.End - current);
                    int indexChange = goalEnd % addition == 0 ? 0 : addition - (goalEnd % addition);

                    if (span.End - indexChange >= span.Start)
                    {
                        return dt.AddMinutes(-(goalEnd + indexChange));
                    }

                    _index--;
                }

                if (_index < 0)
                {
                    _index = _spans.Count - 1;
                    wrappedAround = true;
                    current += SessionFilter.MinutesPerWeek;
                }
            }
        }
    }
}
