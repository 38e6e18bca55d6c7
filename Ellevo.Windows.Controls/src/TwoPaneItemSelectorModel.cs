using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// A <see cref="ITwoPaneItemSelectorModel"/> over two lists of values (the selector's
    /// SourceItemsSource and SelectedItemsSource): moves change those lists, and the
    /// panes follow them while they raise collection changes.
    /// </summary>
    public sealed class TwoPaneItemSelectorModel : ITwoPaneItemSelectorModel, IDisposable
    {
        private readonly IList _sourceValues;
        private readonly IList _selectedValues;
        private readonly ObservableCollection<TwoPaneItemSelectorItem> _sourceItems = new ObservableCollection<TwoPaneItemSelectorItem>();
        private readonly ObservableCollection<TwoPaneItemSelectorItem> _selectedItems = new ObservableCollection<TwoPaneItemSelectorItem>();

        public TwoPaneItemSelectorModel(IList sourceValues, IList selectedValues)
        {
            _sourceValues = sourceValues ?? new List<object>();
            _selectedValues = selectedValues ?? new List<object>();
            Follow(_sourceValues, OnSourceValuesChanged, true);
            Follow(_selectedValues, OnSelectedValuesChanged, true);
            Reset(_sourceItems, _sourceValues);
            Reset(_selectedItems, _selectedValues);
        }

        public IEnumerable SourceItems => _sourceItems;

        public IEnumerable SelectedItems => _selectedItems;

        public void SelectItems(IEnumerable<TwoPaneItemSelectorItem> items, int? index = null)
        {
            int insertAt = Math.Min(index ?? _selectedValues.Count, _selectedValues.Count);
            foreach (var value in items.Select(i => i.Value).ToList())
            {
                _sourceValues.Remove(value);
                int oldIndex = _selectedValues.IndexOf(value);
                if (oldIndex >= 0)
                {
                    // reordering within the selection
                    _selectedValues.RemoveAt(oldIndex);
                    if (oldIndex < insertAt) insertAt--;
                }
                _selectedValues.Insert(insertAt++, value);
            }
        }

        public void RemoveItems(IEnumerable<TwoPaneItemSelectorItem> items)
        {
            foreach (var value in items.Select(i => i.Value).ToList())
            {
                _selectedValues.Remove(value);
                if (!_sourceValues.Contains(value))
                    _sourceValues.Add(value);
            }
        }

        public void Dispose()
        {
            Follow(_sourceValues, OnSourceValuesChanged, false);
            Follow(_selectedValues, OnSelectedValuesChanged, false);
        }

        private void OnSourceValuesChanged(object sender, NotifyCollectionChangedEventArgs e) => Reset(_sourceItems, _sourceValues);

        private void OnSelectedValuesChanged(object sender, NotifyCollectionChangedEventArgs e) => Reset(_selectedItems, _selectedValues);

        private static void Follow(IList values, NotifyCollectionChangedEventHandler handler, bool follow)
        {
            if (values is INotifyCollectionChanged notifier)
            {
                if (follow)
                    notifier.CollectionChanged += handler;
                else
                    notifier.CollectionChanged -= handler;
            }
        }

        private static void Reset(ObservableCollection<TwoPaneItemSelectorItem> items, IList values)
        {
            items.Clear();
            foreach (var value in values)
                items.Add(new TwoPaneItemSelectorItem(value));
        }
    }
}
