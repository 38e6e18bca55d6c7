using System.Collections.Generic;
using Ellevo.Data;
using Storm.Layout;
using Storm.Layout.Spec;
using Xunit;

namespace Storm.Tests.StormLayout
{
    public class LayoutBasicsTests
    {
        [Fact]
        public void TransposeSwapsTheDistancesFromTheOrigin()
        {
            var origin = new Point(1, 1);

            var moved = new Point(2, 5).Transpose(origin);

            Assert.Equal((5, 2), (moved.X, moved.Y));
            Assert.Equal("2x3 (R3C4; D3)", origin.Offset(1, 2).ToString());
            Assert.Equal("0x27 (R1C28; AB1)", new Point(0, 27).ToString());
        }

        [Fact]
        public void DescriptionPartsCombineTheShownParts()
        {
            var parts = GvDescriptionPartsExtensions.From(true, false, true, false, true);

            Assert.Equal(GvDescriptionParts.SymbolName | GvDescriptionParts.CurrencyAndSource | GvDescriptionParts.Field, parts);
            Assert.True(parts.Has(GvDescriptionParts.CurrencyDetails));
            Assert.False(parts.Has(GvDescriptionParts.Unit));
        }

        [Fact]
        public void PrimaryFieldProxyReportsOnlyItsOwnAggregationType()
        {
            var source = new PerAggregationTypePrimaryField();
            var daily = new PerAggregationTypePrimaryFieldProxy(AggregationType.Daily, source);
            var changes = new List<string>();
            daily.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

            source[AggregationType.Monthly] = "Settle";
            daily.FieldName = "Close";

            Assert.Equal(new[] { nameof(PerAggregationTypePrimaryFieldProxy.FieldName) }, changes);
            Assert.Equal("Close", source[AggregationType.Daily]);
            Assert.Equal("Settle", source[AggregationType.Monthly]);
        }

        [Fact]
        public void HistoryTableSettingsDifferingInHighLowAggregationAreNotEqual()
        {
            var average = new HistoryTableSettings { HighLowAggregationMethod = HighLowAggregationMethod.Average };

            Assert.False(average.Equals(new HistoryTableSettings()));
        }
    }
}
