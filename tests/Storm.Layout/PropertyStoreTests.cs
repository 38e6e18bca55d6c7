using Storm.Layout;
using Xunit;

namespace Storm.Tests.StormLayout
{
    public class PropertyStoreTests
    {
        [Fact]
        public void MarkerTextReadBackGivesTheSameOptions()
        {
            var info = new ForwardCurveAndMatrixInfo
            {
                NumberOfRows = 12, MaxNumOfRows = 24, ShowChart = true, ChartName = "CL curve",
                ResultFields = new[] { "Settle", "Volume" }, IsSpreadMatrix = true, Options = new SimpleQuoteOptions { QuotesDirection = QuotesDirection.SymbolsInColumns },
            };

            var saved = PropertyStore.Save(info);
            // The marker formula's argument, as read back from the sheet.
            var loaded = new ForwardCurveAndMatrixInfo { Options = new SimpleQuoteOptions() };
            loaded.Load(saved);

            Assert.Equal((12, 24, true, "CL curve", true, false), (loaded.NumberOfRows, loaded.MaxNumOfRows, loaded.ShowChart, loaded.ChartName, loaded.IsSpreadMatrix, loaded.DisplayDates));
            Assert.Equal(new[] { "Settle", "Volume" }, loaded.ResultFields);
            Assert.Equal(QuotesDirection.SymbolsInColumns, loaded.Options.QuotesDirection);
        }

        [Fact]
        public void TextTooLongForOneExcelArgumentIsSplitAndReadBackWhole()
        {
            var name = new string('x', 600);

            var saved = PropertyStore.Save(new ForwardCurveAndMatrixInfo { ChartName = name, Options = new SimpleQuoteOptions() });
            var loaded = new ForwardCurveAndMatrixInfo { Options = new SimpleQuoteOptions() };
            loaded.Load(saved);

            Assert.All(saved.Split('&'), part => Assert.True(part.Length - 2 < 255, part));
            Assert.Equal(name, loaded.ChartName);
        }

        [Fact]
        public void ArrayWithAnEmptyEntryKeepsItsPlaces()
        {
            var saved = PropertyStore.Save(new ForwardCurveAndMatrixInfo { ResultFields = new[] { "Settle", null, "Volume" }, Options = new SimpleQuoteOptions() });
            var loaded = new ForwardCurveAndMatrixInfo { Options = new SimpleQuoteOptions() };
            loaded.Load(saved);

            Assert.Equal(new[] { "Settle", null, "Volume" }, loaded.ResultFields);
        }
    }
}
