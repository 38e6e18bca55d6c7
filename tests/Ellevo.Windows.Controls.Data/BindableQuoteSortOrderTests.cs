using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Windows.Controls.Data;
using Xunit;

namespace Storm.Tests.EllevoWindowsControlsData
{
    // The quote rows' sort order (what a click on a column header changes). Comparing two rows needs BindableQuote,
    // whose static converters need PresentationFramework, and BindableQuoteSorter's operations stop its DispatcherTimer
    // (WindowsBase): neither runs here.
    public class BindableQuoteSortOrderTests
    {
        private static (string, ListSortDirection)[] Columns(BindableQuoteComparer comparer)
            => comparer.SortColumns.Select(c => (c.ColumnId, c.Direction)).ToArray();

        [Fact]
        public void AColumnIsAddedThenToggledAndCanReplaceTheOthers()
        {
            var comparer = new BindableQuoteComparer("Symbol");
            var changes = new List<string[]>();
            comparer.QuoteSortOrderChanged += (sender, args) => changes.Add(args.SortColumns.Select(c => c.ColumnId).ToArray());
            Assert.False(comparer.IsInitialized);

            comparer.AddOrToggleSortByColumn(new ColumnSortOrder { ColumnId = "Last" }, removeAllExisting: false);
            comparer.AddOrToggleSortByColumn(new ColumnSortOrder { ColumnId = "Bid" }, removeAllExisting: false);
            var toggled = comparer.AddOrToggleSortByColumn(new ColumnSortOrder { ColumnId = "Last" }, removeAllExisting: false);
            Assert.Equal(ListSortDirection.Descending, toggled.Direction);
            Assert.Equal(new[] { ("Last", ListSortDirection.Descending), ("Bid", ListSortDirection.Ascending) }, Columns(comparer));
            Assert.Equal(1, comparer.TryGetColumn("Bid").idx);

            comparer.AddOrToggleSortByColumn(new ColumnSortOrder { ColumnId = "Bid" }, removeAllExisting: true);
            Assert.Equal(new[] { ("Bid", ListSortDirection.Descending) }, Columns(comparer));
            comparer.AddOrToggleSortByColumn(new ColumnSortOrder { ColumnId = "Ask" }, removeAllExisting: true);
            Assert.Equal(new[] { ("Ask", ListSortDirection.Ascending) }, Columns(comparer));

            Assert.False(comparer.RemoveSortByColumn("Bid"));
            Assert.True(comparer.RemoveSortByColumn("Ask"));
            Assert.Equal((-1, (ColumnSortOrder?)null), comparer.TryGetColumn("Ask"));
            Assert.False(comparer.IsSorting);
            Assert.True(comparer.IsInitialized);
            Assert.Equal(new[] { "Last", "Last,Bid", "Last,Bid", "Bid", "Ask", "" }, changes.Select(c => string.Join(",", c)));
        }

        [Fact]
        public void ASortColumnIsItsIdAndDirection()
        {
            var last = new ColumnSortOrder { ColumnId = "Last" };
            Assert.Equal("Last", last.QuoteProperty);
            Assert.Equal(last, new ColumnSortOrder { ColumnId = "Last", QuoteProperty = "SymbolName" });
            Assert.NotEqual(last, new ColumnSortOrder { ColumnId = "Last", Direction = ListSortDirection.Descending });
            Assert.True(new ColumnSortOrder { ColumnId = "Ask" } < last);
            Assert.True(last < new ColumnSortOrder { ColumnId = "Last", Direction = ListSortDirection.Descending });
            Assert.True(ColumnSortOrder.IsAnyMatchingColumnId(new[] { new ColumnSortOrder { ColumnId = "Bid" }, last }, "Last"));
            Assert.False(ColumnSortOrder.IsAnyMatchingColumnId(null, "Last"));
        }
    }
}
