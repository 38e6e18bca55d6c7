using System;
using System.Globalization;
using QuadeRex;
using Xunit;

namespace Storm.Tests.QuadeRex
{
    public class DateTests
    {
        [Fact]
        public void DateArithmeticCrossesMonthsAndNormalizes()
        {
            var date = new Date(2024, 2, 28);

            Assert.Equal(new Date(2024, 2, 29), date + 1);
            Assert.Equal(new Date(2024, 3, 1), date.AddDays(2));
            Assert.Equal(new DateTime(2024, 2, 28), (DateTime)date);
            Assert.Equal(DayOfWeek.Wednesday, date.DayOfWeek);
            Assert.Equal(new Date(2024, 2, 25), date.NormalizeToWeek());
            Assert.Equal(new Date(2024, 1, 1), date.NormalizeToQuarter());
            Assert.Equal(new DateTime(2024, 2, 28, 13, 30, 0), date.AddTimeOfDay(new TimeOfDay(13, 30, 0)));
            Assert.True(date < date + 1);
            Assert.Throws<OverflowException>(() => new Date(0).AddDays(-1));
        }

        [Fact]
        public void DateRangeComparesNullableEnds()
        {
            var range = DateRange.Make(new Date(2024, 3, 5), new Date(2024, 1, 10));

            Assert.Equal(new Date(2024, 1, 10), range.From);
            Assert.Equal(new DateRange(new Date(2024, 1, 10), new Date(2024, 3, 5)), range);
            Assert.NotEqual(new DateRange(new Date(2024, 1, 10), null), range);
            Assert.Throws<ArgumentException>(() => new DateRange(new Date(2024, 3, 5), new Date(2024, 1, 10)));
        }

        [Fact]
        public void DateFormatsAndParsesBack()
        {
            var culture = CultureInfo.GetCultureInfo("de-DE");
            var date = new Date(2023, 12, 31);

            Assert.Equal("31.12.2023", date.ToString(culture));
            Assert.Equal(date, Date.Parse(date.ToString(culture), culture));
            Assert.Throws<FormatException>(() => Date.Parse("31.13.2023", culture));
        }

        [Fact]
        public void AnnualDateRoundTripsThroughToAndFromString()
        {
            var leapDay = new AnnualDate(2, 29);

            var text = ToAndFromString<AnnualDate>.Format(leapDay);

            Assert.Equal(leapDay, ToAndFromString<AnnualDate>.Parse(text));
            Assert.Equal(new AnnualDate(2, 28), leapDay.EnsureNonLeap());
            Assert.Throws<FormatException>(() => ToAndFromString<AnnualDate>.Parse("02/30"));
        }

        [Fact]
        public void NullableDateTimeWithoutValueGivesNoDate()
        {
            Assert.Null(((DateTime?)null).AsDate());
            Assert.Equal(new Date(2024, 3, 8), ((DateTime?)new DateTime(2024, 3, 8, 10, 0, 0)).AsDate());
        }

        [Fact]
        public void DateStreamsStepByTheirPeriod()
        {
            var weekdays = new DailyDateStream(DaysOfWeek.Weekdays);
            var friday = new DateTime(2024, 3, 8);

            Assert.Equal(new DateTime(2024, 3, 11), weekdays.Next(friday));
            Assert.Equal(friday, weekdays.Normalize(new DateTime(2024, 3, 10)));
            Assert.Equal(new DateTime(2024, 3, 8, 10, 15, 0), new IntradayDateStream(15).Normalize(new DateTime(2024, 3, 8, 10, 29, 59)));
            Assert.Equal(new DateTime(2024, 3, 4), new WeeklyDateStream(DayOfWeek.Monday).Normalize(friday));
            Assert.Equal(DaysOfWeek.Monday | DaysOfWeek.Sunday, (DaysOfWeek.Sunday | DaysOfWeek.Saturday).ShiftWithWrapAround(true));
        }
    }
}
