/*
 * Keeps bindings on one stable object while the BindableQuote behind it is replaced: it forwards
 * the quote's fields, symbol events and view-spec loads with itself as sender, and re-raises the
 * quote's property changes. Assigning a new quote moves the event handlers to it, tags it with
 * this proxy and raises an all-properties notice. Assigning the same quote again re-attaches it if
 * its Tag was cleared, and flushes any staged notice. Preview handlers can suppress a change,
 * which then stays staged until that flush. Four coloring modes follow the shared heat-map
 * setting, the quote's first net-change tick and the alternation index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.Windows.Data;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Reflection;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Allows the binding to BindableQuote of the given workspace.
    /// Also shields the actual BindableQuote against its changes at the moment of its replacement.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class BindableQuoteProxy : DynamicObject, INotifyPropertyChanged, IDisposable
    {
        #region Private fields ...
        /// <summary>
        /// Null is allowed; the pass-through members then return null, false or a fixed default
        /// instead of reading the quote.
        /// </summary>
        private BindableQuote _bindableQuote;
        /// <summary>
        /// Shared across proxies; its HeatMapMode decides which of the four coloring modes may show
        /// tick colors. It is subscribed in the constructor and released in Dispose.
        /// </summary>
        private readonly IBindableQuoteSharedSettings _settings;
        /// <summary>
        /// Pending notice held back by a preview handler. It is NotSet when nothing is pending,
        /// AllProperties after a null name or two different suppressed names, and otherwise the
        /// single suppressed property name.
        /// </summary>
        private PropertyChangeInfo _stagedPropertyChange;
        /// <summary>
        /// A negative value selects Alternate coloring for every mode that the heat-map setting
        /// does not claim; group boundary symbols are forced to 0.
        /// </summary>
        private int _alternationIndex;
        private ColoringMode _rowBackgroundMode;
        private ColoringMode _rowForegroundMode;
        private ColoringMode _columnBackgroundMode;
        private ColoringMode _columnForegroundMode;
        /// <summary>
        /// Backing delegate for the ViewSpecLoaded event, whose add accessor also replays an
        /// already loaded view spec.
        /// </summary>
        private ViewSpecLoadedEventHandler _viewSpecLoaded;

        #endregion 


        #region Construction ...
        public BindableQuoteProxy() : this((BindableQuote)null, new BindableQuoteSharedSettings())
        {
        }

        public BindableQuoteProxy(IBindableQuoteSharedSettings settings) :
            this((BindableQuote)null, settings)
        {
        }

        /// <summary>
        /// The quote may be null and can be supplied later through the BindableQuote property, but
        /// settings are required.
        /// </summary>
        public BindableQuoteProxy(BindableQuote bindableQuote, IBindableQuoteSharedSettings settings)
        {
            _bindableQuote = bindableQuote;
            // Rejecting null here lets every later read of HeatMapMode skip a null check.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings), "Shared settings must be provided.");
            _settings.PropertyChanged += OnSharedSettingsPropertyChanged;

            _stagedPropertyChange = PropertyChangeInfo.NotSet;
            // AttachQuote also sets the quote's Tag to this proxy, and the BindableQuote setter
            // later checks that Tag.
            AttachQuote(_bindableQuote); // Doesn't hurt to call when the BindableQuote is null
        }
        #endregion


        #region BindableQuote ...

        /// <summary>
        /// Swapping the quote moves every event subscription to the new instance, so no notice from
        /// the old quote reaches bindings afterwards.
        /// </summary>
        public BindableQuote BindableQuote
        {
            get => _bindableQuote;
            set
            {
                // Reference comparison, so assigning an equal but distinct instance still counts
                // as a swap.
                if (!ReferenceEquals(_bindableQuote, value))
                {
                    // Detach old quote
                    DetachQuote(_bindableQuote);

                    // Attach new quote
                    AttachQuote(value);
                    // The field changes only after the new quote is attached, so the
                    // all-properties notice below already reads the new values.
                    _bindableQuote = value;

                    // Notify any external client of BindableQuoteProxy of a replacement.
                    // XAML may subscribe to BindableQuoteProxy.PropertyChanged and a property path
                    // might implicitly rely on getting bound not to the proxy, but to the proxied BindableQuote.
                    // In such a case, XAML can also retrieve the fresh BindableQuote from the sender.
                    // However, clients that do not bind to the proxy itself, but rather bind to the underlying BindableQuote,
                    // would not get any notification related to the replacement of the proxied BindableQuote.
                    // That's why we code the notification in such neutral manner,
                    // so it can be consumed either way.
                    PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                    // Recomputed for the new quote; with a null quote, all four modes become
                    // Alternate if the index is negative, and Normal otherwise.
                    UpdateColoringMode();
                }
                else
                {
                    // When BindableQuoteProxy and BindableQuote are disassociated in BeforeMergeIntoExisting, we
                    // clear the tag. At the end of the merge, we need to re-connect them.
                    if (_bindableQuote?.Tag == null)
                        AttachQuote(_bindableQuote);

                    // Due to the architectural limitation arising from the delayed (deferred) processing of the response
                    // in BeforeMergeIntoExistings, we need to process staged notifications in the new answer.
                    TryRaiseStagedPropertyChangeNotification();
                }
            }
        }
        #endregion

        #region Events ...
        public delegate void SymbolChainChangedEvent(BindableQuoteProxy sender, IReadOnlyListEx<SymbolEntity> oldChain, IReadOnlyListEx<SymbolEntity> newChain);

        public delegate void SymbolChangedEvent(BindableQuoteProxy sender, SymbolEntity oldSymbol, SymbolEntity newSymbol, bool isResolved);

        public delegate void SymbolResolutionCompletedEvent(BindableQuoteProxy sender, SymbolEntity originalSymbol, SymbolEntity resolvedSymbol, bool isValid);

        /// <summary>
        /// Symbol events are re-raised with the proxy as sender, so subscribers keep one source
        /// across quote swaps.
        /// </summary>
        public event SymbolChangedEvent SymbolChanged;

        public event SymbolResolutionCompletedEvent SymbolResolutionCompleted;

        public event SymbolChainChangedEvent SymbolChainChanged;

        /// <summary>
        /// Raised for forwarded quote changes, coloring-mode and AlternationIndex changes, quote
        /// swaps (as all properties) and flushed staged notices.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Staged property change handling ...
        /// <summary>
        /// Read-only view of the pending notice; only TryRaiseStagedPropertyChangeNotification
        /// clears it.
        /// </summary>
        public PropertyChangeInfo StagedPropertyChange { get => _stagedPropertyChange; }
        // In certain scenarios, bindable quote processes new data, but delayed due to synchronization issue.
        //  In such case, we can stage the proxy property change notification, then raise it later,
        //  when we determine it to be appropriate.
        
        public delegate void PreviewPropertyChangedEventHandler(object sender, PreviewPropertyChangedEventArgs e);

        /// <summary>
        /// Raised before each forwarded quote change. A handler that sets SuppressNotification
        /// turns the change into a staged notice instead of a raised one.
        /// </summary>
        public event PreviewPropertyChangedEventHandler PreviewPropertyChanged;

        #endregion
        #region Attaching & detaching quote listeners ...
        /// <summary>
        /// Subscribes the proxy to the quote's events and points quote.Tag at this proxy; a null
        /// quote is ignored.
        /// </summary>
        private void AttachQuote(BindableQuote quote)
        {
            if (quote == null)
                return;
            quote.SymbolChainChanged += OnQuoteSymbolChainChanged;
            quote.SymbolResolutionCompleted += OnQuoteSymbolResolutionCompleted;
            quote.SymbolChanged += OnQuoteSymbolChanged;
            quote.PropertyChanged += OnQuotePropertyChanged;
            quote.ViewSpecLoaded += OnQuoteViewLoaded;
            quote.Tag = this;
        }

        /// <summary>
        /// Removes the handlers, and clears Tag only while it still points to this proxy, so a
        /// quote already tagged by another proxy keeps that link.
        /// </summary>
        private void DetachQuote(BindableQuote quote)
        {
            if (quote == null)
                return;
            quote.SymbolChainChanged -= OnQuoteSymbolChainChanged;
            quote.SymbolResolutionCompleted -= OnQuoteSymbolResolutionCompleted;
            quote.SymbolChanged -= OnQuoteSymbolChanged;
            quote.PropertyChanged -= OnQuotePropertyChanged;
            quote.ViewSpecLoaded -= OnQuoteViewLoaded;
            if (quote.Tag == this)
                quote.Tag = null;
        }


        /// <summary>
        /// Disconnects the current quote without replacing it. The field keeps the quote, and
        /// because its Tag is now null, a later assignment of the same instance re-attaches it.
        /// </summary>
        public void DetachQuote() => DetachQuote(_bindableQuote);
        #endregion

        #region Event handling ...
        private void OnQuoteSymbolChanged(BindableQuote sender, SymbolEntity oldSymbol, SymbolEntity newSymbol, bool isResolved)
            => SymbolChanged?.Invoke(this, oldSymbol, newSymbol, isResolved);

        /// <summary>
        /// After forwarding the result, resets AlternationIndex if the symbol is now a group or
        /// chain underlier.
        /// </summary>
        private void OnQuoteSymbolResolutionCompleted(BindableQuote sender, SymbolEntity originalSymbol, SymbolEntity resolvedSymbol, bool isValid)
        {
            SymbolResolutionCompleted?.Invoke(this, originalSymbol, resolvedSymbol, isValid);
            TryResetAlternationIndex();
        }

        private void OnQuoteSymbolChainChanged(BindableQuote sender, IReadOnlyListEx<SymbolEntity> oldChain, IReadOnlyListEx<SymbolEntity> newChain)
            => SymbolChainChanged?.Invoke(this, oldChain, newChain);

        /// <summary>
        /// Re-raises with the proxy as sender through the backing delegate of the custom event.
        /// </summary>
        private void OnQuoteViewLoaded(BindableQuote sender, QuoteViewSpec quoteViewSpec)
            => _viewSpecLoaded?.Invoke(this, quoteViewSpec);

        /// <summary>
        /// Refreshes coloring on status or tick changes, lets preview handlers stage the notice
        /// instead of raising it, and otherwise forwards the notice, widening a status change to
        /// all properties.
        /// </summary>
        private void OnQuotePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When network connectivity changes, we set all properities to null.
            // When network is restored, properties will start to change again.
            // However, since the value stays unchanged, Any BindableQuoteConverter will have an issue for type conversions due to stale old data in the target cache.
            // To remedy this, we detect a network status change and raise a change notification for all properties.
            if (e.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, true) ||
                e.MatchesWith(BindableQuote.NetChangeIndicatorPropertyArgs, true))
            {
                // Runs before the preview step, so colors are refreshed even when the notice
                // itself is suppressed.
                UpdateColoringMode();
            }

            // Copied to a local so that the null check and the call use the same handler list.
            var previewHandler = PreviewPropertyChanged;
            if (previewHandler != null)
            {
                // Fresh args for each change, so a SuppressNotification flag never carries over
                // from one change to the next.
                var previewArgs = new PreviewPropertyChangedEventArgs(e.PropertyName);
                previewHandler(this, previewArgs);
                if (previewArgs.SuppressNotification)
                {
                    // IsSet is tested before Name because Name throws when unset. Example:
                    // suppressing Last stages Last, and suppressing Last again keeps Last.
                    // Suppressing Bid after that widens the stage to AllProperties, and a null
                    // name always widens it.
                    bool isResetAll = e.PropertyName == null || (_stagedPropertyChange.IsSet && (_stagedPropertyChange.Name == null || 0 != string.Compare(_stagedPropertyChange.Name, e.PropertyName)));
                    _stagedPropertyChange = isResetAll ? PropertyChangeInfo.AllProperties
                                                       : new PropertyChangeInfo(e.PropertyName);
                    // Nothing is forwarded now; TryRaiseStagedPropertyChangeNotification raises
                    // the staged notice later.
                    return;
                }
            }

            // Only a named status change is widened; a null name already means all properties and
            // passes through unchanged.
            bool raiseAllChanged = e.PropertyName != null && e.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, true);
            PropertyChanged?.Invoke(this, raiseAllChanged
                ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs
                : e);
        }

        /// <summary>
        /// One shared args instance serves every AlternationIndex notice.
        /// </summary>
        protected internal static readonly PropertyChangedEventArgs AlternationIndexArgs = new PropertyChangedEventArgs(nameof(AlternationIndex));

        /// <summary>
        /// Each option analytics field returns null when no quote is attached.
        /// </summary>
        [FieldDataTypeAttribute(FieldDataType.NumberAndBoolean)]
        [BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
        public string ImpVol => _bindableQuote?.ImpVol;

        [FieldDataTypeAttribute(FieldDataType.NumberAndBoolean)]
        [BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
        public string Delta => _bindableQuote?.Delta;

        [FieldDataTypeAttribute(FieldDataType.NumberAndBoolean)]
        [BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
        public string Gamma => _bindableQuote?.Gamma;

        [FieldDataTypeAttribute(FieldDataType.NumberAndBoolean)]
        [BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
        public string Rho => _bindableQuote?.Rho;

        [FieldDataTypeAttribute(FieldDataType.NumberAndBoolean)]
        [BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
        public string Theta => _bindableQuote?.Theta;

        [FieldDataTypeAttribute(FieldDataType.NumberAndBoolean)]
        [BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
        public string Vega => _bindableQuote?.Vega;

        [FieldDataTypeAttribute(FieldDataType.String)]
        [BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
        public string TheoVal => _bindableQuote?.TheoVal;

        public IPriceFormattable PriceFormatter => _bindableQuote?.PriceFormatter;

        /// <summary>
        /// Falls back to None when no quote is attached.
        /// </summary>
        public CellChangeColoringMode CellChangeColoringMode => _bindableQuote?.CellChangeColoringMode ?? CellChangeColoringMode.None;
        
        /// <summary>
        /// Row alternation slot for the grid. A change raises its own notice and recomputes
        /// coloring, because a negative value selects Alternate.
        /// </summary>
        public int AlternationIndex
        {
            get => _alternationIndex;
            set
            {
                // All group boundary entities must have AlternationIndex = 0
                if (_bindableQuote != null && _bindableQuote.InputSymbol.IsGroupingBoundaryEntity())
                    value = 0;

                // A value equal to the current one raises nothing, including a boundary entity's
                // forced 0 when the index is already 0.
                if (value != _alternationIndex)
                {
                    _alternationIndex = value;
                    PropertyChanged?.Invoke(this, AlternationIndexArgs);
                    UpdateColoringMode();
                }
            }
        }

        /// <summary>
        /// Group and chain-underlier symbols get index 0, which is not negative, so they never show
        /// Alternate coloring.
        /// </summary>
        private void TryResetAlternationIndex()
        {
            if (InputSymbol is GroupEntity || InputSymbol is ChainUnderlierEntity)
                AlternationIndex = 0;
        }

        /// <summary>
        /// Gives a tick color only when the shared setting names this mode and a quote is attached;
        /// otherwise a negative index gives Alternate. Example: with HeatMapMode RowText and an Up
        /// first net change, RowForeground becomes UpTick, and the other three modes become
        /// Alternate at index -1 or Normal at index 0. A matching mode with no tick direction gives
        /// Normal, never Alternate.
        /// </summary>
        private ColoringMode GetMatchingColoringMode(HeatMapMode mode)
        {
            if (_settings.HeatMapMode == mode && _bindableQuote != null)
            {
                TickDirection tickDirection = _bindableQuote.TryGetFirstNetChangeIndicator();
                if (tickDirection == TickDirection.Up)
                    return ColoringMode.UpTick;
                if (tickDirection == TickDirection.Down)
                    return ColoringMode.DownTick;
            }
            else if (_alternationIndex < 0)
                return ColoringMode.Alternate;
            return ColoringMode.Normal;
        }

        /// <summary>
        /// Static args reused by the coloring-mode setters below.
        /// </summary>
        protected internal static readonly PropertyChangedEventArgs RowBackgroundColoringModePropertyArgs = new PropertyChangedEventArgs(nameof(RowBackgroundColoringMode));
        protected internal static readonly PropertyChangedEventArgs RowForegroundColoringModePropertyArgs = new PropertyChangedEventArgs(nameof(RowForegroundColoringMode));
        protected internal static readonly PropertyChangedEventArgs ColumnBackgroundColoringModePropertyArgs = new PropertyChangedEventArgs(nameof(ColumnBackgroundColoringMode));
        protected internal static readonly PropertyChangedEventArgs ColumnForegroundColoringModePropertyArgs = new PropertyChangedEventArgs(nameof(ColumnForegroundColoringMode));

        /// <summary>
        /// Recomputes all four modes. Each setter raises a notice only when its value changes, so a
        /// call with no real change raises nothing.
        /// </summary>
        public void UpdateColoringMode()
        {
            RowBackgroundColoringMode = GetMatchingColoringMode(HeatMapMode.RowBackground);
            RowForegroundColoringMode = GetMatchingColoringMode(HeatMapMode.RowText);
            ColumnBackgroundColoringMode = GetMatchingColoringMode(HeatMapMode.NetPctChangeColumnsOnlyBackground);
            ColumnForegroundColoringMode = GetMatchingColoringMode(HeatMapMode.NetPctChangeColumnsOnlyText);
        }

        /// <summary>
        /// The private setter means only UpdateColoringMode produces this value.
        /// </summary>
        public ColoringMode RowBackgroundColoringMode
        {
            get => _rowBackgroundMode;
            private set
            {
                if (value != _rowBackgroundMode)
                {
                    _rowBackgroundMode = value;
                    PropertyChanged?.Invoke(this, RowBackgroundColoringModePropertyArgs);
                }
            }
        }

        public ColoringMode RowForegroundColoringMode
        {
            get => _rowForegroundMode;
            private set
            {
                if (value != _rowForegroundMode)
                {
                    _rowForegroundMode = value;
                    PropertyChanged?.Invoke(this, RowForegroundColoringModePropertyArgs);
                }
            }
        }

        public ColoringMode ColumnBackgroundColoringMode
        {
            get => _columnBackgroundMode;
            private set
            {
                if (value != _columnBackgroundMode)
                {
                    _columnBackgroundMode = value;
                    PropertyChanged?.Invoke(this, ColumnBackgroundColoringModePropertyArgs);
                }
            }
        }

        public ColoringMode ColumnForegroundColoringMode
        {
            get => _columnForegroundMode;
            private set
            {
                if (value != _columnForegroundMode)
                {
                    _columnForegroundMode = value;
                    PropertyChanged?.Invoke(this, ColumnForegroundColoringModePropertyArgs);
                }
            }
        }

        #endregion

        #region Wrapped bindable quote members ...

        #region Nested members exposed to BindableQuoteProxy for binding ... 

        /// <summary>
        /// Ignored when no quote is attached. Otherwise the new symbol may make the row a group or
        /// chain underlier, so the alternation index is re-checked.
        /// </summary>
        public SymbolEntity InputSymbol
        {
            get => _bindableQuote?.InputSymbol;
            set
            {
                if (_bindableQuote != null)
                {
                    _bindableQuote.InputSymbol = value;
                    TryResetAlternationIndex();
                }
            }
        }

        /// <summary>
        /// Same null handling and alternation reset as InputSymbol.
        /// </summary>
        public SymbolEntity ResolvedInputSymbol
        {
            get => _bindableQuote?.ResolvedInputSymbol;
            set
            {
                if (_bindableQuote != null)
                {
                    _bindableQuote.ResolvedInputSymbol = value;
                    TryResetAlternationIndex();
                }
            }
        }

        /// <summary>
        /// False rather than null when no quote is attached.
        /// </summary>
        public bool IsResolved => _bindableQuote?.IsResolved ?? false;

        public bool IsValid => _bindableQuote?.IsValid ?? false;

        public string SymbolName => _bindableQuote?.SymbolName;
        
        public string Conversions => _bindableQuote?.Conversions;
        
        #endregion


        /// <summary>
        /// Dynamically exposes all fields of the underlying BindableQuote.
        /// It does NOT deal with non-field properties of the BindableQuote.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Without a quote, returns true with a null result, so dynamic bindings read null
            // instead of failing the member lookup.
            result = null;
            return _bindableQuote?.TryGetMember(binder, out result) ?? true;
        }

        /// <summary>
        /// An empty name list without a quote, so no dynamic fields are reported.
        /// </summary>
        public override IEnumerable<string> GetDynamicMemberNames() => _bindableQuote?.GetDynamicMemberNames() ?? EmptyEnumerable<string>.Instance;

        /// <summary>
        /// Reports None and false when no quote is attached.
        /// </summary>
        public bool TryGetCellTickDirectionMember(string propertyName, out TickDirection tickDirection)
        {
            tickDirection = TickDirection.None;
            return _bindableQuote?.TryGetCellTickDirectionMember(propertyName, out tickDirection) ?? false;
        }

        #endregion

        #region IDisposable pattern ...
        /// <summary>
        /// Fires when the BindableQuoteProxy is disposed.  Shouldn't be disposed unless
        /// the containing Workspace is disposed.
        /// </summary>
        public event Action<BindableQuoteProxy> Disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unsubscribes from the settings and the quote, then disposes the quote itself, so the
        /// proxy owns its quote; Disposed is raised last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                _settings.PropertyChanged -= OnSharedSettingsPropertyChanged;
                DetachQuote(_bindableQuote);

                // The quote is disposed only after detaching, so events it raises while disposing
                // no longer reach this proxy's subscribers.
                _bindableQuote?.Dispose();

                Disposed?.Invoke(this);
            }
        }

        /// <summary>
        /// Raises the deferred notification (if necessary) after this has been dequeued
        /// from the answer.  This method exists to support the deferred update feature
        /// for merges into existing BindableQuotes.  Specifically, we need to guarantee
        /// that we don't expose changes to a BindableQuote until all BindableQuotes in the answer
        /// have been merged with existing ones.  This is necessary because properties
        /// may have references to other BindableQuotes.  Since merges are performed in arbitrary
        /// order, we defer the property change notifications until the end of the processing
        /// to ensure a consistent data state.
        /// </summary>
        public void TryRaiseStagedPropertyChangeNotification()
        {
            // Example: a staged Last raises a notice for Last, and AllProperties, whose name is
            // null, raises the all-properties notice. The stage is reset afterwards, so each
            // staged notice is raised once.
            if (_stagedPropertyChange.IsSet)
            {
                PropertyChanged?.Invoke(this, 
                    _stagedPropertyChange.Name == null
                        ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs
                        : new PropertyChangedEventArgs(_stagedPropertyChange.Name));

                _stagedPropertyChange = PropertyChangeInfo.NotSet;
            }
        }
        #endregion

        #region Shared settiong handling
        /// <summary>
        /// Only HeatMapMode changes affect coloring; other settings changes are ignored here.
        /// </summary>
        private void OnSharedSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.MatchesWith(BindableQuoteSharedSettings.HeatMapModePropertyArgs, true))
                UpdateColoringMode();
        }
        #endregion

        #region IBindableQuote passthrough members 
        public bool IsLoadedFromWorkspace() => _bindableQuote?.IsLoadedFromWorkspace() ?? false;

        /// <summary>
        /// Reports Pending when no quote is attached.
        /// </summary>
        public Ellevo.Data.SynchronizationStatus Status => _bindableQuote?.Status ?? SynchronizationStatus.Pending;

        public string ErrorMessage => _bindableQuote?.ErrorMessage;

        public MarketConnection Connection
        {
            get => _bindableQuote?.Connection;
            set
            {
                if (_bindableQuote != null)
                    _bindableQuote.Connection = value;
            }
        }

        /// <summary>
        /// True only when the quote carries chain item info; false without a quote.
        /// </summary>
        public bool IsChainItem => _bindableQuote?.ChainItemInfo != null;

        public QuoteChainItemInfo ChainItemInfo => _bindableQuote?.ChainItemInfo;

        public IReadOnlyListEx<SymbolEntity> ChainSymbols => _bindableQuote?.ChainSymbols;

        /// <summary>
        /// A handler added after the quote has loaded its view spec receives that spec at once.
        /// Only the new handler is invoked, not earlier subscribers.
        /// </summary>
        public event ViewSpecLoadedEventHandler ViewSpecLoaded
        {
            add
            {
                _viewSpecLoaded += value;
                if (_bindableQuote?.QuoteViewSpec != null)
                    value?.Invoke(this, _bindableQuote.QuoteViewSpec);
            }
            remove => _viewSpecLoaded -= value;
        }
        public delegate void ViewSpecLoadedEventHandler(BindableQuoteProxy sender, QuoteViewSpec quoteViewSpec);
        public TickDirection GetTickDirection(string propertyName) => _bindableQuote?.GetTickDirection(propertyName) ?? TickDirection.None;

        public string UserComment
        {
            get => _bindableQuote?.UserComment;
            set
            {
                if (_bindableQuote != null)
                    _bindableQuote.UserComment = value;
            }
        }

        public bool IsDisposing => _bindableQuote?.IsDisposing ?? false;

        public bool IsDisposed => _bindableQuote?.IsDisposed ?? false;
        #endregion

        #region Chain position handling ...
        /// <summary>
        /// Reports Unknown without a quote. The setter compares first, so an equal value is never
        /// written back to the quote.
        /// </summary>
        public QuoteChainPosition ChainPosition
        {
            get
            {
                if (_bindableQuote == null)
                    return QuoteChainPosition.Unknown;
                return _bindableQuote.ChainPosition;
            }
            set
            {
                if (ChainPosition != value && _bindableQuote != null)
                    _bindableQuote.ChainPosition = value;
            }
        }

        public void ClearChainInfo() => _bindableQuote?.ClearChainInfo();
        #endregion

        #region Internal or Owning Window Only Members

        /// <summary>
        /// Null when no quote is attached.
        /// </summary>
        public ReflectionUtilities.PropertyReaderFunc<BindableQuote, string> TryGetPropertyReaderFunc(string propertyName, IValueConverter converter, object converterParameter) =>
            _bindableQuote?.TryGetPropertyReaderFunc(propertyName, converter, converterParameter);

        /// <summary>
        /// Attempts to return metadata info about the specified field.
        /// </summary>
        public BindableQuoteFieldInfo? TryGetFieldInfo(string fieldName) =>
            _bindableQuote?.TryGetFieldInfo(fieldName);

        /// <summary>
        /// Gets the short text of the underlying BindableQuote, or the specified 
        /// default string value if there is none.
        /// </summary>
        public string GetShortText(string valueIfEmpty = "<empty>") =>
            _bindableQuote?.GetShortText(valueIfEmpty) ?? valueIfEmpty;
        
        #endregion

        /// <summary>
        /// Backs the DebuggerDisplay attribute and shows an empty string when no quote is attached.
        /// </summary>
        public string DebuggerDisplay => _bindableQuote?.ToString() ?? "";
    }
}
