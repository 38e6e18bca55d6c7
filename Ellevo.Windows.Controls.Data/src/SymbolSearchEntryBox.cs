/*
 * A WPF templated control for building a symbol search: a search text box that offers namespace
 * suggestions in a popup, three drop-down filters for symbol types, exchanges and data providers,
 * and checkboxes for unpermissioned and expired symbols. Setting DataSource starts a namespace
 * lookup that fills the suggestion list, and builds a DataProvidersBag plus an ExchangesBag that
 * is created on top of it. Template parts are looked up again on each OnApplyTemplate, and their
 * handlers are re-attached. Every filter edit flows through FilterPropertyChanged into
 * UpdateDisplayState and, unless RequireUserConfirmation is set, into ApplyFilters, which
 * publishes a new read-only Filter snapshot and its text description. When confirmation is
 * required, the Apply button commits the snapshot, and UpdateDisplayState enables that button only
 * while the live selection differs from Filter.
 */
namespace Ellevo.Windows.Controls.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Input;
    using QuadeRex;
    using QuadeRex.Collections;
    using Ellevo.Data;
    using JetBrains.Annotations;
    using Presentation;
    using Telemetry;

    /// <summary>
    /// Keeps the live selection (the selected flags on _symbolTypes and the two bags) apart from
    /// the committed Filter snapshot. The two are compared to decide whether Apply is enabled, and
    /// the cancel paths copy Filter back into the live selection.
    /// </summary>
    public class SymbolSearchEntryBox : Control
    {
        /// <summary>
        /// Public dependency property identifiers. Each is assigned by ref in the static
        /// constructor through the PropertyHelper chain, not in its declaration.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty;
        public static readonly DependencyProperty TypesDescriptionProperty;
        public static readonly DependencyProperty ExchangesDescriptionProperty;
        public static readonly DependencyProperty DataProvidersDescriptionProperty;
        public static readonly DependencyProperty FilterProperty;
        public static readonly DependencyProperty SearchTextProperty;
        public static readonly DependencyProperty ExchangesSearchEnabledProperty;
        public static readonly DependencyProperty ExchangesSelectionProperty;
        public static readonly DependencyProperty DataProvidersSelectionProperty;
        public static readonly DependencyProperty ApplyButtonEnabledProperty;
        public static readonly DependencyProperty ShowFilterDescriptionProperty;
        public static readonly DependencyProperty FilterDescriptionProperty;
        public static readonly DependencyProperty RequireUserConfirmationProperty;
        public static readonly DependencyProperty RefinedSearchEnabledProperty;
        public static readonly DependencyProperty LimitSearchToSelectedFolderProperty;
        public static readonly DependencyProperty ShowSuggestionsProperty;
        public static readonly DependencyProperty LoadingStatusProperty;
        public static readonly DependencyProperty LoadingInfoTextProperty;
        public static readonly DependencyProperty FolderFilterTextProperty;
        public static readonly DependencyProperty HelpButtonLinkProperty;
        public static readonly DependencyProperty DataProvidersVisibleProperty;

        /// <summary>
        /// Keys for the read-only properties. Bindings and outside callers using the public
        /// identifiers can only read Filter, LoadingStatus, LoadingInfoText and ApplyButtonEnabled;
        /// writes go through these keys.
        /// </summary>
        private static readonly DependencyPropertyKey FilterPropertyKey;
        private static readonly DependencyPropertyKey LoadingStatusPropertyKey;
        private static readonly DependencyPropertyKey LoadingInfoTextPropertyKey;
        private static readonly DependencyPropertyKey ApplyButtonEnabledPropertyKey;

        /// <summary>
        /// These are two-way bound to the IsChecked property of the matching checkboxes in
        /// OnApplyTemplate, so the checkbox state and these values stay in step.
        /// </summary>
        internal static readonly DependencyProperty ShowUnpermissionedProperty;
        internal static readonly DependencyProperty ShowExpiredProperty;

        /// <summary>
        /// Bubbling routed event that re-raises key presses in the search box that the suggestion
        /// logic did not consume; see RaiseSearchBoxPreviewKeyDownEvent.
        /// </summary>
        public static readonly RoutedEvent SearchBoxPreviewKeyDownEvent;

        /// <summary>
        /// Codes of the selected symbol types, in _symbolTypes order, rebuilt by
        /// OnSymbolTypesChanged. It feeds the types part of Filter, the types description and the
        /// Apply-button comparison.
        /// </summary>
        private List<string> _currentTypes = new List<string>();

        #region Fields...

        private MarketConnection _connection;
        /// <summary>
        /// Fixed list built in the constructor. Its order sets the order of codes in _currentTypes
        /// and therefore in the descriptions.
        /// </summary>
        private SymbolTypeItem[] _symbolTypes;
        private DataProvidersBag _dataProvidersBag;
        private ExchangesBag _exchangesBag;
        /// <summary>
        /// Snapshots taken when a drop-down popup opens. Cancel restores them, and popup close
        /// compares against them to decide on telemetry. They are reset to null on close and when a
        /// bag becomes ready.
        /// </summary>
        private List<string> _exchangesBagBookmark;
        private List<IDataProviderItem> _dataProvidersBagBookmark;
        private HashSet<string> _currentTypesBookmark;

        private ListBox _marketsListBox;
        private ListBox _dataProvidersListBox;
        private TextBox _searchTextBox;
        private HintTextBox _marketsTextBox;
        private HintTextBox _dataProvidersTextBox;
        private HintTextBox _folderFilterTextBox;

        private ButtonBase _applyButton;
        private ButtonBase _cancelButton;
        private CheckBox _showUnpermissionedCheckBox;
        private CheckBox _showExpiredChechBox;
        private CheckBox _limitSearchCheckBox;
        private SymbolSearchDropDown _typesDropDown;
        private SymbolSearchDropDown _exchangesDropDown;
        private SymbolSearchDropDown _dataProvidersDropDown;

        /// <summary>
        /// The facet that the current namespace lookup came from. LoadDataHubNamespaces compares
        /// against it so that the same facet is not queried twice.
        /// </summary>
        private DataHubSymbolsFacet _dataHubFacet;
        /// <summary>
        /// The pending namespace lookup. It stays non-null until it reaches Synchronized or is
        /// cleared when the facet changes or the control dies.
        /// </summary>
        private SynchronizedResult<ReadOnlyArray<UserDataSource>> _namespacesLookupResult;
        /// <summary>
        /// Suggestion items. The suggestions ListBox uses this collection directly as its
        /// ItemsSource, so rebuilding it refreshes the popup.
        /// </summary>
        private readonly SuppressableObservableCollection<string> _namespaces;
        private ListBox _suggestionsListBox;
        private Popup _suggestionsPopup;
        /// <summary>
        /// Created on the first Loaded and released in OnControlDead, which drops the namespace
        /// lookup when the control goes away.
        /// </summary>
        private ElementLifetimeManager _lifetimeManager;

        #endregion

        #region Ctors...

        static SymbolSearchEntryBox()
        {
           // Bubble routing lets any ancestor handle the re-raised search box keys, and the
           // KeyEventHandler type matches the event accessor below.
           SearchBoxPreviewKeyDownEvent = EventManager.RegisterRoutedEvent(
                "SearchBoxPreviewKeyDown",
                RoutingStrategy.Bubble,
                typeof(KeyEventHandler),
                typeof(SymbolSearchEntryBox)
            );

            // Makes the theme look up this control's default style and template under its own type
            // key rather than under Control's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolSearchEntryBox), new FrameworkPropertyMetadata(typeof(SymbolSearchEntryBox)));

            // Each Register call writes its identifier into the referenced static field. Filter
            // starts from SymbolSearchFilterData.MakeDefault(). RefinedSearchEnabled and
            // LimitSearchToSelectedFolder carry change and coerce callbacks, so the limit flag is
            // forced to false while refined search is off.
            var helper = new PropertyHelper<SymbolSearchEntryBox>()
                            .Register<MarketConnection>(ref DataSourceProperty,     "DataSource", FrameworkPropertyMetadataOptions.None, OnDataSourceChanged)
                            .Register<string>(ref TypesDescriptionProperty,          "TypesDescription")
                            .Register<string>(ref ExchangesDescriptionProperty,      "ExchangesDescription")
                            .Register<string>(ref DataProvidersDescriptionProperty,  "DataProvidersDescription")
                            .Register<string>(ref SearchTextProperty,                "SearchText")
                            .Register<bool?>(ref ExchangesSearchEnabledProperty,     "ExchangesSearchEnabled",   false)
                            .Register<IEnumerable<IExchangeItem>>(ref ExchangesSelectionProperty,        "ExchangesSelection")
                            .Register<IEnumerable<IDataProviderItem>>(ref DataProvidersSelectionProperty,    "DataProvidersSelection")
                            .RegisterReadOnly<SymbolSearchFilterData>(ref FilterPropertyKey,         ref FilterProperty, "Filter", SymbolSearchFilterData.MakeDefault())
                            .Register<bool>(ref ShowUnpermissionedProperty,        "ShowUnpermissioned",        false)
                            .Register<bool>(ref ShowExpiredProperty,               "ShowExpired", true)
                            .Register<bool>(ref ShowFilterDescriptionProperty,     "ShowFilterDescription",    true)
                            .Register<string>(ref FilterDescriptionProperty,         "FilterDescription")
                            .Register<bool>(ref RequireUserConfirmationProperty,   "RequireUserConfirmation", false)
                            .Register<bool>(ref RefinedSearchEnabledProperty,      "RefinedSearchEnabled", new FrameworkPropertyMetadata(true, OnRefinedSearchEnabledChanged))
                            .Register<bool>(ref LimitSearchToSelectedFolderProperty,    "LimitSearchToSelectedFolder", new FrameworkPropertyMetadata(BooleanBoxes.FalseBox, OnLimitSearchToSelectedFolderChanged, OnCoerceLimitSearchSearchToSelectedFolder))
                            .Register<bool>(ref ShowSuggestionsProperty,           "ShowSuggestions")
                            .RegisterReadOnly<bool>(ref ApplyButtonEnabledPropertyKey,     ref ApplyButtonEnabledProperty, "ApplyButtonEnabled", false)
                            .RegisterReadOnly<string>(ref LoadingInfoTextPropertyKey,        ref LoadingInfoTextProperty, "LoadingInfoText")
                            .RegisterReadOnly<SynchronizationStatus>(ref LoadingStatusPropertyKey,          ref LoadingStatusProperty, "LoadingStatus")
                            .Register<string>(ref FolderFilterTextProperty,          "FolderFilterText")
                            .Register<string>(ref HelpButtonLinkProperty,            "HelpButtonLink")
                            .Register<bool>(ref DataProvidersVisibleProperty,      "DataProvidersVisible", true);
        }

        public SymbolSearchEntryBox()
        {
            // The codes are what Filter and _currentTypes carry. The display names appear only in
            // descriptions, through SymbolTypeResolver.
            _symbolTypes = new[]
            {
                new SymbolTypeItem("Stock",             "S"),
                new SymbolTypeItem("Future",            "F"),
                new SymbolTypeItem("Future Option",     "FO"),
                new SymbolTypeItem("Index",             "ID"),
                new SymbolTypeItem("Spot",              "SP"),
                new SymbolTypeItem("ISO Data",          "IS"),
                new SymbolTypeItem("Continuous Contract","C"),
                new SymbolTypeItem("Alias",             "A"),
                new SymbolTypeItem("FOREX",             "FX"),
                new SymbolTypeItem("Statistics",        "ST"),
                new SymbolTypeItem("ETF",               "ET"),
                new SymbolTypeItem("Spot Forward",      "SF")
            };

            // Any reported property change on an item, such as toggling Selected, rebuilds
            // _currentTypes and the tri-state flag. Bulk loops over the items therefore trigger it
            // once for each reported change.
            for (int i = 0; i < _symbolTypes.Length; ++i)
                _symbolTypes[i].PropertyChanged += (s, a) => OnSymbolTypesChanged();

            _namespaces = new SuppressableObservableCollection<string>();
            // Lifetime tracking starts on Loaded rather than here; the manager is given the
            // element itself in OnLoaded.
            Loaded += OnLoaded;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once. The null check keeps a single manager until
            // OnControlDead disposes it and sets it back to null.
            if (_lifetimeManager == null)
                _lifetimeManager = new ElementLifetimeManager(this, OnControlDead);
        }

        /// <summary>
        /// Callback from ElementLifetimeManager; the windowClosed flag is not used. The finally
        /// block disposes and clears the manager even if dropping the lookup throws, so a later
        /// Loaded can create a new one.
        /// </summary>
        void OnControlDead(bool windowClosed)
        {
            try
            {
                ClearNamespacesLookupQuery();
            }
            finally
            {
                _lifetimeManager.Dispose();
                _lifetimeManager = null;
            }
        }

        #endregion

        #region Direct Suggestions Support and Handling

        /// <summary>
        /// The setter moves both handlers from the old list to the new one and points the new list
        /// at _namespaces. Assigning the same instance does nothing, so OnApplyTemplate can
        /// reassign it without doubling the handlers.
        /// </summary>
        ListBox SuggestionsListBox
        {
            get => _suggestionsListBox;
            set
            {
                if (_suggestionsListBox != value)
                {
                    if (_suggestionsListBox != null)
                    {
                        _suggestionsListBox.SelectionChanged -= OnSuggestionListBoxChanged;
                        _suggestionsListBox.PreviewMouseLeftButtonDown -= OnSuggestionListBoxMouseDown;
                    }
                    _suggestionsListBox = value;
                    if (_suggestionsListBox != null)
                    {
                        _suggestionsListBox.ItemsSource = _namespaces;
                        _suggestionsListBox.SelectionChanged += OnSuggestionListBoxChanged;
                        _suggestionsListBox.PreviewMouseLeftButtonDown += OnSuggestionListBoxMouseDown;
                    }
                }
            }
        }

        /// <summary>
        /// Handles a click on a suggestion in the preview phase. It finds the clicked ListBoxItem,
        /// maps it to its index, and replaces the namespace in the search text while keeping the
        /// symbol part. It then hides the popup and returns focus to the search box. Marking the
        /// event handled keeps the ListBox's own click processing from running as well.
        /// </summary>
        private void OnSuggestionListBoxMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Reacts only when the click came from inside this control's own suggestions list, not
            // from some other ListBox under the pointer.
            if (SuggestionsListBox != null
                && SuggestionsListBox == VisualTreeUtils.OriginalSourceOrVisualParent<ListBox>(e, this))
            {
               var origSource = VisualTreeUtils.OriginalSourceOrVisualParent<ListBoxItem>(e);

               if (origSource != null
                   && origSource.IsChildOf(SuggestionsListBox))
               {
                   // IndexFromContainer yields -1 when the element is not a container of this
                   // list, and IsValidIndex filters that case out.
                   int i = SuggestionsListBox.ItemContainerGenerator.IndexFromContainer(origSource);

                   if (QuadeRex.Collections.CollectionExtensions.IsValidIndex(SuggestionsListBox.Items, i))
                   {
                       if (SuggestionsListBox.Items[i] is string ns)
                       {
                            SuggestionsListBox.ScrollIntoView(SuggestionsListBox.Items[i]);
                            // DisectSearchText returns namespace, symbol and whether the caret is
                            // in the namespace; only the symbol is kept here, so it survives the
                            // namespace change.
                            var (_, sym, _) = DataHubUtil.DisectSearchText(_searchTextBox?.Text, default);
                            ChangeNamespace(ns, sym);
                            ShowSuggestions = false;
                            _searchTextBox.Focus();
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the text as ![namespace]symbol. For example, namespace "fx" with symbol "EURUSD"
        /// gives "![fx]EURUSD", and a null symbol gives "![fx]".
        /// </summary>
        private void ChangeNamespace(string? newNamespace, string? symbol)
        {
            if (_searchTextBox != null)
            {
                var newText = $"![{newNamespace}]{symbol ?? string.Empty}";
               
                // Written without running OnSearchTextBoxTextChanged, so swapping the namespace
                // neither toggles the suggestions nor clears the folder filter.
                SetTextDirectly(newText);

               // With no symbol yet, the caret moves past the closing bracket so that the user can
               // type the symbol straight away.
               if (string.IsNullOrEmpty(symbol) && _searchTextBox != null)
               {
                    _searchTextBox.Select(_searchTextBox!.Text?.Length ?? 0, 0);
               }
            }
        }


        /// <summary>
        /// Detaches the TextChanged handler for the duration of the write and puts back the caret
        /// index from before the write. The finally block re-attaches the handler even if setting
        /// Text throws. The SearchText binding still updates, because it does not depend on that
        /// handler.
        /// </summary>
        void SetTextDirectly(string? text)
        {
            if (_searchTextBox != null)
            {
                _searchTextBox.TextChanged -= OnSearchTextBoxTextChanged;
                var caretIndex = _searchTextBox.CaretIndex;
                try
                {
                    _searchTextBox.Text = text ?? string.Empty;
                    _searchTextBox.CaretIndex = caretIndex;
                }
                finally
                {
                    _searchTextBox.TextChanged += OnSearchTextBoxTextChanged;
                }
            }
        }

        /// <summary>
        /// Runs for every selection change in the list, including the arrow-key moves made by
        /// TryHandleAsNavigationKeys, so the namespace in the text follows the highlighted item
        /// live. The symbol part parsed at the current caret is kept. Setting Handled stops this
        /// bubbling SelectionChanged from reaching ancestors.
        /// </summary>
        private void OnSuggestionListBoxChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!e.Handled)
            {
                e.Handled = true;
                // Parses SearchText rather than the box text. The binding uses the PropertyChanged
                // trigger, so SearchText tracks typing.
                var (_, sym, _) = DataHubUtil.DisectSearchText(SearchText, _searchTextBox?.CaretIndex ?? 0);
                
                if (SuggestionsListBox?.SelectedItem is string selectedNamespace)
                {
                    ChangeNamespace(selectedNamespace, sym);
                }
            }
        }

        /// <summary>
        /// The setter closes the old popup and moves the placement callback to the new one. The new
        /// popup is anchored to _searchTextBox, so OnApplyTemplate must assign the search box
        /// before this property.
        /// </summary>
        Popup SuggestionsPopup
        {
            get => _suggestionsPopup;
            set
            {
                if (value != _suggestionsPopup)
                {
                    if (_suggestionsPopup != null)
                    {
                        _suggestionsPopup.IsOpen = false;
                        _suggestionsPopup.CustomPopupPlacementCallback -= OnSuggestionsPopupPlacement;
                    }
                    _suggestionsPopup = value;
                    if (_suggestionsPopup != null)
                    {
                        _suggestionsPopup.PlacementTarget = _searchTextBox;
                        _suggestionsPopup.Placement = PlacementMode.Custom;
                        _suggestionsPopup.CustomPopupPlacementCallback += OnSuggestionsPopupPlacement;
                    }
                }
            }
        }
 
        /// <summary>
        /// Places the popup directly under the text box, at the horizontal position of the caret.
        /// For example, with the caret at x=42 and a box 24 high, the popup goes to (42, 24).
        /// Without a caret coordinate it aligns with the box's left edge.
        /// </summary>
        private CustomPopupPlacement[] OnSuggestionsPopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            double horizontalOffset = 0;
            if (_searchTextBox != null!)
            {
                horizontalOffset = SymbolEntryControl.GetTextBoxCaretCoordinate(_searchTextBox) ?? 0;
            }
            var p = new CustomPopupPlacement(new Point(horizontalOffset, targetSize.Height), PopupPrimaryAxis.Horizontal);

            return new[] { p };
        }

        private void LoadDataHubNamespaces(DataHubSymbolsFacet? facet)
        {
            // Re-setting the same facet keeps the current lookup and suggestions untouched.
            if (_dataHubFacet == facet) return;
            _dataHubFacet = facet;
            // Drops the previous lookup before starting another, so a late status change from the
            // old query cannot overwrite the new list.
            ClearNamespacesLookupQuery();
            _namespacesLookupResult = _dataHubFacet?.GetUserDataSources();
            // Subscribes only while the lookup is still synchronizing. Results that are already
            // finished are handled by the direct call below.
            if (_namespacesLookupResult?.IsSynchronizing() == true)
            {
                NotifyPropertyChangedHelpers.AddPropertyChangedHandler(_namespacesLookupResult, OnNamespacesLookupPropertyChanged);
            }
            // Called directly so that the current state is shown at once. A result that was
            // already Synchronized fills the list here and is released immediately.
            OnNamespacesLookupPropertyChanged(_namespacesLookupResult, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        private void ClearNamespacesLookupQuery()
        {
           // Returns early when nothing is pending, so repeated calls from the facet change,
           // completion and control death do no harm.
           if (_namespacesLookupResult == null)
               return;

            // The handler is removed before Dispose, so no notification raised during or after
            // disposal reaches this control.
            _namespacesLookupResult.RemovePropertyChangedHandler(OnNamespacesLookupPropertyChanged);
            _namespacesLookupResult?.Dispose();
            _namespacesLookupResult = null;
        }

        private void OnNamespacesLookupPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Ignores events from a result that is no longer current and from properties other
            // than Status. Once the namespaces are loaded, the result is released. While it is
            // synchronizing or in Error it stays attached.
            if (sender == _namespacesLookupResult
                && NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, e)
                && UpdateNamespaces(_namespacesLookupResult))
            {
                ClearNamespacesLookupQuery();
            }
        }

        /// <summary>
        /// Maps the lookup status to LoadingStatus and LoadingInfoText, and rebuilds _namespaces. A
        /// null result counts as NotStarted and leaves the list empty. Only the Synchronized status
        /// fills the list and returns true.
        /// </summary>
        private bool UpdateNamespaces(SynchronizedResult<ReadOnlyArray<UserDataSource>>? namespacesResult)
        {
            var status = namespacesResult?.Status;

            var synchStatus = status ?? SynchronizationStatus.NotStarted;

            LoadingStatus = synchStatus;

            // Synchronizing shows "Fetching namespaces...", Error shows the result's message or a
            // fallback, and every other status clears the text to null.
            LoadingInfoText = synchStatus switch
            {
                SynchronizationStatus.Synchronizing => "Fetching namespaces...",
                SynchronizationStatus.Error         => namespacesResult!.ErrorMessage ?? "Unable to load namespaces.",
                _                                   => null
            };

            // Suppresses change notifications until the method returns, so the bound list sees one
            // refresh instead of one per cleared or added namespace.
            using var _ = _namespaces.SuppressUpdatesSection();

            // The list is cleared on every status, so a failed or in-progress lookup shows no
            // stale suggestions.
            _namespaces.Clear();

            if (synchStatus == SynchronizationStatus.Synchronized)
            {
                foreach (var source in namespacesResult!.Result)
                {
                    _namespaces.Add(source.Namespace);
                }
                return true;
            }

            return false;
        }

        #endregion

        #region Properties...

        /// <summary>
        /// The setter writes through the read-only key. Bindings on LoadingStatusProperty cannot
        /// set it; only this CLR setter can.
        /// </summary>
        [PublicAPI]
        public SynchronizationStatus LoadingStatus
        {
            get => (SynchronizationStatus)GetValue(LoadingStatusProperty);
            set => SetValue(LoadingStatusPropertyKey, value);
        }

        [PublicAPI]
        public string? LoadingInfoText
        {
            get => (string?)GetValue(LoadingInfoTextProperty);
            set => SetValue(LoadingInfoTextPropertyKey, value);
        }

        /// <summary>
        /// Exposes the same item instances the control listens to, so toggling Selected on them
        /// from the template updates _currentTypes.
        /// </summary>
        [PublicAPI]
        public IEnumerable<SymbolTypeItem> SymbolTypes => _symbolTypes;

        [PublicAPI]
        public event KeyEventHandler SearchBoxPreviewKeyDown
        {
            add     => AddHandler(SearchBoxPreviewKeyDownEvent, value);
            remove  => RemoveHandler(SearchBoxPreviewKeyDownEvent, value);
        }


        #region Binding Properties

        /// <summary>
        /// Changing this runs OnDataSourceChanged, which reloads the namespaces and replaces both
        /// bags.
        /// </summary>
        [PublicAPI]
        public MarketConnection? DataSource
        {
            get => GetValue(DataSourceProperty) as MarketConnection;
            set => SetValue(DataSourceProperty, value);
        }

        [PublicAPI]
        public string? TypesDescription
        {
            get => GetValue(TypesDescriptionProperty) as string;
            set => SetValue(TypesDescriptionProperty, value);
        }
 
        [PublicAPI]
        public string? ExchangesDescription
        {
            get => GetValue(ExchangesDescriptionProperty) as string;
            set => SetValue(ExchangesDescriptionProperty, value);
        }

        [PublicAPI]
        public string? DataProvidersDescription
        {
            get => GetValue(DataProvidersDescriptionProperty) as string;
            set => SetValue(DataProvidersDescriptionProperty, value);
        }
  
        /// <summary>
        /// The committed filter. ApplyFilters and OnApplyButtonClick replace it as a whole, and the
        /// cancel paths read it back into the live selection.
        /// </summary>
        [PublicAPI]
        public SymbolSearchFilterData? Filter
        {
            get => GetValue(FilterProperty) as SymbolSearchFilterData;
            set => SetValue(FilterPropertyKey, value);
        }


        #endregion Binding Properties

        /// <summary>
        /// Two-way bound to the search TextBox with the PropertyChanged trigger, so it changes on
        /// each keystroke.
        /// </summary>
        [PublicAPI]
        public string? SearchText
        {
            get => GetValue(SearchTextProperty) as string;
            set => SetValue(SearchTextProperty, value);
        }

        [PublicAPI]
        public string? FolderFilterText
        {
            get => GetValue(FolderFilterTextProperty) as string;
            set => SetValue(FolderFilterTextProperty, value);
        }

        [PublicAPI]
        public string? HelpButtonLink
        {
            get => GetValue(HelpButtonLinkProperty) as string;
            set => SetValue(HelpButtonLinkProperty, value);
        }

        /// <summary>
        /// Defaults to false and is set to true in GetDataProvidersAndExchanges when a connection
        /// exists.
        /// </summary>
        [PublicAPI]
        public bool? ExchangesSearchEnabled
        {
            get => GetValue(ExchangesSearchEnabledProperty) as bool?;
            set => SetValue(ExchangesSearchEnabledProperty, value);
        }

        /// <summary>
        /// Array copy of the exchange bag's current list, or null when that list is empty.
        /// ExchangesListChanged sets it.
        /// </summary>
        [PublicAPI]
        public IEnumerable<IExchangeItem>? ExchangesSelection
        {
            get => GetValue(ExchangesSelectionProperty) as IEnumerable<IExchangeItem>;
            set => SetValue(ExchangesSelectionProperty, value);
        }

        [PublicAPI]
        public IEnumerable<IDataProviderItem>? DataProvidersSelection
        {
            get => GetValue(DataProvidersSelectionProperty) as IEnumerable<IDataProviderItem>;
            set => SetValue(DataProvidersSelectionProperty, value);
        }

        /// <summary>
        /// When false, each filter edit is applied at once. When true, edits wait for the Apply
        /// button, and ApplyButtonEnabled shows whether they differ from Filter.
        /// </summary>
        [PublicAPI]
        public bool RequireUserConfirmation
        {
            get => (bool)GetValue(RequireUserConfirmationProperty);
            set => SetValue(RequireUserConfirmationProperty, value);
        }

        [PublicAPI]
        public bool? ApplyButtonEnabled
        {
            get => GetValue(ApplyButtonEnabledProperty) as bool?;
            private set => SetValue(ApplyButtonEnabledPropertyKey, value);
        }

        [PublicAPI]
        internal bool ShowUnpermissioned
        {
            get => (bool)GetValue(ShowUnpermissionedProperty);
            set => SetValue(ShowUnpermissionedProperty, value);
        }

        [PublicAPI]
        internal bool ShowExpired
        {
            get => (bool)GetValue(ShowExpiredProperty);
            set => SetValue(ShowExpiredProperty, value);
        }

        [PublicAPI]
        public bool ShowFilterDescription
        {
            get => (bool)GetValue(ShowFilterDescriptionProperty);
            set => SetValue(ShowFilterDescriptionProperty, value);
        }

        [PublicAPI]
        public string? FilterDescription
        {
            get => GetValue(FilterDescriptionProperty) as string;
            set => SetValue(FilterDescriptionProperty, value);
        }

        /// <summary>
        /// Coerced to false while RefinedSearchEnabled is false. A value set meanwhile is kept as
        /// the base value and comes back once refined search is enabled again.
        /// </summary>
        [PublicAPI]
        public bool LimitSearchToSelectedFolder
        {
            get => (bool)GetValue(LimitSearchToSelectedFolderProperty);
            set => SetValue(LimitSearchToSelectedFolderProperty, value);
        }

        [PublicAPI]
        public bool RefinedSearchEnabled
        {
            get => (bool)GetValue(RefinedSearchEnabledProperty);
            set => SetValue(RefinedSearchEnabledProperty, value);
        }

        [PublicAPI]
        public bool ShowSuggestions
        {
            get => (bool)GetValue(ShowSuggestionsProperty);
            set => SetValue(ShowSuggestionsProperty, value);
        }

        /// <summary>
        /// Only assignments through this CLR setter refresh the show-unpermissioned checkbox
        /// enablement. A binding or a direct SetValue on the property does not run that refresh.
        /// </summary>
        [PublicAPI]
        public bool DataProvidersVisible
        {
            get => (bool)GetValue(DataProvidersVisibleProperty);
            set
            {
                SetValue(DataProvidersVisibleProperty, value);
                UpdateShowUnpermissionedEnablement();
            }
        }

        /// <summary>
        /// Reads false when the checkbox part is missing, and writes are then ignored.
        /// </summary>
        private bool ShowUnpermissionedEnabled
        {
            get => _showUnpermissionedCheckBox != null && _showUnpermissionedCheckBox.IsEnabled;
            set { if (_showUnpermissionedCheckBox != null) _showUnpermissionedCheckBox.IsEnabled = value; }
        }

        /// <summary>
        /// Each write also re-evaluates the show-unpermissioned checkbox, since that checkbox
        /// depends on both drop-downs being enabled.
        /// </summary>
        private bool DataProvidersDropdownEnabled
        {
            get => _dataProvidersDropDown != null && _dataProvidersDropDown.IsEnabled;
            set
            {
                if (_dataProvidersDropDown != null)
                {
                    _dataProvidersDropDown.IsEnabled = value;
                    UpdateShowUnpermissionedEnablement();
                }
            }
        }

        private bool ExchangesDropdownEnabled
        {
            get => _exchangesDropDown != null && _exchangesDropDown.IsEnabled;
            set
            {
                if (_exchangesDropDown != null)
                {
                    _exchangesDropDown.IsEnabled = value;
                    UpdateShowUnpermissionedEnablement();
                }
            }
        }

       #endregion
        #region Template Handling

        /// <summary>
        /// May run again when the template is replaced. For the parts with event hookups, the old
        /// instance's handlers are removed before the new part is looked up. Parts are fetched with
        /// as, so a missing part leaves its field null.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _marketsListBox = GetTemplateChild("PART_MarketsList") as ListBox;
            _dataProvidersListBox = GetTemplateChild("PART_DataProvidersList") as ListBox;

            if (_searchTextBox != null)
            {
                _searchTextBox.KeyDown -= OnSearchTextBoxKeyDown;
                _searchTextBox.PreviewKeyDown -= OnSearchTextPreviewKeyDown;
            }
            // The search box must be assigned before SuggestionsPopup below, because the popup
            // setter uses it as PlacementTarget.
            _searchTextBox = GetTemplateChild("PART_SearchTextBox") as TextBox;
            if (_searchTextBox != null)
            {
                var searchTextBinding = new Binding("SearchText")
                {
                    Source        = this,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                // The PropertyChanged trigger pushes each keystroke into SearchText, which
                // OnSuggestionListBoxChanged parses.
                _searchTextBox.SetBinding(TextBox.TextProperty, searchTextBinding);
                _searchTextBox.KeyDown += OnSearchTextBoxKeyDown;
                _searchTextBox.PreviewKeyDown += OnSearchTextPreviewKeyDown;
                _searchTextBox.TextChanged += OnSearchTextBoxTextChanged;

                // Leaving the search box always hides the suggestion popup.
                _searchTextBox.LostFocus += (sender, args) => ShowSuggestions = false;
            }
            // Placed after the search box lookup so that the popup anchors to the new box.
            SuggestionsPopup        = GetTemplateChild("PART_Popup") as Popup;
            SuggestionsListBox      = GetTemplateChild("PART_NamespacesListBox") as ListBox;

            if (_applyButton != null)
            {
                _applyButton.Click -= OnApplyButtonClick;
            }
            _applyButton = GetTemplateChild("PART_ApplyButton") as ButtonBase;
            if (_applyButton != null)
            {
                _applyButton.Click += OnApplyButtonClick;
            }
            if (_cancelButton != null)
            {
                _cancelButton.Click -= OnCancelButtonClick;
            }
            _cancelButton = GetTemplateChild("PART_CancelButton") as ButtonBase;
            if (_cancelButton != null)
            {
                _cancelButton.Click += OnCancelButtonClick;
            }
            if (_marketsTextBox != null)
            {
                _marketsTextBox.TextChanged -= OnMarketsTextChanged;
                _marketsTextBox.PreviewKeyDown -= OnMarketsTextBoxPreviewKeyDown;
            }
            _marketsTextBox = GetTemplateChild("PART_MarketSearchBox") as HintTextBox;
            if (_marketsTextBox != null)
            {
                _marketsTextBox.TextChanged += OnMarketsTextChanged;
                _marketsTextBox.PreviewKeyDown += OnMarketsTextBoxPreviewKeyDown;
            }
            if (_dataProvidersTextBox != null)
            {
                _dataProvidersTextBox.TextChanged -= OnDataProvidersTextChanged;
                _dataProvidersTextBox.PreviewKeyDown -= OnDataProvidersTextBoxPreviewKeyDown;
            }
            _dataProvidersTextBox = GetTemplateChild("PART_DataProvidersSearchBox") as HintTextBox;
            if (_dataProvidersTextBox != null)
            {
                _dataProvidersTextBox.TextChanged += OnDataProvidersTextChanged;
                _dataProvidersTextBox.PreviewKeyDown += OnDataProvidersTextBoxPreviewKeyDown;
            }
            if (_showUnpermissionedCheckBox != null)
            {
                _showUnpermissionedCheckBox.Checked          -= ExpiredCheckboxesChanged;
                _showUnpermissionedCheckBox.Unchecked        -= ExpiredCheckboxesChanged;
                _showUnpermissionedCheckBox.Click            -= OnShowUnpermissionedClicked;
            }
            _showUnpermissionedCheckBox = GetTemplateChild("PART_ShowUnpermissioned") as CheckBox;
            if (_showUnpermissionedCheckBox != null)
            {
                _showUnpermissionedCheckBox.Checked          += ExpiredCheckboxesChanged;
                _showUnpermissionedCheckBox.Unchecked        += ExpiredCheckboxesChanged;
                _showUnpermissionedCheckBox.Click            += OnShowUnpermissionedClicked;
                var showUnpBinding = new Binding
                {
                    Source = this,
                    Path   = new PropertyPath(ShowUnpermissionedProperty)
                };
                // Two-way binding: toggling the box writes ShowUnpermissioned, and setting the
                // property, as the cancel paths do, moves the box and raises its Checked or
                // Unchecked events.
                _showUnpermissionedCheckBox.SetBinding(ToggleButton.IsCheckedProperty, showUnpBinding);
                // Enabled only when there are two or more data providers. With no bag yet, the
                // lifted comparison on null gives false.
                _showUnpermissionedCheckBox.IsEnabled        = _dataProvidersBag?.DataProvidersCount > 1;
             }
            if (_showExpiredChechBox != null)
            {
                _showExpiredChechBox.Checked                 -= ExpiredCheckboxesChanged;
                _showExpiredChechBox.Unchecked               -= ExpiredCheckboxesChanged;

            }
            _showExpiredChechBox = GetTemplateChild("PART_ShowExpired") as CheckBox;
            if (_showExpiredChechBox != null)
            {
                _showExpiredChechBox.Checked                 += ExpiredCheckboxesChanged;
                _showExpiredChechBox.Unchecked               += ExpiredCheckboxesChanged;
                var showExpBinding = new Binding
                {
                    Source = this,
                    Path   = new PropertyPath(ShowExpiredProperty)
                };
                // Same two-way link for ShowExpired; its Checked and Unchecked handlers also run
                // FilterPropertyChanged.
                _showExpiredChechBox.SetBinding(ToggleButton.IsCheckedProperty, showExpBinding);
            }
            _limitSearchCheckBox = GetTemplateChild("PART_LimitSearch") as CheckBox;

            if (_typesDropDown != null)
            {
                _typesDropDown.OnCancelButtonClick -= OnTypesCancelClick;
                _typesDropDown.OnPopupOpen -= OnTypesPopupOpen;
                _typesDropDown.OnPopupClose -= OnTypesPopupClose;
                _typesDropDown.OnAllChecked -= OnAllTypesChecked;
                _typesDropDown.OnAllUnchecked -= OnAllTypesUnchecked;
                _typesDropDown.OnApplyButtonClick -= OnTypesApplyButtonClick;
            }
            _typesDropDown = GetTemplateChild("PART_TypesDropdown") as SymbolSearchDropDown;
            if (_typesDropDown != null)
            {
                _typesDropDown.OnCancelButtonClick += OnTypesCancelClick;
                _typesDropDown.OnPopupOpen += OnTypesPopupOpen;
                _typesDropDown.OnPopupClose += OnTypesPopupClose;
                _typesDropDown.OnAllChecked += OnAllTypesChecked;
                _typesDropDown.OnAllUnchecked += OnAllTypesUnchecked;
                // Initial caption only. UpdateDisplayState switches it between SELECT ALL and
                // DESELECT ALL based on the tri-state flag.
                _typesDropDown.LeftButtonTitle = "SELECT ALL";
                _typesDropDown.OnApplyButtonClick += OnTypesApplyButtonClick;
            }

            if (_exchangesDropDown != null)
            {
                _exchangesDropDown.OnCancelButtonClick -= OnExchangesCancelClick;
                _exchangesDropDown.OnPopupOpen -= OnExchngesPopupOpen;
                _exchangesDropDown.OnPopupClose -= OnExchngesPopupClose;
                _exchangesDropDown.OnAllChecked -= OnAllExchangesChecked;
                _exchangesDropDown.OnAllUnchecked -= OnAllExchangesUnchecked;
                _exchangesDropDown.OnApplyButtonClick -= OnExchangesApplyButtonClicked;
            }
            _exchangesDropDown = GetTemplateChild("PART_ExchangesDropdown") as SymbolSearchDropDown;
            if (_exchangesDropDown != null)
            {
                _exchangesDropDown.OnCancelButtonClick += OnExchangesCancelClick;
                _exchangesDropDown.OnPopupOpen += OnExchngesPopupOpen;
                _exchangesDropDown.OnPopupClose += OnExchngesPopupClose;
                _exchangesDropDown.OnAllChecked += OnAllExchangesChecked;
                _exchangesDropDown.OnAllUnchecked += OnAllExchangesUnchecked;
                _exchangesDropDown.OnApplyButtonClick += OnExchangesApplyButtonClicked;
                // UpdateDisplayState later adds the " RESULTS" suffix when the exchanges bag says
                // not all exchanges are currently in view.
                _exchangesDropDown.LeftButtonTitle = "SELECT ALL";
            }

            if (_dataProvidersDropDown != null)
            {
                _dataProvidersDropDown.OnCancelButtonClick -= OnDataProvidersCancelClick;
                _dataProvidersDropDown.OnPopupOpen -= OnDataProvidersPopupOpen;
                _dataProvidersDropDown.OnPopupClose -= OnDataProvidersPopupClose;
                _dataProvidersDropDown.OnAllChecked -= OnAllDataProvidersChecked;
                _dataProvidersDropDown.OnAllUnchecked -= OnAllDataProvidersUnchecked;
                _dataProvidersDropDown.OnApplyButtonClick -= OnDataProvidersApplyButtonClicked;
            }
            _dataProvidersDropDown = GetTemplateChild("PART_DataProvidersDropdown") as SymbolSearchDropDown;
            if (_dataProvidersDropDown != null)
            {
                _dataProvidersDropDown.OnCancelButtonClick += OnDataProvidersCancelClick;
                _dataProvidersDropDown.OnPopupOpen += OnDataProvidersPopupOpen;
                _dataProvidersDropDown.OnPopupClose += OnDataProvidersPopupClose;
                _dataProvidersDropDown.OnAllChecked += OnAllDataProvidersChecked;
                _dataProvidersDropDown.OnAllUnchecked += OnAllDataProvidersUnchecked;
                _dataProvidersDropDown.OnApplyButtonClick += OnDataProvidersApplyButtonClicked;
                _dataProvidersDropDown.LeftButtonTitle = "SELECT ALL";
            }

            if (_folderFilterTextBox != null)
            {
                _folderFilterTextBox.KeyDown -= OnFolderFilterTextBoxKeyDown;
            }
            _folderFilterTextBox = GetTemplateChild("PART_FolderFilterTextBox") as HintTextBox;
            if (_folderFilterTextBox != null)
            {
                var folderFilterBinding = new Binding("FolderFilterText")
                {
                    Source        = this,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                // The folder filter text is bound the same way as the search text, and typing in
                // the search box clears it.
                _folderFilterTextBox.SetBinding(TextBox.TextProperty, folderFilterBinding);
                _folderFilterTextBox.KeyDown += OnFolderFilterTextBoxKeyDown;
            }

        }

        #region CheckBoxes...

        void OnShowUnpermissionedClicked(object sender, RoutedEventArgs e)
        {
             // Click is raised after Checked or Unchecked, so the filter has already been
             // re-applied once by ExpiredCheckboxesChanged when the bags are reset here.
             ResetDataProvidersAndExchangesBasedOnPermission();
        }

        #endregion

        #endregion

        #region Search Text Handling
  
        /// <summary>
        /// Keeps the suggestion popup in step with the caret. The popup opens when the caret is
        /// inside an empty namespace, for example "![]" with the caret between the brackets. It
        /// stays as it is inside a non-empty namespace and closes when the caret is outside. Every
        /// edit also clears the folder filter text, so the two searches never both hold text.
        /// </summary>
        void OnSearchTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.Text != null)
            {
                var (_, _, caretInNs) = DataHubUtil.DisectSearchText(tb.Text, tb.CaretIndex);

                if (caretInNs)
                {
                    // Handling the case where the namespace entry is toggled by empty tags, e.g. ![]
                    var (dhNamespace, _, _) = DataHubUtil.DisectSearchText(tb.Text, tb.CaretIndex);
                    if (string.IsNullOrEmpty(dhNamespace))
                    {
                        ShowSuggestions = true;
                    }
                }
                else
                {
                    ShowSuggestions = false;
                }

                // Setting the folder box to null clears FolderFilterText through its binding.
                if (_folderFilterTextBox.Text.IsNonEmpty())
                {
                    _folderFilterTextBox.Text = null;
                }
            }
        }

        #endregion

        #region Types Handling...

        /// <summary>
        /// Selects every type and then recomputes once more, so _currentTypes and the flag are
        /// final even when an item reported no change.
        /// </summary>
        private void OnAllTypesChecked(object? sender, RoutedEventArgs? e)
        {
            foreach (var type in _symbolTypes)
                type.Selected = true;
            OnSymbolTypesChanged();
        }

        private void OnAllTypesUnchecked(object? sender, RoutedEventArgs? e)
        {
            foreach (var type in _symbolTypes)
                type.Selected = false;
            OnSymbolTypesChanged();
        }

        #endregion

        #region Markets Handling...

        /// <summary>
        /// Checks every exchange in the bag and refreshes the tri-state flag and all three
        /// descriptions. No filter is applied here; that happens on popup close or Apply.
        /// </summary>
        private void OnAllExchangesChecked(object? sender, RoutedEventArgs? e)
        {
            _exchangesBag?.CheckAll();
            UpdateAllExchangesCheckedFlag();
            UpdateDisplayState(true, true, true);
        }

        private void OnAllExchangesUnchecked(object? sender, RoutedEventArgs? e)
        {
            _exchangesBag?.UncheckAll();
            UpdateAllExchangesCheckedFlag();
            UpdateDisplayState(true, true, true);
        }

        /// <summary>
        /// Traces telemetry only if the selection differs from the snapshot taken on open. For
        /// example, bookmark [A,B] against selection [A,C] has equal counts, but B is missing, so
        /// it traces. It then clears the snapshot and runs FilterPropertyChanged, which applies the
        /// filter unless confirmation is required.
        /// </summary>
        private void OnExchngesPopupClose(object sender, RoutedEventArgs e)
        {
            // Only if result is different from what was may be offered
            var shouldTrace = _exchangesBag != null
                              && _exchangesBagBookmark != null && (
                                   _exchangesBagBookmark.Count != _exchangesBag.SelectedExchangeCodes.Count
                                   || !_exchangesBagBookmark.All(_exchangesBag.SelectedExchangeCodes.Contains)
                              );

            if (shouldTrace)
            {
                this.GetTelemetryLogger()?.Trace(new ActionOutcomeEvent
                {
                    MethodData  = MethodInfo.GetCurrentMethod()!,
                    Data        = _exchangesBag!.SelectedExchangeCodes
                });
            }

            _exchangesBagBookmark = null;
            FilterPropertyChanged();
            UpdateDisplayState(exchangesDescriptionChanged: true);
        }

        /// <summary>
        /// Takes a copy of the selected codes when the popup opens, so later toggles inside the
        /// popup do not alter the snapshot.
        /// </summary>
        private void OnExchngesPopupOpen(object? sender, RoutedEventArgs? e)
        {
            if (_exchangesBag == null)
            {
                _exchangesBagBookmark = null;
                return;
            }

            _exchangesBagBookmark = new List<string>(_exchangesBag?.SelectedExchangeCodes ?? new List<string>());
        }

        /// <summary>
        /// Restores the selection the popup opened with. If nothing was selected then, or no
        /// snapshot exists, it unchecks everything instead, which matches an empty starting
        /// selection.
        /// </summary>
        private void OnExchangesCancelClick(object? sender, RoutedEventArgs? e)
        {
            if (_exchangesBag == null) return;
            if (_exchangesBagBookmark == null || _exchangesBagBookmark.Count == 0)
            {
                _exchangesBag.UncheckAll();
            }
            else
            {
                _exchangesBag.SelectExchanges(_exchangesBagBookmark!);
            }
            UpdateDisplayState(exchangesDescriptionChanged: true);
        }

        private void OnExchangesApplyButtonClicked(object? sender, RoutedEventArgs? e)
        {
            FilterPropertyChanged();
        }

        #endregion

        #region Types Handling...

        /// <summary>
        /// The selection query is lazy and is enumerated by both SetEquals and ToArray. shouldTrace
        /// is null when no snapshot was taken, and nothing is traced then. SetEquals ignores order,
        /// so a reordered but equal selection is not traced.
        /// </summary>
        private void OnTypesPopupClose(object sender, RoutedEventArgs e)
        {
            var selection   = _symbolTypes.Where(x => x.Selected).Select(x => x.Code);
            var shouldTrace = !_currentTypesBookmark?.SetEquals(selection);
            if (shouldTrace == true)
            {
                this.GetTelemetryLogger()?.Trace(new ActionOutcomeEvent
                {
                    MethodData  = MethodInfo.GetCurrentMethod()!,
                    Data        = selection.ToArray()
                });
            }
            _currentTypesBookmark = null;
            FilterPropertyChanged();
            UpdateDisplayState(true);
        }

        /// <summary>
        /// Snapshots the selected type codes on open, for Cancel and for the telemetry check on
        /// close.
        /// </summary>
        private void OnTypesPopupOpen(object? sender, RoutedEventArgs? e)
        {
            var selection = _symbolTypes.Where(x => x.Selected).Select(x => x.Code);
            _currentTypesBookmark = new HashSet<string>(selection);
        }

        /// <summary>
        /// Puts each type's Selected back to whether its code was in the snapshot, then recomputes.
        /// Without a snapshot, nothing is changed.
        /// </summary>
        private void OnTypesCancelClick(object? sender, RoutedEventArgs? e)
        {
            if (_currentTypesBookmark == null)
                return;
            foreach (var type in _symbolTypes)
              type.Selected = _currentTypesBookmark!.Contains(type.Code);
            OnSymbolTypesChanged();
        }

        private void OnTypesApplyButtonClick(object? sender, RoutedEventArgs? e)
        {
            FilterPropertyChanged();
        }

        #endregion

        #region Data Providers Handling...

        /// <summary>
        /// Same restore rule as for exchanges: an empty or missing snapshot unchecks all data
        /// providers.
        /// </summary>
        private void OnDataProvidersCancelClick(object? sender, RoutedEventArgs? e)
        {
            if (_dataProvidersBag == null)
                return;
            if (_dataProvidersBagBookmark == null || _dataProvidersBagBookmark.Count == 0)
            {
                _dataProvidersBag.UncheckAll();
            }
            else
            {
                _dataProvidersBag.SelectDataProviders(_dataProvidersBagBookmark!);
            }
            UpdateDisplayState(dataProvidersDescriptionChanged: true);
        }

        private void OnDataProvidersPopupOpen(object? sender, RoutedEventArgs? e)
        {
            if (_dataProvidersBag == null)
            {
                _dataProvidersBagBookmark = null;
                return;
            }

            _dataProvidersBagBookmark = new List<IDataProviderItem>(_dataProvidersBag?.SelectedDataProviders ?? new List<IDataProviderItem>());
        }

        /// <summary>
        /// Same telemetry rule as for exchanges, comparing provider items. It then clears the
        /// exchange search box and notifies the bag of the chosen providers before the filter is
        /// recomputed.
        /// </summary>
        private void OnDataProvidersPopupClose(object sender, RoutedEventArgs e)
        {
            // Only if result is different from what was may be offered
            var shouldTrace = _dataProvidersBag != null
                              && _dataProvidersBagBookmark != null 
                              && ( _dataProvidersBagBookmark.Count != _dataProvidersBag.SelectedDataProviders.Count ||
                                   !_dataProvidersBagBookmark.All(_dataProvidersBag.SelectedDataProviders.Contains)
                              );

            if (shouldTrace)
            {
                this.GetTelemetryLogger()?.Trace(new ActionOutcomeEvent
                {
                    MethodData  = MethodInfo.GetCurrentMethod()!,
                    Data        = _dataProvidersBag!.SelectedDataProviders
                });
            }

            if (_marketsTextBox != null)
            {
                _marketsTextBox.Text = string.Empty;
            }
            _dataProvidersBagBookmark = null;
            _dataProvidersBag?.InvokeDataProvidersSelected();
            FilterPropertyChanged();
            UpdateDisplayState(dataProvidersDescriptionChanged: true);
        }

        /// <summary>
        /// Checks every provider and refreshes the tri-state flag and all descriptions. The bag is
        /// not notified here; that happens on close or Apply.
        /// </summary>
        private void OnAllDataProvidersChecked(object? sender, RoutedEventArgs? e)
        {
            _dataProvidersBag?.CheckAll();
            UpdateAllDataProvidersCheckedFlag();
            UpdateDisplayState(true, true, true);
        }

        private void OnAllDataProvidersUnchecked(object? sender, RoutedEventArgs? e)
        {
            _dataProvidersBag?.UncheckAll();
            UpdateAllDataProvidersCheckedFlag();
            UpdateDisplayState(true, true, true);
        }

        /// <summary>
        /// Mirrors the close path: it clears the exchange search text and notifies the bag before
        /// applying.
        /// </summary>
        private void OnDataProvidersApplyButtonClicked(object? sender, RoutedEventArgs? e)
        {
            if (_marketsTextBox != null)
            {
                _marketsTextBox.Text = string.Empty;
            }
            _dataProvidersBag.InvokeDataProvidersSelected();
            FilterPropertyChanged();
        }

        /// <summary>
        /// Shared by the Checked and Unchecked events of both the show-unpermissioned and
        /// show-expired checkboxes.
        /// </summary>
        private void ExpiredCheckboxesChanged(object? sender, RoutedEventArgs? e)
        {
              FilterPropertyChanged();
        }

        /// <summary>
        /// Disables both drop-downs, and with them the show-unpermissioned checkbox, then pushes
        /// the checkbox state into both bags. OnBagsReady re-enables each drop-down as its bag
        /// reports ready, and filters are applied again only once both are enabled.
        /// </summary>
        private void ResetDataProvidersAndExchangesBasedOnPermission()
        {
            DataProvidersDropdownEnabled        = false;
            ExchangesDropdownEnabled            = false;
            UpdateShowUnpermissionedEnablement();
            _dataProvidersBag.ShowUpermissioned = _showUnpermissionedCheckBox?.IsChecked ?? false;
            _exchangesBag.ShowUnpermissioned    = _showUnpermissionedCheckBox?.IsChecked ?? false;
        }

        /// <summary>
        /// Common path after any filter edit. It refreshes the Apply-button state, re-syncs both
        /// tri-state all flags, and applies at once unless confirmation is required.
        /// </summary>
        private void FilterPropertyChanged()
        {
            UpdateDisplayState();
            UpdateAllExchangesCheckedFlag();
            UpdateAllDataProvidersCheckedFlag();

            if (!RequireUserConfirmation)
            {
                ApplyFilters();
            }
        }

        #endregion 

        #region Key and Direct Suggestions Support and Handling

        private void OnSearchTextPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // first try to handle as navigation commands
            var (ns, sym, caretInNs) = DataHubUtil.DisectSearchText(_searchTextBox.Text, _searchTextBox.CaretIndex);
            // Navigation keys get first claim. A key handled there is not processed by the Return
            // logic or re-raised.
            if (TryHandleAsNavigationKeys(sender, e.Key, caretInNs))
            {
                e.Handled = true;
                return;
            }

            // if handled line above, don't handle again - e.g. editing text and pressing enter results in both changing the namespace in edit box and going to the first matched item.
            if (e.Key.Is(Key.Return) && ShowSuggestions && _suggestionsListBox?.SelectedItem != null)
            {
                // Commits the highlighted namespace and keeps the symbol. For example, item "fx"
                // with symbol "EUR" gives "![fx]EUR", with the caret placed at 8 after the text.
                // This goes through Text, so OnSearchTextBoxTextChanged runs.
                var onew = $"![{_suggestionsListBox.SelectedItem}]{sym}";
                _searchTextBox.Text = onew;
                if (onew.Length > 0)
                {
                     _searchTextBox.Select(onew.Length, 0);
                }
                ShowSuggestions = false;
                e.Handled = true;
                return;
            }


            // Keys not used above are re-raised as SearchBoxPreviewKeyDown. If a listener handles
            // them, the original key is marked handled and the TextBox does not process it.
            e.Handled = RaiseSearchBoxPreviewKeyDownEvent(e);
        }

        /// <summary>
        /// Builds new args carrying this control's routed event id. During dead-key composition it
        /// reports DeadCharProcessedKey instead of Key.DeadCharProcessed, so listeners see the real
        /// key. It returns whether any listener handled the event.
        /// </summary>
        private bool RaiseSearchBoxPreviewKeyDownEvent(KeyEventArgs e)
        {
            var kea = e.Key == Key.DeadCharProcessed
                ? new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, e.DeadCharProcessedKey)
                {
                    RoutedEvent = SearchBoxPreviewKeyDownEvent
                }
                : new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, e.Key)
                {
                    RoutedEvent = SearchBoxPreviewKeyDownEvent
                };
            RaiseEvent(kea);
            return kea.Handled;
        }

        // PageUp/Down/Home/End work only for the suggestions list.
        private bool TryHandleAsNavigationKeys(object source, Key key, bool caretInNs)
        {
            // Returns true when the key only drove the suggestion list, so the caller marks it
            // handled and the TextBox never sees it. Without a suggestions list part, no key is
            // taken.
            var listBox = SuggestionsListBox;
            if (listBox == null) return false;
            var showSuggestions = ShowSuggestions;
            // With the popup open, Down stops at the last item and Up can go down to -1, which
            // means no selection. For example, with 3 items, Down from index 2 stays at 2 and Up
            // from 0 gives -1. With the popup closed but the caret in the namespace, Up or Down
            // opens it on the first item if there are any.
            if (key.IsAny(Key.Down, Key.Up))
            {
                if (showSuggestions)
                {
                    // In namespace suggestions.
                    var cnt = listBox.Items.Count - 1;
                    var idx = key == Key.Down ? Math.Min(listBox.SelectedIndex + 1, cnt) : Math.Max(-1, listBox.SelectedIndex - 1);
                    listBox.SelectedIndex = idx;
                    return true;
                }
                else if (caretInNs)
                {
                    // Caret is within the namespace, but suggestions are not shown
                    if (listBox.Items?.Count > 0)
                    {
                        ShowSuggestions = true;
                        listBox.SelectedIndex = 0;
                        return true;
                    }
                    // Returns false so that Up and Down move the caret in the TextBox as usual.
                    return false;
                }
            }
            else
            {
                if (showSuggestions)
                {
                    if (listBox.Items?.Count > 0)
                    {
                        switch (key)
                        {
                            // Prior and Next are PageUp and PageDown; they jump to the first and
                            // the last suggestion.
                            case Key.Prior:
                                listBox.SelectedIndex = 0;
                                return true;
                            case Key.Next:
                                listBox.SelectedIndex = listBox.Items.Count - 1;
                                return true;
                            // Requires Control to be the only modifier, so Ctrl+Shift+Home and
                            // plain Home are left to the TextBox.
                            case Key.Home when Keyboard.Modifiers == ModifierKeys.Control:
                                listBox.SelectedIndex = 0;
                                return true;
                            case Key.End when Keyboard.Modifiers == ModifierKeys.Control:
                                listBox.SelectedIndex = listBox.Items.Count - 1;
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion Key and Direct Suggestions Support and Handling

        #region Data handling...

        /// <summary>
        /// The old value is not used. A null connection gives a null facet, which drops any pending
        /// lookup and clears the suggestions, and new bags are built even then.
        /// </summary>
        private void OnDataSourceChanged(MarketConnection? oldValue, MarketConnection? newValue)
        {
            _connection = newValue;
            LoadDataHubNamespaces(_connection?.AsFacet<DataHubSymbolsFacet>());
            GetDataProvidersAndExchanges();
        }

        /// <summary>
        /// Detaches from the previous bags, including the exchange bag's subscription to its
        /// providers bag, so stale bags no longer drive this control. The providers bag is created
        /// first because the exchanges bag is built on it. The initial lists go through the same
        /// handlers that later changes use.
        /// </summary>
        private void GetDataProvidersAndExchanges()
        {
            if (_exchangesBag != null)
            {
                _exchangesBag.OnMarketsChanged -= ExchangesListChanged;
                _exchangesBag.OnItemsSelectionChanged -= ExchangesSelectionChanged;
                _exchangesBag.OnReady -= OnBagsReady;
                _exchangesBag.UnsubscribeFromDataProvidersBag();
            }

            if (_dataProvidersBag != null)
            {
                _dataProvidersBag.OnMarketsChanged -= DataProvidersListChanged;
                _dataProvidersBag.OnItemsSelectionChanged -= DataProvidersSelectionChanged;
                _dataProvidersBag.OnReady -= OnBagsReady;
            }

            _dataProvidersBag = new DataProvidersBag(_connection);
            _dataProvidersBag.OnMarketsChanged += DataProvidersListChanged;
            _dataProvidersBag.OnItemsSelectionChanged += DataProvidersSelectionChanged;
            _dataProvidersBag.OnReady += OnBagsReady;


            _exchangesBag = new ExchangesBag(_connection, _dataProvidersBag);
            _exchangesBag.OnMarketsChanged += ExchangesListChanged;
            _exchangesBag.OnItemsSelectionChanged += ExchangesSelectionChanged;
            _exchangesBag.OnReady += OnBagsReady;

            // Pushes the new bags' current lists in at once, so the selections and descriptions do
            // not keep showing the previous connection's items.
            ExchangesListChanged(_exchangesBag.CurrentSelection);
            DataProvidersListChanged(_dataProvidersBag.CurrentSelection);

            ExchangesSearchEnabled = _connection != null;
            UpdateAllExchangesCheckedFlag();
            UpdateAllDataProvidersCheckedFlag();
        }

        /// <summary>
        /// When a bag reports ready, this enables its drop-down, clears its search box and any
        /// open-popup snapshot, unchecks all its items and refreshes its description. Whether or
        /// not the bag is ready, filters are applied only when both drop-downs are enabled, and
        /// that call does not check RequireUserConfirmation.
        /// </summary>
        private void OnBagsReady(bool ready, object? source)
        {
            if (ready)
            {
                if (source is DataProvidersBag)
                {
                    DataProvidersDropdownEnabled = true;
                    // Assigned through the CLR setter, so the show-unpermissioned checkbox
                    // enablement is refreshed as well.
                    DataProvidersVisible = _dataProvidersBag.DataProvidersCount > 1;

                    // make sure we don't have text filter showing
                    if (_dataProvidersTextBox != null)
                    {
                        _dataProvidersTextBox.Text = string.Empty;
                    }

                    if (_dataProvidersBagBookmark != null)
                        _dataProvidersBagBookmark = null;
                    _dataProvidersBag.UncheckAll();
                    UpdateDisplayState(dataProvidersDescriptionChanged: true);

                }
                if (source is ExchangesBag)
                {
                    ExchangesDropdownEnabled = true;
                    // make sure we don't have text filter showing
                    if (_marketsTextBox != null)
                    {
                        _marketsTextBox.Text = string.Empty;
                    }
                    if (_exchangesBagBookmark != null)
                        _exchangesBagBookmark = null;
                    _exchangesBag.UncheckAll();
                    UpdateDisplayState(exchangesDescriptionChanged: true);
                }
            }
            if (DataProvidersDropdownEnabled && ExchangesDropdownEnabled)
            {
                ApplyFilters();
            }
        }

        /// <summary>
        /// An empty list becomes null, and a non-empty one is copied to an array, so later changes
        /// inside the bag do not alter ExchangesSelection.
        /// </summary>
        private void ExchangesListChanged(IEnumerable<IExchangeItem>? newList)
        {
            IEnumerable<IExchangeItem>? list = null;
            if (newList != null && newList.Any())
                list = newList.ToArray();
            ExchangesSelection = list;
            UpdateAllExchangesCheckedFlag();
            UpdateDisplayState(exchangesDescriptionChanged: true);
        }

        private void ExchangesSelectionChanged()
        {
            UpdateAllExchangesCheckedFlag();
            UpdateDisplayState(exchangesDescriptionChanged: true);
        }

        private void DataProvidersSelectionChanged()
        {
            UpdateAllDataProvidersCheckedFlag();
            UpdateDisplayState(dataProvidersDescriptionChanged: true);
        }

        private void DataProvidersListChanged(IEnumerable<IDataProviderItem>? newList)
        {
            IEnumerable<IDataProviderItem>? list = null;
            if (newList != null && newList.Any())
                list = newList.ToArray();

            // Shown only with two or more providers. A null bag gives false through the lifted
            // comparison.
            DataProvidersVisible         = _dataProvidersBag?.DataProvidersCount > 1;
            DataProvidersSelection = list;
            UpdateAllDataProvidersCheckedFlag();
            UpdateDisplayState(dataProvidersDescriptionChanged: true);
        }

        /// <summary>
        /// Tri-state over the items in the bag's current list. For example, with 10 items, 10
        /// selected gives true, 0 gives false and 4 gives null, the indeterminate state.
        /// </summary>
        private void UpdateAllExchangesCheckedFlag()
        {
            if (_exchangesDropDown != null)
            {
                _exchangesDropDown.AllIsChecked = GetCheckIsAllState(_exchangesBag.CurrentSelectionCount, _exchangesBag.ItemsSelectedInCurrentSelectionCount);
            }
        }

        private void UpdateAllDataProvidersCheckedFlag()
        {
            if (_dataProvidersDropDown != null)
            {
                // When the providers bag has no current list, the flag is forced to false.
                _dataProvidersDropDown.AllIsChecked = _dataProvidersBag.CurrentSelection != null
                    ? GetCheckIsAllState(_dataProvidersBag.CurrentSelectionCount, _dataProvidersBag.ItemsSelectedInCurrentSelectionCount)
                    : false;
            }
        }

        /// <summary>
        /// Linear lookup from code to display name. "FX" gives "FOREX", and an unknown code such as
        /// "ZZ" is returned unchanged.
        /// </summary>
        private string SymbolTypeResolver(string typeCode)
        {
            foreach (var item in _symbolTypes)
            {
                if (item.Code == typeCode)
                {
                    return item.Name;
                }
            }
            return typeCode;
        }

        #endregion Data handling...

        #region Events Handling

        /// <summary>
        /// Copies the committed Filter back into the live state: exchanges, providers, symbol
        /// types, and the expired and unpermissioned flags. With no Filter, the bags are given null
        /// selections and all types are cleared. The data providers description is refreshed only
        /// when a providers bag exists.
        /// </summary>
        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            var old = Filter;

            _exchangesBag?.SelectExchanges(old?.Exchanges);
            _dataProvidersBag?.SelectDataProviders(old?.DataProviders);

            // All types are cleared first, so only the codes saved in Filter end up selected.
            foreach (var type in _symbolTypes)
                type.Selected = false;

            if (old?.SymbolTypes != null)
            {
                foreach (var saved in old.SymbolTypes)
                {
                    var t = _symbolTypes.First(x => x.Code == saved);
                    if (t != null)
                        t.Selected = true;
                }
            }

            if (old != null)
            {
                // Setting these moves the bound checkboxes. If a value changes, their Checked or
                // Unchecked handlers run FilterPropertyChanged.
                ShowExpired = old.ShowExpired;
                ShowUnpermissioned = old.ShowUnpermissioned;
            }

            UpdateDisplayState(true, true, _dataProvidersBag != null);
        }

        // public - so owner can explicitly reset
        public void CancelAllFilters()
        {
            // Clears every filter: the types, both search boxes and both bags. It notifies the
            // providers bag of the now-empty selection, refreshes flags and descriptions, then
            // applies unless confirmation is required. ShowExpired and ShowUnpermissioned are left
            // as they are. _currentTypes is rebuilt through each item's PropertyChanged rather
            // than by an explicit call.
            _symbolTypes.Iter(s => s.Selected = false);
            if (_dataProvidersTextBox != null)
            {
                _dataProvidersTextBox.Text = string.Empty;
            }
            if (_marketsTextBox != null)
            {
                _marketsTextBox.Text = string.Empty;
            }
            _dataProvidersBag?.UncheckAll();
            _dataProvidersBag?.InvokeDataProvidersSelected();
            if (_dataProvidersBag != null) UpdateAllDataProvidersCheckedFlag();
            _exchangesBag?.UncheckAll();
            if (_exchangesBag != null) UpdateAllExchangesCheckedFlag();
            UpdateDisplayState(true, _exchangesBag != null, _dataProvidersBag != null);

            if (!RequireUserConfirmation)
            {
                ApplyFilters();
            }
        }

        /// <summary>
        /// Same restore from Filter as OnCancelButtonClick, except that it refreshes both tri-state
        /// flags and all three descriptions unconditionally.
        /// </summary>
        private void CancelFilterChanges()
        {
            var old = Filter;

            _exchangesBag?.SelectExchanges(old?.Exchanges);
            _dataProvidersBag?.SelectDataProviders(old?.DataProviders);

            foreach (var type in _symbolTypes)
                type.Selected = false;

            if (old?.SymbolTypes != null)
            {
                foreach (var saved in old.SymbolTypes)
                {
                    var t = _symbolTypes.First(x => x.Code == saved);
                    if (t != null)
                        t.Selected = true;
                }
            }

            if (old != null)
            {
                ShowExpired = old.ShowExpired;
                ShowUnpermissioned = old.ShowUnpermissioned;
            }

            UpdateAllDataProvidersCheckedFlag();
            UpdateAllExchangesCheckedFlag();
            UpdateDisplayState(true, true, true);
        }

        /// <summary>
        /// Builds a new Filter from the live state: type codes, selected exchange codes, selected
        /// provider items and both flags, each list with its description. With
        /// ShowFilterDescription, it also joins the non-empty parts. For example, type S and
        /// exchanges X1, X2 give "Symbol type : Stock, exchanges: X1, X2", and ", showing
        /// unpermissioned" is added when that flag is set.
        /// </summary>
        private void ApplyFilters()
        {
            // Using the Arrays will speed up compare
            string[]? types = _currentTypes.Count > 0 ? _currentTypes.ToArray() : null;
            var exchanges = _exchangesBag?.SelectedExchangeCodes ?? new List<string>();
            var providers = _dataProvidersBag?.SelectedDataProviders ?? new List<IDataProviderItem>();
            var providerNames = _dataProvidersBag?.SelectedDataProviderNames ?? new List<string>();
            // selectedExchanges is used only in the telemetry condition below; Filter always gets
            // the full array, which may be empty.
            var selectedExchanges = exchanges.Count > 0 ? exchanges : null;

            var typesDescription = DescriptionBuilder("symbol type", _currentTypes, SymbolTypeResolver);
            var exchangesDescription = DescriptionBuilder("exchange", exchanges);
            var dataProvidersDescription = DescriptionBuilder("data provider", providerNames);

            Filter = new SymbolSearchFilterData(
                        _currentTypes.ToArray(), typesDescription,
                        exchanges.ToArray(), exchangesDescription,
                        providers.ToArray(), dataProvidersDescription,
                        ShowUnpermissioned, ShowExpired);

            if (ShowFilterDescription)
            {
                var sb = new StringBuilder();

                void AppendDescription(string? desc)
                {
                    if (string.IsNullOrEmpty(desc))
                        return;
                    if (sb.Length > 0)
                        sb.Append(", ");
                    sb.Append(desc);
                }

                AppendDescription(Filter?.SymbolTypesDescription);
                AppendDescription(Filter?.ExchangesDescription);
                AppendDescription(Filter?.DataProvidersDescription);

                if (ShowUnpermissioned)
                {
                    AppendDescription("showing unpermissioned");
                }
                if (!ShowExpired)
                {
                    AppendDescription("hiding expired");
                }
                // Only the first character is upper-cased, so later parts keep their lower-case
                // names.
                if (sb.Length > 0)
                    sb[0] = char.ToUpper(sb[0]);
                FilterDescription = sb.ToString();
            }

            // Telemetry is sent only when at least one type, exchange or provider is chosen;
            // changes to the two flags alone are not traced.
            if (types != null || selectedExchanges != null || !providers.IsEmpty())
            {
                this.GetTelemetryLogger()?.Trace(new ActionOutcomeEvent
                {
                    MethodData = MethodInfo.GetCurrentMethod()!,
                    Data       = Filter
                });
            }

            // With confirmation on, Filter now matches the live state, so this turns the Apply
            // button off.
            UpdateDisplayState();
        }

        /// <summary>
        /// Builds Filter exactly as ApplyFilters does, but sends no telemetry. A change to the
        /// snapshot or description format in one method has to be made in the other to keep them
        /// consistent.
        /// </summary>
        private void OnApplyButtonClick(object sender, RoutedEventArgs e)
        {
            // Using the Arrays will speed up compare
            string[]? types         = _currentTypes.Count > 0 ? _currentTypes.ToArray() : null;
            var exchanges           = _exchangesBag?.SelectedExchangeCodes ?? new List<string>();
            var providers           = _dataProvidersBag?.SelectedDataProviders ?? new List<IDataProviderItem>();
            var providerNames       = _dataProvidersBag?.SelectedDataProviderNames ?? new List<string>();
            var selectedExchanges   = exchanges.Count > 0 ? exchanges : null;

            var typesDescription            = DescriptionBuilder("symbol type", _currentTypes, SymbolTypeResolver);
            var exchangesDescription        = DescriptionBuilder("exchange", exchanges);
            var dataProvidersDescription    = DescriptionBuilder("data provider", providerNames);

            Filter = new SymbolSearchFilterData(
                        _currentTypes.ToArray(), typesDescription,
                        exchanges.ToArray(), exchangesDescription,
                        providers.ToArray(), dataProvidersDescription,
                        ShowUnpermissioned, ShowExpired);

            if (ShowFilterDescription)
            {
                var sb = new StringBuilder();

                void AppendDescription(string? desc)
                {
                    if ( string.IsNullOrEmpty(desc))
                        return;
                    if (sb.Length > 0)
                        sb.Append(", ");
                    sb.Append(desc);
                }
                AppendDescription(Filter?.SymbolTypesDescription);
                AppendDescription(Filter?.ExchangesDescription);
                AppendDescription(Filter?.DataProvidersDescription);

                if (ShowUnpermissioned)
                {
                    AppendDescription("showing unpermissioned");
                }
                if (!ShowExpired)
                {
                    AppendDescription("hiding expired");
                }
                if (sb.Length > 0)
                    sb[0] = char.ToUpper(sb[0]);
                FilterDescription = sb.ToString();
            }
            UpdateDisplayState();
        }

        /// <summary>
        /// Bubbling KeyDown, so it runs after the preview handling and only for keys left
        /// unhandled. Return selects all the text. Escape clears text that is not empty. Escape on
        /// an empty box stays unhandled and can reach ancestors.
        /// </summary>
        private void OnSearchTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (!e.Handled)
            {
                if (e.Key == Key.Return)
                {
                    _searchTextBox.SelectAll();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    if (!string.IsNullOrEmpty(_searchTextBox.Text))
                    {
                        _searchTextBox.Clear();
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same Return and Escape behaviour for the folder filter box. Clearing it empties
        /// FolderFilterText through the binding.
        /// </summary>
        private void OnFolderFilterTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (!e.Handled)
            {
                if (e.Key == Key.Return)
                {
                    _folderFilterTextBox.SelectAll();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    if (!string.IsNullOrEmpty(_folderFilterTextBox.Text))
                    {
                        _folderFilterTextBox.Clear();
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Forwards each edit to the exchanges bag as its search text. Before a bag exists, typing
        /// has no effect.
        /// </summary>
        private void OnMarketsTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(sender is HintTextBox htb)) return;
            if (_exchangesBag == null)
                return;
            _exchangesBag.SearchTextChanged(htb.Text);
        }

        /// <summary>
        /// Keyboard navigation in the exchange list from its search box. Up and Down move one item,
        /// PageUp and PageDown move 5, Home and End jump to the ends, and Enter toggles the
        /// highlighted exchange and moves on. Left and Right are left unhandled so that they still
        /// move the caret.
        /// </summary>
        private void OnMarketsTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_marketsListBox == null)
                return;

            if (e.Handled)
                return;

            switch (e.Key)
            {
                case Key.Down:
                    e.Handled = SelectNext(_marketsListBox);
                    break;
                case Key.Up:
                    e.Handled = SelectPrev(_marketsListBox);
                    break;
                case Key.PageDown:
                    e.Handled = SelectNext(_marketsListBox, 5);
                    break;
                case Key.PageUp:
                    e.Handled = SelectPrev(_marketsListBox, 5);
                    break;
                case Key.Home:
                    e.Handled = SelectPrev(_marketsListBox, -1);    // first one
                    break;
                case Key.End:
                    e.Handled = SelectNext(_marketsListBox, -1);    // last one
                    break;
                case Key.Enter:
                    if (_marketsListBox.SelectedItem is IExchangeItem i)
                    {
                        i.Selected = !i.Selected;
                        SelectNext(_marketsListBox);
                        e.Handled = true;
                    }
                    break;
                case Key.Left:
                    break;
                case Key.Right:
                    break;
            }
        }

        /// <summary>
        /// Same forwarding for the data providers search box.
        /// </summary>
        private void OnDataProvidersTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(sender is HintTextBox htb)) return;
            if (_dataProvidersBag == null)
                return;
            _dataProvidersBag.SearchTextChanged(htb.Text);
        }

        /// <summary>
        /// Same key handling as the exchange list, applied to the data providers list and its
        /// items.
        /// </summary>
        private void OnDataProvidersTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_dataProvidersListBox == null)
                return;

            if (e.Handled)
                return;

            switch (e.Key)
            {
                case Key.Down:
                    e.Handled = SelectNext(_dataProvidersListBox);
                    break;
                case Key.Up:
                    e.Handled = SelectPrev(_dataProvidersListBox);
                    break;
                case Key.PageDown:
                    e.Handled = SelectNext(_dataProvidersListBox, 5);
                    break;
                case Key.PageUp:
                    e.Handled = SelectPrev(_dataProvidersListBox, 5);
                    break;
                case Key.Home:
                    e.Handled = SelectPrev(_dataProvidersListBox, -1);    // first one
                    break;
                case Key.End:
                    e.Handled = SelectNext(_dataProvidersListBox, -1);    // last one
                    break;
                case Key.Enter:
                    if (_dataProvidersListBox.SelectedItem is IDataProviderItem i)
                    {
                        i.Selected = !i.Selected;
                        SelectNext(_dataProvidersListBox);
                        e.Handled = true;
                    }
                    break;
                case Key.Left:
                    break;
                case Key.Right:
                    break;
            }
        }

        /// <summary>
        /// Clamps the index into the list, then selects that item and scrolls it into view. For
        /// example, with 3 items, 7 becomes 2 and -4 becomes 0. Callers make sure the list is not
        /// empty.
        /// </summary>
        private void MoveToIndex(ListBox listBox, int idx)
        {
            idx = Math.Max(0, Math.Min(idx, listBox.Items.Count - 1));
            var selected = listBox.Items[idx];
            listBox.SelectedItem = selected;
            listBox.ScrollIntoView(selected);
        }

        /// <summary>
        /// A negative step jumps to the last item. With no selection, SelectedIndex is -1, so Down
        /// gives 0. PageDown from 8 in a 10-item list gives 13, which is clamped to 9.
        /// </summary>
        private bool SelectNext(ListBox listBox, int step = 1)
        {
            var cnt = listBox.Items.Count;
            if (cnt == 0)
                return false;
            var idx = step < 0 ? listBox.Items.Count - 1 : listBox.SelectedIndex + step;
            MoveToIndex(listBox, idx);
            return true;
        }

        /// <summary>
        /// A negative step jumps to the first item. Up with no selection gives -2, which is clamped
        /// to 0.
        /// </summary>
        private bool SelectPrev(ListBox listBox, int step = 1)
        {
            var cnt = listBox.Items.Count;
            if (cnt == 0)
                return false;
            var idx = step < 0 ? 0 : listBox.SelectedIndex - step;
            MoveToIndex(listBox, idx);
            return true;
        }

        #endregion

        #region Common Display Functions...


        private void UpdateShowUnpermissionedEnablement()
        {
            // The checkbox is usable only when providers are visible and both bags are ready;
            // ResetDataProvidersAndExchangesBasedOnPermission disables both drop-downs while the
            // bags reload.
            ShowUnpermissionedEnabled = DataProvidersVisible && ExchangesDropdownEnabled && DataProvidersDropdownEnabled;
        }

        /// <summary>
        /// First, when confirmation is required, it updates ApplyButtonEnabled. Then, for each flag
        /// passed in, it refreshes that drop-down's caption and description. Called with no
        /// arguments, it only updates the Apply button.
        /// </summary>
        private void UpdateDisplayState(bool typesDescriptionChanged = false, bool exchangesDescriptionChanged = false, bool dataProvidersDescriptionChanged = false)
        {
            // Set equality that treats null as empty and ignores order and duplicates. For
            // example, [A,B] and [B,A,A] compare equal.
            bool CompareLists<T>(IEnumerable<T>? left, IEnumerable<T>? right)
            {
                var leftSet = new HashSet<T>(left ?? Enumerable.Empty<T>());
                var rightSet = new HashSet<T>(right ?? Enumerable.Empty<T>());
                if (leftSet.Count != rightSet.Count) return false;
                foreach (var k in leftSet)
                {
                    if (!rightSet.Contains(k)) return false;
                }
                return true;
            }

            if (RequireUserConfirmation)
            {
                var filter = Filter;
                if (filter == null)
                {
                    // With no committed Filter, there is always something to apply.
                    ApplyButtonEnabled = true;
                    return;
                }
                // Each of these flags is true when the committed value matches the live one. An
                // indeterminate checkbox counts as unchecked for unpermissioned and as checked for
                // expired.
                var unpermissionedButtonChanged = filter.ShowUnpermissioned == (_showUnpermissionedCheckBox?.IsChecked ?? false);
                var showExpiredChanged = filter.ShowExpired == (_showExpiredChechBox?.IsChecked ?? true);
                var exchangesChanged = CompareLists(filter.Exchanges, _exchangesBag?.SelectedExchangeCodes);
                var symbolTypeChanged = CompareLists(filter.SymbolTypes, _currentTypes);
                var dataProvidersChanged = CompareLists(filter.DataProviders, _dataProvidersBag?.SelectedDataProviders);
                // Apply is enabled when any part differs. For example, Filter exchanges [A]
                // against a bag selection of [A,B] enables it.
                ApplyButtonEnabled = !exchangesChanged || !symbolTypeChanged || !dataProvidersChanged || !showExpiredChanged || !unpermissionedButtonChanged;
            }


            if (typesDescriptionChanged)
            {
                if (_typesDropDown != null)
                    _typesDropDown.LeftButtonTitle = _typesDropDown.AllIsChecked == true ? "DESELECT ALL" : "SELECT ALL";
                // Uses "Type" here, while ApplyFilters uses "symbol type" for the text stored in
                // Filter.
                TypesDescription = DescriptionBuilder("Type", _currentTypes, SymbolTypeResolver);
            }

            if (exchangesDescriptionChanged)
            {
                if (_exchangesDropDown != null)
                {
                    var prefix = _exchangesDropDown.AllIsChecked == true ? "DESELECT ALL" : "SELECT ALL";
                    // For example, "SELECT ALL RESULTS" when the bag reports that not all
                    // exchanges are currently selected.
                    _exchangesDropDown.LeftButtonTitle = _exchangesBag.AllExchangesCurrentlySelected ? prefix : prefix + " RESULTS";
                }
                ExchangesDescription = DescriptionBuilder("Exchange", _exchangesBag.SelectedExchangeCodes);
            }

            if (dataProvidersDescriptionChanged)
            {
                if (_dataProvidersDropDown != null)
                {
                    var prefix = _dataProvidersDropDown.AllIsChecked == true ? "DESELECT ALL" : "SELECT ALL";
                    _dataProvidersDropDown.LeftButtonTitle = _dataProvidersBag.AllDataProvidersCurrentlySelected ? prefix : prefix + " RESULTS";
                }
                DataProvidersDescription = DescriptionBuilder("Data Provider", _dataProvidersBag.SelectedDataProviderNames);
            }
        }

        /// <summary>
        /// Returns null for no items, "name : X" for one item, and "names: X, Y" for two. For more
        /// items, it adds " and n more". For example, "Exchange" with [A,B,C,D] gives "Exchanges:
        /// A, B and 2 more". Only the first two items are passed through the resolver.
        /// </summary>
        private string? DescriptionBuilder(string name, List<string> items, Func<string,string>? nameResolver = null) 
        {
            string Resolve(string n)
            {
                if (nameResolver == null)
                    return n;
                return nameResolver(n);
            }
            
            return items.Count switch
            {
                0 => null,
                1 => $"{name} : {Resolve(items[0])}",
                _ => BuildForMore()
            };

            string BuildForMore()
            {
                var descr = $"{name}s: {Resolve(items[0])}, {Resolve(items[1])}";
                var more = items.Count - 2;
                if (more > 0)
                    descr += $" and {more} more";
                return descr;
            }
        }

        private void OnSymbolTypesChanged()
        {
            // Rebuilt in _symbolTypes order, so the descriptions list the types in that fixed
            // order.
            _currentTypes = _symbolTypes.Where(x => x.Selected).Select(x => x.Code).ToList();
            var selectedTypes = _symbolTypes.Count(type => type.Selected);

            // For example, all 12 types selected gives true, none gives false, and 5 gives the
            // indeterminate null.
            _typesDropDown.AllIsChecked = GetCheckIsAllState(_symbolTypes.Length, selectedTypes);
            UpdateDisplayState(typesDescriptionChanged: true);
        }

        /// <summary>
        /// Zero checked always gives false, even when there are no items at all, because that test
        /// comes first.
        /// </summary>
        private bool? GetCheckIsAllState(int itemsCount, int checkedItemsCount)
        {
            if (checkedItemsCount == 0)
                return false;

            if (checkedItemsCount == itemsCount)
                return true;
            return null;
        }

        #endregion

        #region Templates and data members...

        #region Change Handling...

        /// <summary>
        /// Static property-changed callback that forwards to the instance overload with typed old
        /// and new values.
        /// </summary>
        private static void OnDataSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            (sender as SymbolSearchEntryBox)!.OnDataSourceChanged(args.OldValue as MarketConnection, args.NewValue as MarketConnection);
        }

        /// <summary>
        /// Re-runs the coercion so that LimitSearchToSelectedFolder follows the new
        /// RefinedSearchEnabled value.
        /// </summary>
        private static void OnRefinedSearchEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // Doesn't matter what the current value is.
            // We're triggering the anything related to this value to be re-evaluated.
            (sender as SymbolSearchEntryBox)!.CoerceValue(LimitSearchToSelectedFolderProperty);
        }
        
        /// <summary>
        /// The effective value is the base value AND RefinedSearchEnabled. For example, a base of
        /// true with refined search off gives false, and it becomes true again after CoerceValue
        /// once refined search is on.
        /// </summary>
        private static object OnCoerceLimitSearchSearchToSelectedFolder(DependencyObject sender, object baseValue)
        {
            var symbolSearch = (SymbolSearchEntryBox)sender;
            var limitSearch = (bool?)baseValue ?? false;
            return symbolSearch.RefinedSearchEnabled && limitSearch;
        }

        private static void OnLimitSearchToSelectedFolderChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
        }

        /// <summary>
        /// With true, it clears the search text, and OnSearchTextBoxTextChanged then also clears a
        /// non-empty folder filter. With false, it clears only the folder filter. With true and no
        /// search box, nothing changes.
        /// </summary>
        public void NullifySearchString(bool cancelSymbolSearch = true)
        {
            if (_searchTextBox != null && cancelSymbolSearch)
                _searchTextBox.Text = string.Empty;
            else if (_folderFilterTextBox != null && !cancelSymbolSearch)
                _folderFilterTextBox.Text = null;
        }

        /// <summary>
        /// Static routed handler that forwards to the instance method for a SymbolSearchEntryBox
        /// sender.
        /// </summary>
        private static void OnCancelSearchRequested(object sender, RoutedEventArgs args)
        {
            (sender as SymbolSearchEntryBox)?.OnCancelSearchRequested(args);
        }

        /// <summary>
        /// Clears the symbol search text only; the filters and the folder filter box are not reset
        /// here.
        /// </summary>
        private void OnCancelSearchRequested(RoutedEventArgs args)
        {
            if (_searchTextBox != null)
            {
                _searchTextBox.Text = string.Empty;
            }
        }
        #endregion
        #endregion

    }
}
