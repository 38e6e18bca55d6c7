/*
 * Backs a view for choosing symbols and which of their property names to include. It also keeps
 * change notifications in step with the selection. Property names come from the constructor,
 * switched on, and from each symbol once its SymbolProperties becomes non-null. Unknown names are
 * added at most once. Whether names found later start on depends on whether any names were
 * supplied at construction. When the selection empties, the list and that flag reset, and removed
 * symbols are disposed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Windows.Controls.Data;
using Storm.Layout;

namespace Storm.Ui
{
  public sealed class InsertSymbolPropertiesModel : INotifyPropertyChanged, IDisposable
  {
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// True when the constructor received at least one property name. It stays true until the
    /// selection becomes empty.
    /// </summary>
    private bool _hadInitialProperties;
    private readonly ObservableCollection<SymbolPropertiesPropertyModel> _properties = new();

    public SelectedSymbolsModel<SelectedPropertiesSymbol, SelectedPropertiesSymbol> SelectedSymbolsModel { get; } = new();
    public InsertSymbolPropertiesModel(MarketConnection connection, IEnumerable<string> onProperties)
    {
      MarketConnection = connection;
      foreach (var p in onProperties)
      {
        _properties.Add(new(p, true, OnPropertyVisibilityToggled));
        _hadInitialProperties = true;
      }

      SelectedSymbolsModel.CollectionChanged += OnSymbolsChanged;
      SelectedSymbolsModel.PropertyChanged += OnSelectedSymbolsModelPropertyChanged;
      Properties.CollectionChanged += OnPropertiesCollectionChanged;
    }
    
    [UsedImplicitly] public ObservableCollection<SymbolPropertiesPropertyModel> Properties => _properties;

    public QuotesDirection QuotesDirection
    {
      // Read from and written to the StoreKeys.SymbolProperties store rather than a field, so the
      // value persists beyond this instance.
      get => StoreKeys.SymbolProperties.GetValue(nameof(QuotesDirection), default(QuotesDirection));
      set
      {
        StoreKeys.SymbolProperties.SetValue(nameof(QuotesDirection), value);
        PropertyChanged?.Invoke(this, nameof(QuotesDirection));
      }
    }

    public MarketConnection MarketConnection { get; }

    public bool AllSymbolsHaveProperties => SelectedSymbolsModel.Symbols.All(static s => s.SymbolProperties is not null);
    public bool HasValidSelection => SelectedSymbolsModel is { HasSymbols: true, Status: SynchronizationStatus.Ok };

    public bool? PropertiesChecked
    {
      // Tri-state over the property list. An empty list or all switched on gives true, a mix gives
      // null, and none switched on gives false.
      get
      {
        if (!_properties.Any())
          return true;
        if (!_properties.All(x => x.On))
          return _properties.Any(x => x.On) ? null : false;

        return true;
      }

      set
      {
        // A null value, the indeterminate state, leaves every property unchanged.
        if (value is {} b)
        {
          foreach (var p in _properties)
          {
            p.Set(b);
          }
        }
      }
    }
    public bool KeepExistingFormatting { get; set; }

    void OnPropertiesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      PropertyChanged?.Invoke(this, nameof(AllSymbolsHaveProperties));
      PropertyChanged?.Invoke(this, nameof(PropertiesChecked));
    }

    public void AddSymbols(IEnumerable<SelectedPropertiesSymbol> symbols)
    {
      foreach (var s in symbols)
      {
        // Subscribes before adding, so a later assignment of SymbolProperties can extend the
        // property list.
        s.PropertyChanged += OnSymbolPropertyChanged;
        SelectedSymbolsModel.Add(s);
      }
    }
    void OnSelectedSymbolsModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs))
        PropertyChanged?.Invoke(this, nameof(HasValidSelection));
    }
    void OnSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (sender is SelectedPropertiesSymbol { SymbolProperties: not null } s && e.PropertyName == nameof(s.SymbolProperties))
      {
        PropertyChanged?.Invoke(this, nameof(AllSymbolsHaveProperties));
        // New names start on only when no names were supplied at construction and the current
        // state is true or mixed. If the constructor received ["Bid"], a later "Ask" starts off.
        var on = !_hadInitialProperties && PropertiesChecked != false;
        foreach (var p in s.SymbolProperties!) // checked already
        {
          var name = p.Key;
          // Matching by name keeps one entry per property across all selected symbols.
          if (!_properties.Any(p => p.Name == name))
            _properties.Add(new(name, on, OnPropertyVisibilityToggled));
        }
      }
    }
    void OnPropertyVisibilityToggled()
    {
      PropertyChanged?.Invoke(this, nameof(PropertiesChecked));
    }
    void OnSymbolsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      PropertyChanged?.Invoke(this, nameof(AllSymbolsHaveProperties));
      if (e.Action == NotifyCollectionChangedAction.Remove)
      {
        // Symbols removed from the selection are disposed here.
        foreach (var selSymbol in e.OldItems.OfType<SelectedPropertiesSymbol>())
          selSymbol.Dispose();
      }

      // Once no symbols remain, the list and flag reset, so the next symbols' properties default
      // to on again.
      if (!SelectedSymbolsModel.HasSymbols)
      {
        _properties.Clear();
        _hadInitialProperties = false;
      }
    }


    #region IDisposable

    public void Dispose()
    {
      // Disposes only the symbols still selected.
      foreach (var symbol in SelectedSymbolsModel.GetSelectedSymbols<SelectedPropertiesSymbol>())
      {
        symbol.Dispose();
      }
    }

    #endregion
  }
}
