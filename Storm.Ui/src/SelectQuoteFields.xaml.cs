/*
 * A dialog for choosing quote fields in a two-pane selector. It edits a clone of the model it is
 * given and disposes that clone when the window closes. Whether the Type column is shown is stored
 * under a per-assembly persistent key. That setting is applied by adding or removing the Type
 * column in both grid views. Name and Type sorting use nullable dependency properties, and
 * clicking one header clears the other before advancing its own direction. Typing in the filter
 * box rebuilds a predicate from space-separated terms.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;

namespace Storm.Ui
{
    /// <summary><para>Interaction logic for SelectQuoteFields.xaml</para></summary>
    public partial class SelectQuoteFields : Window
    {
        /// <summary>
        /// The entry name under StoreKey that holds whether the Type column is visible.
        /// </summary>
        private const string __showFieldTypesColumn = "ShowFieldTypes";

        public static DependencyProperty SourceItemsNameSortOrderProperty;

        public static DependencyProperty SourceItemsTypeSortOrderProperty;

        /// <summary>
        /// One key is shared by every instance, so toggling the column in one dialog carries over
        /// to the next one opened.
        /// </summary>
        public static PersistentStore.Key StoreKey;

        static SelectQuoteFields()
        {
            StoreKey = PersistentStore.ForAssembly(typeof(StormUi).Assembly)[
                "Quote", "FieldSelectionWindow"];

            // Both sort orders are nullable; the header click handlers set null on whichever
            // column is not the current sort key.
            new PropertyHelper<SelectQuoteFields>()
                .Register<ListSortDirection?>(ref SourceItemsNameSortOrderProperty,
                    nameof(SourceItemsNameSortOrder))
                .Register<ListSortDirection?>(ref SourceItemsTypeSortOrderProperty,
                    nameof(SourceItemsTypeSortOrder));
        }

        public SelectQuoteFields(QuoteFieldsModel fieldsModel)
        {
            // All edits and the final Dispose act on this copy, not on the instance passed in.
            FieldsModel = fieldsModel.Clone();
            InitializeComponent();
            // This must run after InitializeComponent, because the named views and columns exist
            // only then; with a stored false it removes the Type columns.
            OnShowFieldTypesChanged(ShowFieldTypes);
        }

        public ListSortDirection? SourceItemsNameSortOrder
        {
            get => (ListSortDirection?) GetValue(SourceItemsNameSortOrderProperty);
            set => SetValue(SourceItemsNameSortOrderProperty, value);
        }

        public ListSortDirection? SourceItemsTypeSortOrder
        {
            get => (ListSortDirection?) GetValue(SourceItemsTypeSortOrderProperty);
            set => SetValue(SourceItemsTypeSortOrderProperty, value);
        }

        public bool ShowFieldTypes
        {
            // If nothing has been stored yet, the value defaults to true, so the Type columns
            // start visible.
            get => StoreKey.GetValue
                (__showFieldTypesColumn, true);
            set
            {
                // The value is persisted before the columns are adjusted, so the next dialog opens
                // with the same layout.
                StoreKey.SetValue(__showFieldTypesColumn, value);
                OnShowFieldTypesChanged(value);
            }
        }

        public QuoteFieldsModel FieldsModel { get; }

        private void OnShowFieldTypesChanged(bool newValue)
        {
            // The Contains check keeps a repeated true, for example from the constructor and then
            // the setter, from adding the column twice.
            void TryAddColumn(GridView view, GridViewColumn column)
            {
                if (!view.Columns.Contains(column))
                {
                    view.Columns.Add(column);
                }
            }

            if (newValue)
            {
                TryAddColumn(_sourceItemsView, _sourceItemsViewTypeColumn);
                TryAddColumn(_selectedItemsView, _selectedItemsViewTypeColumn);
            }
            else
            {
                // Collection Remove returns false for a column that is not present, so hiding
                // twice does nothing.
                _sourceItemsView.Columns.Remove(_sourceItemsViewTypeColumn);
                _selectedItemsView.Columns.Remove(_selectedItemsViewTypeColumn);
            }
        }

        private void OnOkButtonClicked(object sender, RoutedEventArgs args)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancelButtonClicked(object sender, RoutedEventArgs args)
        {
            DialogResult = false;
            Close();
        }

        /// <inheritdoc />
        protected override void OnClosed(System.EventArgs args)
        {
            // This runs on every close path (OK, Cancel or the title bar), so the clone is always
            // disposed.
            FieldsModel.Dispose();
            base.OnClosed(args);
        }

        private void OnAddAllButtonClicked(object sender, RoutedEventArgs args)
        {
            // The fields are copied into an array first, so SelectFields loops over a fixed list
            // rather than the live pane items.
            var availableFields = _fieldsSelector.SourceItems
                .Cast<TwoPaneItemSelectorItem>()
                .Select(i => i.Value).Cast<FieldSpec>().ToArray();
            SelectFields(availableFields);
        }

        private void OnClearButtonClicked(object sender, RoutedEventArgs args)
        {
            // Passing an empty sequence replaces the whole selection, which clears every selected
            // field in one call.
            FieldsModel.ResetSelectedFields(EmptyEnumerable<FieldSpec>.Instance);
        }

        private void OnDeleteButtonClicked(object sender, RoutedEventArgs args)
        {
            // The delete button is expected to take the row's FieldSpec as its DataContext; any
            // other sender is ignored.
            if (sender is FrameworkElement element &&
                element.DataContext is FieldSpec field)
            {
                UnselectFields(field.AsEnumerable());
            }
        }

        private void SelectFields(IEnumerable<FieldSpec> fields)
        {
            var availableFields = FieldsModel.AvailableFields.AvailableFields;
            foreach (var field in fields)
            {
                // The field is taken out of the available list before the model selects it.
                availableFields.Remove(field);
                FieldsModel.SelectField(field);
            }
        }

        private void OnSourceItemsNameColumnClick(object sender, RoutedEventArgs e)
        {
            // The other column's order is cleared first, so only one header reports an active
            // sort.
            SourceItemsTypeSortOrder = null;
            SourceItemsNameSortOrder = AuxiliaryBehaviour.GetNextDirection(
                SourceItemsNameSortOrder);
            // "Name" is the property path handed to the selector for sorting.
            _fieldsSelector.SortSourceItems("Name", SourceItemsNameSortOrder);
        }

        private void OnSourceItemsTypeColumnClick(object sender, RoutedEventArgs e)
        {
            SourceItemsNameSortOrder = null;
            SourceItemsTypeSortOrder = AuxiliaryBehaviour.GetNextDirection(
                SourceItemsTypeSortOrder);
            _fieldsSelector.SortSourceItems("ValueType", SourceItemsTypeSortOrder);
        }

        private void OnAvailableFieldsFilterChanged(
            object sender,
            TextChangedEventArgs e)
        {
            // A null filter shows every source item.
            if (!(sender is TextBox textBox))
            {
                _fieldsSelector.AvailableFieldsFilter = null;
                return;
            }

            var value = textBox.Text?.Trim();
            if (value is null)
            {
                _fieldsSelector.AvailableFieldsFilter = null;
                return;
            }

            // Example: "ab  cd" splits into "ab", "" and "cd"; the empty part is dropped, leaving
            // ["ab","cd"].
            var parts = value.Split(' ')
                .Select(i => i.Trim())
                .WhereNot(string.IsNullOrEmpty)
                .ToArray();
            // Input made only of spaces ends here and clears the filter.
            if (parts.Length is 0)
            {
                _fieldsSelector.AvailableFieldsFilter = null;
                return;
            }

            // A field passes if its Name contains any term, ignoring case, so "cd" matches "Cdx".
            // The terms are captured for this keystroke only.
            _fieldsSelector.AvailableFieldsFilter = obj =>
            {
                var field = (FieldSpec) ((TwoPaneItemSelectorItem) obj).Value;
                foreach (var part in parts)
                {
                    if (field.Name
                        .IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                return false;
            };
        }

        private void UnselectFields(IEnumerable<FieldSpec> fields)
        {
            foreach (var field in fields)
            {
                // Each field is handed to the model's UnselectField in turn.
                FieldsModel.UnselectField(field);
            }
        }

        private static void OnShowFieldTypesChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            ((SelectQuoteFields) d).OnShowFieldTypesChanged((bool) e.NewValue);
        }
    }
}
