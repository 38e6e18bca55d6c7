using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Data;
using QuadeRex;
using Xunit;

namespace Storm.Tests.EllevoData
{
    public class DerivedSeriesTests
    {
        private static readonly Field<double?> High = new CustomField<double?>("High", FieldDataType.Valuation, null, FieldRole.Max);
        private static readonly Field<double?> Low = new CustomField<double?>("Low", FieldDataType.Valuation, null, FieldRole.Min);
        private static readonly Field<double?> Close = new CustomField<double?>("Close", FieldDataType.Valuation);

        private static DateTime Day(int day) => new DateTime(2026, 1, day);

        [Fact]
        public void AveragingSeriesAveragesTheMinAndMaxFields()
        {
            var source = new ListSeries(Close, High, Low);
            source.Add(Day(5), 11, 12, 10);
            source.Add(Day(6), 30, 20, null);

            var loose = new AveragingTimeSeries(source, new Field[0], strict: false);
            var strict = new AveragingTimeSeries(new ListSeries(Close, High, Low) { Records = source.Records }, new Field[0], strict: true);

            Assert.Equal(new double?[] { 11, 20 }, loose.Select(r => r.Get(AveragingTimeSeries.AverageField)));
            Assert.Equal(new double?[] { 11, null }, strict.Select(r => r.Get(AveragingTimeSeries.AverageField)));
            Assert.Equal(new[] { High, Low }, loose.InputFields.OrderBy(f => f.Name));
        }

        [Fact]
        public void CorrelationOfLinearlyRelatedSeriesIsOneOrMinusOne()
        {
            var x = new ListSeries(Close);
            var up = new ListSeries(Close);
            var down = new ListSeries(Close);
            for (var day = 5; day <= 9; day++)
            {
                x.Add(Day(day), day * day);
                up.Add(Day(day), 2 * day * day + 1);
                down.Add(Day(day), -3 * day * day);
            }

            var correlation = new CorrelationTimeSeries(x, up, "Close", "Close", 3);
            var anticorrelation = new CorrelationTimeSeries(x, down, "Close", "Close", 3);
            var field = (Field<double?>)correlation.DefaultField;

            var last = correlation.From(Day(9));
            Assert.Equal(Day(9), last.Current.Time);
            Assert.Equal(1.0, last.Current.Get(field).Value, 6);
            Assert.Equal(-1.0, anticorrelation.From(Day(9)).Current.Get(field).Value, 6);
        }

        [Fact]
        public void CorrelationRecoversAfterAWindowWithoutValues()
        {
            var x = new ListSeries(Close);
            var y = new ListSeries(Close);
            for (var day = 5; day <= 12; day++)
            {
                x.Add(Day(day), day < 9 ? (double?)null : day * day);
                y.Add(Day(day), 2 * day * day + 1);
            }

            var correlation = new CorrelationTimeSeries(x, y, "Close", "Close", 3);
            var field = (Field<double?>)correlation.DefaultField;

            var iterator = correlation.From(Day(7));
            while (iterator.Current.Time < Day(11) && iterator.MoveNext()) { }
            Assert.Equal(Day(11), iterator.Current.Time);
            Assert.Equal(1.0, iterator.Current.Get(field).GetValueOrDefault(), 6);
        }

        [Fact]
        public void RecordsBackKeepsTheLastRecordsAsTheSourceGrows()
        {
            var source = new ListSeries(Close);
            for (var day = 5; day <= 9; day++)
                source.Add(Day(day), day);

            var series = RecordsBackTimeSeries.Make(source, 3, Aggregation.Daily);
            Assert.Equal(new[] { Day(7), Day(8), Day(9) }, series.Select(r => r.Time));

            source.Add(Day(12), 12);
            source.RaiseChanged(Day(12), Day(12));

            Assert.Equal(new double?[] { 8, 9, 12 }, series.Select(r => r.Get(Close)));
            Assert.Equal(Day(9), series.From(Day(10)).Current.Time);
        }

        [Fact]
        public void LeadLagShiftsTheTimesOfTheRecords()
        {
            var source = new ListSeries(Close);
            source.Add(Day(9), 1);   // a Friday
            source.Add(Day(12), 2);  // the Monday after

            var days = LeadLagTimeSeriesProxy.Make(source, new LeadLagOptions(LeadLagType.CalendarDays, 2));
            var weeks = LeadLagTimeSeriesProxy.Make(source, new LeadLagOptions(LeadLagType.Weeks, -1));
            var quoted = LeadLagTimeSeriesProxy.Make(source, new LeadLagOptions(LeadLagType.QuotedDays, 1));

            Assert.Equal(new[] { Day(11), Day(14) }, days.Select(r => r.Time));
            Assert.Equal(new double?[] { 1, 2 }, days.Select(r => r.Get(Close)));
            Assert.Equal(new[] { Day(2), Day(5) }, weeks.Select(r => r.Time));
            Assert.Equal(new[] { Day(12), Day(13) }, quoted.Select(r => r.Time));
        }

        [Fact]
        public void LeadLagOnQuotedDaysKeepsItsTimesWhenSteppingBothWays()
        {
            var source = new ListSeries(Close);
            source.Add(Day(5), 1);   // Mondays
            source.Add(Day(12), 2);
            source.Add(Day(19), 3);
            var iterator = LeadLagTimeSeriesProxy.Make(source, new LeadLagOptions(LeadLagType.QuotedDays, 1)).GetIterator();

            Assert.False(iterator.MovePrev());
            var times = new List<DateTime>();
            while (iterator.MoveNext())
                times.Add(iterator.Current.Time);
            while (iterator.MovePrev())
                times.Add(iterator.Current.Time);
            iterator.MoveNext();
            times.Add(iterator.Current.Time);

            Assert.Equal(new[] { Day(12), Day(19), Day(20), Day(19), Day(12), Day(12) }, times);
        }

        /// <summary>A time series over a list of records, as a data source hands one in.</summary>
        private sealed class ListSeries : TimeSeries
        {
            private readonly Field<double?>[] _fields;

            public ListSeries(params Field<double?>[] fields) => _fields = fields;

            public List<(DateTime Time, double?[] Values)> Records { get; set; } = new List<(DateTime, double?[])>();

            public void Add(DateTime time, params double?[] values) => Records.Add((time, values));

            public void RaiseChanged(DateTime from, DateTime to) => Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, from, to));

            public IEnumerable<Field> AvailableFields => _fields;
            public Field DefaultField => _fields[0];
            public TimeLine TimeLine => new DailyTimeLine();
            public bool IsInitialized => true;
            public SynchronizationStatus Status => SynchronizationStatus.Stable;
            public string ErrorMessage => null;

            public event EventHandler<TimeSeriesChangedEventArgs> Initialized;
            public event EventHandler<TimeSeriesChangedEventArgs> Changed;
            public event EventHandler<FieldsChangedEventArgs> FieldsChanged;
            public event PropertyChangedEventHandler PropertyChanged;

            public Iterator<FieldReader> From(DateTime dt) => new Cursor(this, Records.FindLastIndex(r => r.Time <= dt));
            public Iterator<FieldReader> GetIterator() => new Cursor(this, -1);
            public IEnumerator<FieldReader> GetEnumerator() => GetIterator();
            IEnumerator IEnumerable.GetEnumerator() => GetIterator();
            public void Dispose() { }

            private sealed class Cursor : Iterator<FieldReader>, FieldReader
            {
                private readonly ListSeries _series;
                private readonly int _start;
                private int _position;

                public Cursor(ListSeries series, int position) => (_series, _start, _position) = (series, position, position);

                public bool IsOnHead => _position < 0;
                public FieldReader Current => this;
                object IEnumerator.Current => this;
                public DateTime Time => _series.Records[_position].Time;

                public bool MoveNext()
                {
                    if (_position + 1 >= _series.Records.Count)
                        return false;
                    _position++;
                    return true;
                }

                public bool MovePrev() => --_position >= 0 || (_position = -1) > 0;
                public Iterator<FieldReader> Copy() => new Cursor(_series, _position);
                public void Reset() => _position = _start;
                public void Dispose() { }

                public T Get<T>(Field<T> field) => (T)GetSlow(field);
                public object GetSlow(Field field) => _series.Records[_position].Values[Array.IndexOf(_series._fields, field)];
            }
        }
    }
}
