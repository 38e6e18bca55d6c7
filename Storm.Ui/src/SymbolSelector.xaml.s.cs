/*
 * Gives a symbol-selection UI a lazily loaded shared resource dictionary, a set of routed
 * commands, a field-selection dialog and a popup-opening toggle button. The dialog hands its
 * buttons' actions to a TableFieldsModel and follows that model's SelectedSymbol, subscribing to
 * whichever symbol is current. Whenever the symbol changes, or the symbol raises a property
 * change, the dialog recomputes a read-only StatusText from the symbol's synchronization status.
 * TriggerPopup opens the popup attached to a toggle button below that button when it is checked,
 * and unchecks the button once the popup closes.
 */
using QuadeRex;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


namespace Storm.Ui
{
    public static class SymbolSelectorStyles
    {
        /// <summary>
        /// Every read takes the lock, so only one thread can run the first load. The cache lookup
        /// happens once, and later calls return the stored dictionary.
        /// </summary>
        public static ResourceDictionary SharedInstance
        {
            get
            {
                lock (__syncRoot)
                {
                    if (__sharedInstance == null)
                    {
                        __sharedInstance = Ellevo.Presentation.SharedResourceDictionaryCache.GetOrAdd("pack://application:,,,/Storm.Ui;component/Controls/SymbolSelector.xaml");
                    }

                    return __sharedInstance;
                }
            }
        }

        private static readonly object __syncRoot = new object();
        private static ResourceDictionary __sharedInstance = null;
    }


    public static class SymbolSelectorCommands
    {
        /// <summary>
        /// Each command is created once, with its display text, name and owning type, so XAML and
        /// code can bind to the same instances.
        /// </summary>
        public static RoutedUICommand RemoveSymbolCommand { get; } = new RoutedUICommand("Remove symbol", "RemoveSymbolCommand", typeof(SymbolSelectorCommands));

        public static RoutedUICommand ClearSymbolsCommand { get; } = new RoutedUICommand("Clear", "ClearSymbolsCommand", typeof(SymbolSelectorCommands));

        public static RoutedUICommand SelectAllCommand { get; } = new RoutedUICommand("Select all", "SelectAllCommand", typeof(SymbolSelectorCommands));

        public static RoutedUICommand AddSelectionCommand { get; } = new RoutedUICommand("Add Selection", "Add Selection", typeof(SymbolSelectorCommands));

        public static RoutedUICommand RemoveSelectionCommand { get; } = new RoutedUICommand("Remove Selection", "Remove Selection", typeof(SymbolSelectorCommands));
    }

    public partial class TableFieldsSelectionWindow : Window
    {
        /// <summary>
        /// SelectedSymbol is seeded from the model here because the model's change handler only
        /// reacts to changes made after subscription. DataContext is set last, so bindings resolve
        /// against the fully set-up window.
        /// </summary>
        public TableFieldsSelectionWindow(TableFieldsModel fieldsModel)
        {
            FieldsModel = fieldsModel;
            InitializeComponent();
            fieldsModel.PropertyChanged += OnFieldsModelPropertyChanged;
            this.SelectedSymbol = fieldsModel.SelectedSymbol;
            DataContext = this;
        }

        /// <summary>
        /// Only changes to SelectedSymbol are handled, and they are copied into the private
        /// property, which moves the subscription to the new symbol.
        /// </summary>
        private void OnFieldsModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.MatchesWith(nameof(TableFieldsModel.SelectedSymbol), true))
            {
                this.SelectedSymbol = FieldsModel.SelectedSymbol;
            }
        }

        ISelectedTableSymbol _selectedSymbol;
        private ISelectedTableSymbol SelectedSymbol
        {
            get => _selectedSymbol;
            // The old symbol is unsubscribed before the new one is stored, so events from a
            // replaced symbol stop updating the status. Assigning the same instance does nothing,
            // so no handler is attached twice.
            set
            {
                if (_selectedSymbol != value)
                {
                    if (_selectedSymbol != null)
                    {
                        ((INotifyPropertyChanged)_selectedSymbol).PropertyChanged -= OnSelectedSymbolPropertyChanged;
                    }

                    _selectedSymbol = value;

                    if (_selectedSymbol != null)
                    {
                        ((INotifyPropertyChanged)_selectedSymbol).PropertyChanged += OnSelectedSymbolPropertyChanged;
                    }

                    RefreshStatusText(value);
                }
            }
        }

        /// <summary>
        /// Property changes from a sender that is not a WithSynchronizationStatus are ignored.
        /// </summary>
        private void OnSelectedSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is Ellevo.Data.WithSynchronizationStatus withStatus))
            {
                return;
            }

            RefreshStatusText(withStatus);

        }

        /// <summary>
        /// Only two statuses produce text. For example, NotStarted gives "Loading", and Faulted
        /// with no ErrorMessage gives "Unable to load symbol information". A null symbol makes the
        /// switch value null, so it falls to default and clears the text, as do all other statuses.
        /// </summary>
        private void RefreshStatusText(Ellevo.Data.WithSynchronizationStatus withStatus)
        {
            string newStatusText;
            switch (withStatus?.Status)
            {
                case Ellevo.Data.SynchronizationStatus.NotStarted:
                    newStatusText = "Loading";
                    break;
                case Ellevo.Data.SynchronizationStatus.Faulted:
                    newStatusText = withStatus.ErrorMessage ?? "Unable to load symbol information";
                    break;
                default:
                    newStatusText = null;
                    break;
            }

            SetValue(__statusTextPropertyKey, newStatusText);
        }

        /// <summary>
        /// The key is private, so only this class can set StatusText; the public property reads
        /// through the key's DependencyProperty.
        /// </summary>
        static readonly DependencyPropertyKey __statusTextPropertyKey = DependencyProperty.RegisterReadOnly("StatusText", typeof(string), typeof(TableFieldsSelectionWindow), null);
        public string StatusText => (string)GetValue(__statusTextPropertyKey.DependencyProperty);

        public TableFieldsModel FieldsModel { get; }

        private void OnClearButtonClicked(object sender, RoutedEventArgs e)
        {
            FieldsModel.Clear();
        }

        private void OnAddAllButtonClicked(object sender, RoutedEventArgs e)
        {
            FieldsModel.SelectAll();
        }

        /// <summary>
        /// Setting DialogResult reports the outcome to the caller of ShowDialog.
        /// </summary>
        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void OnSortAvailableFieldsAscClicked(object sender, RoutedEventArgs e)
        {
            FieldsModel.SortAvailableFields(true);
        }

        private void OnSortAvailableFieldsDescClicked(object sender, RoutedEventArgs e)
        {
            FieldsModel.SortAvailableFields(false);
        }

        private void OnSortSelectedFieldsAscClicked(object sender, RoutedEventArgs e)
        {
            FieldsModel.SortSelectedFields(true);
        }

        private void OnSortSelectedFieldsDescClicked(object sender, RoutedEventArgs e)
        {
            FieldsModel.SortSelectedFields(false);
        }


    }


    /// <summary>
    /// Attached Popup property for toggle buttons: setting it hooks the button's Checked event so
    /// that checking it opens the popup.
    /// </summary>
    internal class TriggerPopup : ToggleButton
    {
        public static void SetPopup(DependencyObject o, Popup popup)
        {
            o.SetValue(PopupProperty, popup);
        }

        public static Popup GetPopup(DependencyObject o)
        {
            return (Popup)o.GetValue(PopupProperty);
        }

        /// <summary>
        /// The target is cast to ToggleButton, so the property may only be attached to toggle
        /// buttons.
        /// </summary>
        public static void OnPopupChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            ToggleButton me = (ToggleButton) o;
            me.Checked += OnChecked;
        }

        /// <summary>
        /// The popup takes the button's DataContext and is placed below the button before it opens.
        /// </summary>
        private static void OnChecked(object sender, RoutedEventArgs e)
        {
            ToggleButton button = (ToggleButton) sender;
            Popup popup = (Popup) button.GetValue(PopupProperty);

            popup.DataContext = button.DataContext;
            popup.PlacementTarget = button;
            popup.Placement = PlacementMode.Bottom;
            popup.IsOpen = true;

            EventHandler onClosed = null;

            // The handler removes itself after the first Closed event, so each opening adds
            // exactly one close handler that unchecks the button.
            onClosed = (EventHandler) ((closedSender, closedArgs) =>
            {
                button.IsChecked = false;
                popup.Closed -= onClosed;
            });
            popup.Closed += onClosed;
        }

        private static DependencyProperty PopupProperty = DependencyProperty.RegisterAttached("Popup", typeof(Popup), typeof(TriggerPopup), new PropertyMetadata(OnPopupChanged));

    }
}
