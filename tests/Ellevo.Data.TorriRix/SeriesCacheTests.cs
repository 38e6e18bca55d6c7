using System;
using System.Threading.Tasks;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex;
using Xunit;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class SeriesCacheTests
    {
        [Fact]
        public async Task SavedDailyBarsOfPastYearsAreReadBackForTheSameFieldsOnly()
        {
            var symbol = new SymbolData("SERIES.CACHE.TEST");
            var fields = new Field[] { Fields.Close, Fields.Volume };
            var storage = new CustomFieldsStorage(fields);
            storage.Add(new DateTime(2025, 12, 30));
            storage.Add(0, (double?)10.25);
            storage.Add(1, (long?)7);
            storage.Add(new DateTime(2025, 12, 31));
            storage.Add(0, (double?)null);
            storage.Add(1, (long?)9);

            TimeSeriesCache.Save(symbol, storage, 2025);

            var cached = (await TimeSeriesCache.Load(symbol, fields, 2025)).Storage;
            Assert.Equal(2, cached.Count);
            Assert.Equal(new DateTime(2025, 12, 31), cached[1]);
            Assert.Equal(10.25, cached.Get<double?>(0, 0));
            Assert.Null(cached.Get<double?>(0, 1));
            Assert.Equal(9, cached.Get<long?>(1, 1));
            Assert.Null(await TimeSeriesCache.Load(symbol, new Field[] { Fields.Close }, 2025));
            Assert.Null(await TimeSeriesCache.Load(symbol, fields, 2024));
        }

        [Fact]
        public async Task TheTimesOfDateTimeAndTimeOfDayFieldsAreReadBack()
        {
            var symbol = new SymbolData("SERIES.CACHE.TIMES");
            var fields = new Field[] { new CustomField<DateTime?>("Trade Time", FieldDataType.Time), new CustomField<TimeOfDay?>("Session Start", FieldDataType.Time) };
            var storage = new CustomFieldsStorage(fields);
            storage.Add(new DateTime(2025, 12, 30));
            storage.Add(0, (DateTime?)new DateTime(2025, 12, 30, 14, 35, 20));
            storage.Add(1, (TimeOfDay?)TimeOfDay.From(new TimeSpan(9, 30, 0)));

            TimeSeriesCache.Save(symbol, storage, 2025);

            var cached = (await TimeSeriesCache.Load(symbol, fields, 2025)).Storage;
            Assert.Equal(new DateTime(2025, 12, 30, 14, 35, 20), cached.Get<DateTime?>(0, 0));
            Assert.Equal(TimeOfDay.From(new TimeSpan(9, 30, 0)), cached.Get<TimeOfDay?>(1, 0));
        }
    }
}
