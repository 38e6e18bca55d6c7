/*
 * Code-behind for a control that applies settings from one symbol-properties editor to every
 * highlighted symbol of SelectedSymbolsModel. Opening the conversions popup clears the editor's
 * Changed flags, and the user's edits set them again. Closing the popup commits pending text and
 * copies only the flagged settings from the editor's symbol onto each highlighted symbol.
 * ForEachSymbol gives a caller-supplied action the same pairing of the editor's symbol with each
 * highlighted symbol.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls.Data;
using Storm.Layout;

namespace Storm.Ui;

public partial class SelectedSymbolsManipulationControl : UserControl
{
    public static readonly DependencyProperty DataSourceProperty;
    public static readonly DependencyProperty SelectedSymbolsProperty;
    public static readonly DependencyProperty AggregationProperty;
    public static readonly DependencyProperty MergedSymbolsProperty;
    public static readonly DependencyProperty SelectionContextProperty;
    public static readonly DependencyProperty ConversionsButtonVisibilityProperty;
    public static readonly DependencyProperty SelectAllButtonVisibilityProperty;
    public static readonly DependencyProperty ClearAllButtonVisibilityProperty;
    public static readonly DependencyProperty SelectedSymbolsModelProperty;

    static SelectedSymbolsManipulationControl()
    {
        // DataSourceProperty is shared with SymbolBrowser; MergedSymbols defaults to
        // MergedSelectedSymbols.Empty and SelectionContext defaults to Shared.
        new PropertyHelper<SelectedSymbolsManipulationControl>().AddOwner(ref DataSourceProperty, SymbolBrowser.DataSourceProperty).Register<ListBox>(ref SelectedSymbolsProperty, "SelectedSymbols")
.Register<AggregationType>(ref AggregationProperty, "Aggregation")
.Register<ISelectedSymbol>(ref MergedSymbolsProperty, "MergedSymbols", MergedSelectedSymbols.Empty)
.Register<SymbolSelectionContext>(ref SelectionContextProperty, "SelectionContext", SymbolSelectionContext.Shared)
.Register<Visibility>(ref ConversionsButtonVisibilityProperty, "ConversionsButtonVisibility")
.Register<Visibility>(ref SelectAllButtonVisibilityProperty, "SelectAllButtonVisibility")
.Register<Visibility>(ref ClearAllButtonVisibilityProperty, "ClearAllButtonVisibility")
.Register<SelectedSymbolsModel>(ref SelectedSymbolsModelProperty, "SelectedSymbolsModel");
    }

    public SelectedSymbolsManipulationControl()
    {
        InitializeComponent();
    }

    public ListBox SelectedSymbols
    {
        get => (ListBox)GetValue(SelectedSymbolsProperty);
        set => SetValue(SelectedSymbolsProperty, value);
    }

    public Visibility ConversionsButtonVisibility
    {
        get => (Visibility)GetValue(ConversionsButtonVisibilityProperty);
        set => SetValue(ConversionsButtonVisibilityProperty, value);
    }
    public Visibility SelectAllButtonVisibility
    {
        get => (Visibility)GetValue(SelectAllButtonVisibilityProperty);
        set => SetValue(SelectAllButtonVisibilityProperty, value.Box());
    }

    public Visibility ClearAllButtonVisibility
    {
        get => (Visibility)GetValue(ClearAllButtonVisibilityProperty);
        set => SetValue(ClearAllButtonVisibilityProperty, value.Box());
    }

    public MarketConnection DataSource
    {
        get => (MarketConnection)GetValue(DataSourceProperty);
        set => SetValue(DataSourceProperty, value);
    }

    public SelectedSymbolsModel SelectedSymbolsModel
    {
        get => (SelectedSymbolsModel)GetValue(SelectedSymbolsModelProperty);
        set => SetValue(SelectedSymbolsModelProperty, value);
    }

    public AggregationType Aggregation
    {
        get => (AggregationType)GetValue(AggregationProperty);
        set => SetValue(AggregationProperty, value);
    }

    public ISelectedSymbol MergedSymbols
    {
        get => (ISelectedSymbol)GetValue(MergedSymbolsProperty);
        set => SetValue(MergedSymbolsProperty, value);
    }

    public SymbolSelectionContext SelectionContext
    {
        get => (SymbolSelectionContext)GetValue(SelectionContextProperty);
        set => SetValue(SelectionContextProperty, value);
    }

    private void OnConversionsCancelButtonClicked(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Marks the click handled so it doesn't bubble further, then closes the popup.
        _conversionsPopup.IsOpen = false;
    }

    /// <summary>
    /// Calls action once per highlighted symbol, passing the control's Symbol as the second
    /// argument. A null control or a null Symbol returns without calling it, and an empty set of
    /// highlighted symbols means no calls.
    /// </summary>
    public void ForEachSymbol(SelectedSymbolControl control, Action<SelectedSymbolBase, ISelectedSymbol> action)
    {
        if (control == null)
        {
            return;
        }

        var symbol = control.Symbol;

        if (symbol == null)
        {
            return;
        }

        foreach (var i in this.SelectedSymbolsModel.GetHighlightedSymbols<SelectedSymbolBase>())
        {
            action(i, symbol);
        }
    }

    private void OnConversionsPopupClosed(object sender, EventArgs e)
    {
        // Committing the editor's text bindings first makes typed unit and volatility values part
        // of applySymbol before they are copied.
        _symbolPropertiesControl.UpdateBindings();
        var symbols = this.SelectedSymbolsModel.GetHighlightedSymbols<SelectedSymbolBase>();
        var applySymbol = _symbolPropertiesControl.Symbol;

        symbols.Iter((s) =>
        {
            if (_symbolPropertiesControl.UnitChanged)
            {
                // Unit code and conversion factor are copied together, and only when a unit is
                // selected; otherwise the symbol keeps its unit.
                if (applySymbol.SelectedUnit != null)
                {
                    s.SelectedUnitCode = applySymbol.SelectedUnit.Code;
                    s.SelectedUnitConversionFactor = applySymbol.SelectedUnitConversionFactor;
                }
            }

            if (_symbolPropertiesControl.PrecisionChanged)
            {
                s.SelectedPrecision = applySymbol.SelectedPrecision;
            }

            if (_symbolPropertiesControl.CurrencyChanged)
            {
                // Currency source and currency are copied together.
                s.SelectedCurrencySource = applySymbol.SelectedCurrencySource;
                s.SelectedCurrency = applySymbol.SelectedCurrency;
            }

            if (_symbolPropertiesControl.IsoOptionsChanged)
            {
                var applySymbolIsoOption = applySymbol as MergedSelectedHistorySymbols;
                var selectedSymbol = s as SelectedSymbol;
                // For a range option, the symbol takes its own entry at index 3 of its IsoOptions,
                // cast to RangeIsoOption, and only From and To are copied into it, so symbols
                // don't share the editor's range object; any other option instance is assigned
                // directly.
                if (applySymbolIsoOption.IsoOption is RangeIsoOption)
                {
                    var range = applySymbolIsoOption.IsoOption as RangeIsoOption;
                    selectedSymbol.IsoOption = selectedSymbol.IsoOptions.ElementAt(3);
                    var rangeOption = selectedSymbol.IsoOption as RangeIsoOption;
                    rangeOption.From = range.From;
                    rangeOption.To = range.To;
                }
                else
                {
                    selectedSymbol.IsoOption = applySymbolIsoOption.IsoOption;
                }
            }

            if (_symbolPropertiesControl.VolatilityChanged)
            {
                s.SelectedOptionVolatility = applySymbol.SelectedOptionVolatility;
            }

            // Curve settings apply only to forward curve symbols; all other symbols skip this
            // block.
            if (_symbolPropertiesControl.CurveChanged)
            {
                if (s is SelectedForwardCurveSymbol sym)
                {
                    // The field and value type are read from the editor's combo boxes rather than
                    // from applySymbol, and a field is applied only when the selected item is a
                    // FieldSpec.
                    var item = _symbolPropertiesControl._curveFieldCombo.SelectedItem;
                    if (item is FieldSpec fieldSpec)
                    {
                        sym.TrySelectField(fieldSpec);
                    }

                    // The as-cast to a nullable sets SelectedValueType to null when the combo's
                    // selection isn't a ForwardCurveValueType.
                    sym.SelectedValueType =
                        _symbolPropertiesControl._valueTypeCombo.SelectedItem as ForwardCurveValueType?;
                }
            }
        });
    }

    private void OnConversionsPopupOpened(object sender, EventArgs e)
    {
        if (_symbolPropertiesControl != null)
        {
            // Resetting all six flags when the popup opens means closing it applies only edits
            // made during this opening; the null check skips the reset when the editor field isn't
            // set.
            _symbolPropertiesControl.PrecisionChanged = _symbolPropertiesControl.CurrencyChanged = _symbolPropertiesControl.VolatilityChanged = _symbolPropertiesControl.UnitChanged = _symbolPropertiesControl.IsoOptionsChanged = _symbolPropertiesControl.CurveChanged = false;
        }
    }
}
