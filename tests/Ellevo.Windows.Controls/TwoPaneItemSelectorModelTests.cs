using System.Collections.ObjectModel;
using System.Linq;
using Ellevo.Windows.Controls;
using Xunit;

namespace Storm.Tests.EllevoWindowsControls
{
    public class TwoPaneItemSelectorModelTests
    {
        private static string[] Values(System.Collections.IEnumerable items)
            => items.Cast<TwoPaneItemSelectorItem>().Select(i => (string)i.Value).ToArray();

        [Fact]
        public void SelectingAndRemovingMoveValuesBetweenTheListsAndThePanesFollow()
        {
            var source = new ObservableCollection<string> { "Bid", "Ask", "Last" };
            var selected = new ObservableCollection<string> { "Open" };
            using var model = new TwoPaneItemSelectorModel(source, selected);

            model.SelectItems(model.SourceItems.Cast<TwoPaneItemSelectorItem>().Where(i => (string)i.Value != "Ask").ToList(), 0);
            Assert.Equal(new[] { "Ask" }, source);
            Assert.Equal(new[] { "Bid", "Last", "Open" }, selected);
            Assert.Equal(new[] { "Bid", "Last", "Open" }, Values(model.SelectedItems));
            // the panes' columns bind to the value's properties through the entry
            Assert.Equal(3, ((dynamic)model.SelectedItems.Cast<TwoPaneItemSelectorItem>().First()).Length);

            // the owner may put a removed value back itself: it is not added twice
            source.Add("Bid");
            model.RemoveItems(model.SelectedItems.Cast<TwoPaneItemSelectorItem>().Take(2).ToList());
            Assert.Equal(new[] { "Ask", "Bid", "Last" }, Values(model.SourceItems));
            Assert.Equal(new[] { "Open" }, selected);
        }

        [Fact]
        public void DroppingSelectedItemsFurtherDownReordersThem()
        {
            var selected = new ObservableCollection<string> { "A", "B", "C", "D" };
            using var model = new TwoPaneItemSelectorModel(new ObservableCollection<string>(), selected);

            model.SelectItems(model.SelectedItems.Cast<TwoPaneItemSelectorItem>().Take(1).ToList(), 3);

            Assert.Equal(new[] { "B", "C", "A", "D" }, selected);
        }
    }
}
