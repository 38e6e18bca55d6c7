using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Storm.Layout;
using Storm.Ui;
using Storm.Ui.VeldeliaConversion;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class ConversionRuleTests
    {
        private static (bool, string, string, List<string>) Convert(string uri)
        {
            var issues = new List<string>();
            var range = new GdmRangeUri(uri, null, null, issues);
            var ok = GdmRuleConversor.TryParse(range, SeriesIndexer.GetGdmFrequency("D"), issues, out var from, out var to);
            return (ok, from, to, issues);
        }

        [Fact]
        public void RelativeRangeBecomesExcelDateFormulas()
        {
            var (ok, from, to, _) = Convert("range://D/default/T-10D/T");
            Assert.True(ok);
            Assert.StartsWith("=LET(Date00,TODAY(),", from);
            Assert.Contains("DAY(Date00)-10)", from);
            Assert.Equal("=TODAY()", to);
        }

        [Fact]
        public void CustomStartAndRuleOnTheStart()
        {
            var (ok, from, to, _) = Convert("range://D/default/01-02-2020/S-1W");
            Assert.True(ok);
            Assert.Equal("=DATE(2020,2,1)", from);
            Assert.StartsWith("=LET(Date00," + GdmRuleConversor.RefFromCell + ",", to);
            Assert.Contains("DAY(Date00)-7)", to);
        }

        [Fact]
        public void DatesJoinedFromCellsAreKeptAsReferencesAndBadDatesReported()
        {
            var issues = new List<string>();
            var range = new GdmRangeUri("range://D/default/01-02-2020/01-03-2020", "=\"range://D/default/\"&A1&\"/\"&Dates!$B$2", null, issues);
            Assert.Equal("A1", range.FromDateCellReference);
            Assert.Equal("Dates!$B$2", range.ToDateCellReference);

            Assert.Throws<GdmRangeUriException>(() => new GdmRangeUri("range://D/default/2020-02-01/T", null, null, issues));
            Assert.Single(issues);
        }

        [Fact]
        public void DataOptionsWithoutParametersAreRead()
        {
            var range = new GdmRangeUri("range://D/default/T-10D/T", "=GdmDataOptions(\"range://D/default/T-10D/T\",\"\")", null, new List<string>());

            Assert.Null(range.ReplaceMissingValue);
            Assert.False(range.Reverse);
        }

        private sealed class LimProbe : LimConverter
        {
            public LimTableData Parse(string formula, Worksheet sheet) => ParseTableFormula(formula, sheet);
        }

        [Fact]
        public void LimSkipOptionSetsTheDailyLastMode()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];
            var lim = new LimProbe().Parse("=LIMSR(A2:B2,A3:B3,\"daily\",\"1/1/2020\",\"1/1/2021\",\"fill_opt=FILL_FORWARD\",\"skip_opt=SKIP_ANY_NAN\")", sheet);

            Assert.Equal((DailyLastMode.IncludeAll, BlanksStrategy.PrevValue), (lim.DateOptions, lim.BlanksStrategy));
        }
    }
}
