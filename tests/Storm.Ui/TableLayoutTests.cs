using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Storm.Layout;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class TableLayoutTests
    {
        [Fact]
        public void GenericTablePutsMarkerHeaderKeysAndOneIndexFormulaPerKey()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];
            var symbol = new TableData.SymbolData("CL", null, new[] { "Settle" }, new ExactDate { Date = new DateTime(2024, 1, 2) }, null,
                "v2", "Crude", new[] { "Name" }, new Dictionary<string, Type> { ["Settle"] = typeof(double?) }, typeof(string), null);
            var table = new TableData(new[] { symbol }, "Tenor", new object[] { "1M", "2M" }, QuotesDirection.Vertical,
                includeInRefresh: true, keepExistingFormatting: false, BlanksStrategy.ReturnNA, skipWeekends: false);

            new ExcelInserter(sheet.Range["A1"], new TableLayoutManager(sheet.Range["A1"], table)).Insert(false).Execute();

            Assert.StartsWith("=GvTableMarker(", sheet.Range["A1"].Formula);
            Assert.Equal("=GvTableHeader(\"CL\", GvCurveDateVersion(\"2024-01-02\", \"v2\"), GvTableSubheader(\"Crude\", \"v2\", 0), GvTableMetadata(\"CL\", \"Name\", \"2024-01-02\", TRUE, ))",
                sheet.Range["B1"].Formula);
            Assert.Equal(("=\"Tenor\"", "Settle", "1M", "2M"), (sheet.Range["A2"].Formula, sheet.Range["B2"].Value, sheet.Range["A3"].Value, sheet.Range["A4"].Value));
            Assert.Equal("=IF(GvTableIndex(\"CL\", A2, A4, B2, GvCurveDateVersion(\"2024-01-02\", \"v2\"), ) <> \"\", GvTableIndex(\"CL\", A2, A4, B2, GvCurveDateVersion(\"2024-01-02\", \"v2\"), ), #N/A)",
                sheet.Range["B4"].Formula);
        }
    }
}
