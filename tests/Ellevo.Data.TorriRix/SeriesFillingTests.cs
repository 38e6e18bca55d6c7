using System;
using System.Linq;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex;
using Xunit;

namespace Storm.Tests.EllevoDataTorriRix
{
    /// <summary>A daily bar of a future as the history engine and the simple series hold it.</summary>
    internal sealed class SeriesBar : IFutureDailyBar
    {
        public SeriesBar() { }

        public SeriesBar(DateTime date, double open, double high, double low, double close, long volume = 0)
        {
            TradeDate = date;
            Open = open;
            High = high;
            Low = low;
            Close = close;
            Volume = volume;
        }

        public bool ClearValues { set { } }
        public DateTime? TradeDate { get; set; }
        public double? Open { get; set; }
        public double? High { get; set; }
        public double? Low { get; set; }
        public double? Close { get; set; }
        public long? OpenInterest { get; set; }
        public long? Volume { get; set; }
        public double? Weight { get; set; }
        public Date? DisplayDate { get; set; }
        public Date? ExpirationDate { get; set; }
    }

    public class SeriesFillingTests
    {
        [Theory]
        [InlineData(DataFillingFillType.FillForward, 10.0, 10.0)]
        [InlineData(DataFillingFillType.FillBackward, 16.0, 16.0)]
        [InlineData(DataFillingFillType.Interpolate, 12.0, 14.0)]
        public void MissingWeekdaysBetweenTwoBarsAreFilledByTheFillType(DataFillingFillType fillType, double tuesday, double wednesday)
        {
            var daily = new SimpleFutureTimeSeries<SeriesBar>(new[]
            {
                new SeriesBar(new DateTime(2026, 3, 2), 10, 10, 10, 10),
                new SeriesBar(new DateTime(2026, 3, 5), 16, 16, 16, 16),
            });

            var filled = DataFillingTimeSeriesProxy.Make(daily, DataFillingFrequency.Weekdays, fillType);

            var rows = filled.Select(reader => (reader.Time, Close: reader.Get(Fields.Close))).ToList();
            Assert.Equal(new[] { 2, 3, 4, 5 }, rows.Select(row => row.Time.Day));
            Assert.Equal(new double?[] { 10, tuesday, wednesday, 16 }, rows.Select(row => row.Close));
        }
    }
}
