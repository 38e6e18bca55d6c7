/*
 * Code-behind for a user control that edits the display settings of one selected symbol, such as
 * currency, unit, precision, volatility, curve and iso options. Each dropdown, popup or key
 * handler sets a matching Changed flag. A parent control clears these flags before editing and
 * reads them afterwards to decide which settings to copy to other symbols. Setting the data source
 * loads the supported exchange rate sources into CurrencySources. Pressing Return in the shared
 * quote context raises the bubbling EditingFinished event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;
using Storm.Layout;

namespace Storm.Ui;

public partial class SelectedSymbolControl : UserControl
{
    public static readonly DependencyProperty DataSourceProperty;
    public static readonly DependencyProperty SymbolProperty;
    public static readonly DependencyProperty AggregationProperty;
    public static readonly DependencyProperty TypeProperty;
    public static readonly DependencyProperty CurrencySourcesProperty;

    /// <summary>
    /// Routed events registered with bubble routing in the static constructor, so handlers on
    /// ancestor elements receive them.
    /// </summary>
    public static RoutedEvent EditingFinishedEvent;
    public static RoutedEvent CurrencyAppliedEvent;
    public static RoutedEvent UnitAppliedEvent;
    public static RoutedEvent VolatilityAppliedEvent;
    public static RoutedEvent PrecisionAppliedEvent;
    public static RoutedEvent FieldsAppliedEvent;
    public static RoutedEvent CurveOptionsAppliedEvent;

    static SelectedSymbolControl()
    {
        // The chained helper adds this type as an owner of SymbolBrowser's data source property,
        // with OnDataSourceChanged as its callback, then registers the rest; Type defaults to
        // Quote and its changes trigger a re-render.
        new PropertyHelper<SelectedSymbolControl>().AddOwner(ref DataSourceProperty, SymbolBrowser.DataSourceProperty, OnDataSourceChanged).Register<ISelectedSymbol>(ref SymbolProperty, "Symbol", new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None)).Register<AggregationType>(ref AggregationProperty, "Aggregation").Register<SymbolSelectionContext>(ref TypeProperty, "Type", new FrameworkPropertyMetadata(SymbolSelectionContext.Quote, FrameworkPropertyMetadataOptions.AffectsRender))
.Register<IEnumerable<ExchangeRateSource>>(ref CurrencySourcesProperty, "CurrencySources");
        EditingFinishedEvent =
            EventManager.RegisterRoutedEvent("EditingFinished", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SelectedSymbolControl));
        CurrencyAppliedEvent =
            EventManager.RegisterRoutedEvent("CurrencyApplied", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SelectedSymbolControl));
        UnitAppliedEvent =
            EventManager.RegisterRoutedEvent("UnitApplied", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SelectedSymbolControl));        
        VolatilityAppliedEvent =
            EventManager.RegisterRoutedEvent("VolatilityApplied", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SelectedSymbolControl));
        PrecisionAppliedEvent =
            EventManager.RegisterRoutedEvent("PrecisionApplied", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SelectedSymbolControl));        
        CurveOptionsAppliedEvent =
            EventManager.RegisterRoutedEvent("CurveOptionsApplied", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SelectedSymbolControl));        
    }

    public SelectedSymbolControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Set by the handlers below when the user touches the matching editor; nothing in this class
    /// clears them, so the caller resets them before editing starts.
    /// </summary>
    public bool PrecisionChanged { get; set; }

    public bool CurrencyChanged { get; set; }

    public bool VolatilityChanged { get; set; }

    public bool UnitChanged { get; set; }

    public bool CurveChanged { get; set; }

    public bool IsoOptionsChanged { get; set; }

    public IEnumerable<ExchangeRateSource> CurrencySources
    {
        get => (IEnumerable<ExchangeRateSource>)GetValue(CurrencySourcesProperty);
        set => SetValue(CurrencySourcesProperty, value);
    }

    public MarketConnection DataSource
    {
        get => (MarketConnection)GetValue(DataSourceProperty);
        set => SetValue(DataSourceProperty, value);
    }

    public ISelectedSymbol Symbol
    {
        get => (ISelectedSymbol)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public AggregationType Aggregation
    {
        get => (AggregationType)GetValue(AggregationProperty);
        set => SetValue(AggregationProperty, value);
    }

    public SymbolSelectionContext Type
    {
        get => (SymbolSelectionContext)GetValue(TypeProperty);
        set => SetValue(TypeProperty, value);
    }

    public event RoutedEventHandler EditingFinished
    {
        add => AddHandler(EditingFinishedEvent, value);
        remove => RemoveHandler(EditingFinishedEvent, value);
    }

    public event RoutedEventHandler CurveOptionsApplied
    {
        add => AddHandler(CurveOptionsAppliedEvent, value);
        remove => RemoveHandler(CurveOptionsAppliedEvent, value);
    }

    public event RoutedEventHandler CurrencyApplied
    {
        add => AddHandler(CurrencyAppliedEvent, value);
        remove => RemoveHandler(CurrencyAppliedEvent, value);
    }

    public event RoutedEventHandler UnitApplied
    {
        add => AddHandler(UnitAppliedEvent, value);
        remove => RemoveHandler(UnitAppliedEvent, value);
    }

    public event RoutedEventHandler VolatilityApplied
    {
        add => AddHandler(VolatilityAppliedEvent, value);
        remove => RemoveHandler(VolatilityAppliedEvent, value);
    }

    public event RoutedEventHandler PrecisionApplied
    {
        add => AddHandler(PrecisionAppliedEvent, value);
        remove => RemoveHandler(PrecisionAppliedEvent, value);
    }

    private static async void OnDataSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        // The value is read back from the object instead of from e.NewValue; a null connection
        // returns early and leaves CurrencySources as it was.
        var connection = (MarketConnection)o.GetValue(DataSourceProperty);
        if (connection == null)
        {
            return;
        }
        var liveExchangeRateSourceListFacet = connection.AsFacet<LiveExchangeRateSourceListFacet>();
        // Awaiting first means Items is read only after the supported sources have completed.
        await liveExchangeRateSourceListFacet.SupportedExchangeRateSources;
        var sources = liveExchangeRateSourceListFacet.SupportedExchangeRateSources.Items;
        // NoConversion is placed first, followed by the supported sources; Concat is deferred, so
        // the sources are enumerated when the binding reads the list.
        var items =
            ExchangeRateSource.NoConversion
                .AsEnumerable()
                .Concat(sources);
        o.SetValue(CurrencySourcesProperty, items);
    }

    private void OnVolatilityBoxButtonPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Any key pressed in the volatility box counts as a volatility edit, and the flag is set
        // before Return handling is checked.
        VolatilityChanged = true;
        HandlePreviewKeyDown(e);
    }

    private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        HandlePreviewKeyDown(e);
    }

    private void HandlePreviewKeyDown(KeyEventArgs e)
    {
        // Return is taken only in the QuoteShared context. It is marked handled so the text box
        // doesn't process it further, and EditingFinished bubbles up carrying the key's original
        // source. Other keys and contexts pass through untouched.
        if (e.Key == Key.Return && Type == SymbolSelectionContext.QuoteShared)
        {
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(EditingFinishedEvent, e.OriginalSource));
        }
    }

    public void UpdateBindings()
    {
        // Writes the current text of the volatility and unit boxes into their bound sources now;
        // TextBox.Text bindings otherwise wait for lost focus by default, so typed values could
        // still be missing from Symbol when it is read.
        _volatilityTextBox?.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        _unitText?.GetBindingExpression(TextBox.TextProperty).UpdateSource();
    }

    private void OnPrecisionDropdownOpened(object sender, EventArgs e)
    {
        PrecisionChanged = true;
    }

    private void OnCurrencyDropdownOpened(object sender, EventArgs e)
    {
        CurrencyChanged = true;
    }

    /// <summary>
    /// Closing the date popup counts as a curve edit, like opening the curve dropdown or clicking
    /// the curve.
    /// </summary>
    private void OnDatePopupClosed(object sender, EventArgs e)
    {
        CurveChanged = true;
    }

    private void OnUnitDropdownOpened(object sender, EventArgs e)
    {
        UnitChanged = true;
    }

    /// <summary>
    /// Any key in the conversion text box marks the unit as changed.
    /// </summary>
    private void OnConversionTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        UnitChanged = true;
    }

    private void OnCurveDropdownOpened(object sender, EventArgs e)
    {
        CurveChanged = true;
    }

    private void OnCurveClicked(object sender, MouseButtonEventArgs e)
    {
        CurveChanged = true;
    }

    private void OnIsoDropDownOpened(object sender, EventArgs e)
    {
        // Commits pending text first, then marks the iso options as changed.
        UpdateBindings();
        IsoOptionsChanged = true;
    }

    private void OnIsoSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void OnIsoToPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only the HistoryShared context writes the typed value straight into the merged history
        // symbol's range option; in other contexts the text box handles the input alone.
        if (Type == SymbolSelectionContext.HistoryShared)
        {
            var op = (Symbol as MergedSelectedHistorySymbols).IsoOption as RangeIsoOption;
            try
            {
                // Builds the text as it will read after this keystroke by replacing the selection
                // with the typed text. Example: with text 125, selection start 1 and length 1,
                // typing 9 gives 15 and then 195, so To becomes 195. Text that doesn't parse
                // throws, the exception is swallowed, and To keeps its previous value.
                op.To = int.Parse(_toTextBox.Text.Remove(_toTextBox.SelectionStart, _toTextBox.SelectionLength).Insert(_toTextBox.SelectionStart, e.Text));
            }
            catch (Exception)
            {
            }
        }
    }

    private void OnIsoFromPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (Type == SymbolSelectionContext.HistoryShared)
        {
            var op = (Symbol as MergedSelectedHistorySymbols).IsoOption as RangeIsoOption;
            try
            {
                // Same computation as for To: the selection is replaced by the typed text and the
                // result is parsed into From; unparsable text leaves From unchanged.
                op.From = int.Parse(_fromTextBox.Text.Remove(_fromTextBox.SelectionStart, _fromTextBox.SelectionLength).Insert(_fromTextBox.SelectionStart, e.Text));
            }
            catch (Exception)
            {
            }
        }
    }

    private void OnSymbolOptionsPopupPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is marked handled even when the sender isn't a Popup; only a Popup sender is
        // closed.
        if (e.Key == Key.Escape)
        {                
            e.Handled = true;

            if (sender is Popup popup)
            {
                popup.IsOpen = false;
            }
        }
    }
}
