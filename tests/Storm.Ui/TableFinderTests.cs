using Microsoft.Office.Interop.Excel;
using Storm.Layout;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class TableFinderTests
    {
        [Fact]
        public void FindsTableMarkerAndReadsItsState()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];
            var marker = new MarkerData { NumberOfRows = 3, NumberOfColumns = 4, SkipWeekends = true, QuotesDirection = QuotesDirection.Horizontal };
            var formula = new GenericFormula("GvTableMarker");
            formula.Add(StringValue.From(PropertyStore.Save(marker).Trim('"')));
            Range cell = sheet.Cells[2, 2];
            cell.Formula = "=" + formula.Value;

            Assert.True(TableFinder.TryGetMarker(cell, out MarkerData read));
            Assert.Equal((3, 4, true, QuotesDirection.Horizontal), (read.NumberOfRows, read.NumberOfColumns, read.SkipWeekends, read.QuotesDirection));
            Assert.False(TableFinder.TryGetTableInfo(cell, out string _));
        }

        [Fact]
        public void ReadsSymbolPropertiesArgumentsAndIgnoresOtherCells()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];
            sheet.Cells[1, 1].Formula = "=GvSymbolProperties(2,5,\"Horizontal\")";
            sheet.Cells[3, 1].Formula = "=SUM(B1:B2)";

            Range properties = sheet.Cells[1, 1], other = sheet.Cells[3, 1], empty = sheet.Cells[4, 1];
            Assert.True(TableFinder.TryGetSymbolPropertiesInfo(properties, out var first, out var second, out var direction));
            Assert.Equal((2, 5, QuotesDirection.Horizontal), (first, second, direction));
            Assert.False(TableFinder.TryGetFormula(other, out _, out _));
            Assert.False(TableFinder.TryGetFormula(empty, out _, out _));
        }

        [Fact]
        public void MoneynessReaderTakesTheTableInfoFromItsMarker()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];
            var info = new MoneynessInfo { NumberOfDates = 3, Options = new InsertQuoteOptions { QuotesDirection = QuotesDirection.Horizontal } };
            sheet.Cells[1, 1].Formula = "=GvMoneynessInfo(\"" + PropertyStore.Save(info).Trim('"') + "\")";

            var reader = MoneynessTableReader.From(sheet.Cells[1, 1]);

            Assert.Equal((3, QuotesDirection.Horizontal), (reader.Info.NumberOfDates, reader.Info.Options.QuotesDirection));
        }
    }
}
